/*
 * Adapts a Crestron client response. The status and headers are copied in the constructor, while
 * the bytes and the decoded body are fetched on first use and cached.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Janus.Comms {
	class HTTPCrestronResponse : HTTPCommsResponse {

		protected PrintDebug _debug;
		protected ICrestronClientResponse _httpResp;
		protected byte[] _bytes;
		protected string _body;

		public HTTPCrestronResponse(PrintDebug debug, HTTPCommsRequest req, ICrestronClientResponse httpResp)
		: base(req) {
			_debug = debug;
			_httpResp = httpResp;
			StatusCode = httpResp.Code;
			StatusMessage = httpResp.FirstHeader;

			httpResp.GetHeaders(Headers);
		}

		public override byte[] getBytes() {
			if(_bytes == null) {
				_bytes = _httpResp.ContentBytes;
			}
			return _bytes;
		}

		public override string getBody() {

			if(_body == null) {
				if(_bytes == null) {
					_bytes = _httpResp.ContentBytes;
				}

				if(_bytes != null) {
					var encoding = Comms.BYTE_ENCODING;
					string contentType = null;

					// Three spellings are tried because the header dictionary is matched exactly
					// by name.
					if(Headers.TryGetValue("Content-Type", out contentType) || Headers.TryGetValue("Content-type", out contentType) || Headers.TryGetValue("content-type", out contentType)) {
						Match m = Regex.Match(contentType, @"charset\s*=\s*""?([^;""]+)");

						if(m.Success) {
							string name = m.Groups[1].Value;

							// For example, charset="UTF8" yields "UTF8", which is rewritten to
							// "utf-8" before the lookup.
							m = Regex.Match(name, @"^utf([0-9]+)$", RegexOptions.IgnoreCase);
							if(m.Success) {
								name = "utf-" + m.Groups[1].Value;
							}

							try {
								encoding = Encoding.GetEncoding(name);
							} catch(Exception) {
								// An unknown charset keeps Comms.BYTE_ENCODING.
								_debug("Unsupported encoding: " + name);
							}
						}
					}

					try {
						_body = encoding.GetString(_bytes, 0, _bytes.Length);
					} catch(Exception e) {
						// A decode failure leaves _body null, so the next call tries decoding
						// again.
						_debug("Unable to decode data: " + e);
					}

				}
			}

			return _body;
		}

	}
}

// Stand-in for the vendor SDK's HTTP client (Crestron.SimplSharp.Net.Http), which no registry
// serves: only the members the library calls, doing the real HTTP work through System.Net.Http.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp.Net.Http {
	public class UrlParser {
		readonly string _url;

		public UrlParser(string url) {
			_url = url;
		}

		public override string ToString() {
			return _url;
		}
	}

	public enum RequestType {
		Get,
		Post,
		Put,
		Delete
	}

	public class HttpHeader {
		public string Name { get; set; }
		public string Value { get; set; }
	}

	/// <summary>
	/// Request or response headers in order; FirstHeader is a response's status line.
	/// </summary>
	public class HttpHeaders : IEnumerable<HttpHeader> {
		readonly List<HttpHeader> _headers = new List<HttpHeader>();

		public string FirstHeader { get; set; }

		public string ContentType {
			set {
				SetHeaderValue("Content-Type", value);
			}
		}

		public void SetHeaderValue(string name, string value) {
			_headers.RemoveAll(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
			AddHeader(name, value);
		}

		internal void AddHeader(string name, string value) {
			_headers.Add(new HttpHeader { Name = name, Value = value });
		}

		public IEnumerator<HttpHeader> GetEnumerator() {
			return _headers.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	public class HttpClientRequest {
		public UrlParser Url { get; set; }
		public RequestType RequestType { get; set; }
		public byte[] ContentBytes { get; set; }
		public string ContentString { get; set; }
		public HttpHeaders Header { get; } = new HttpHeaders();
	}

	public class HttpClientResponse {
		public int Code { get; internal set; }
		public byte[] ContentBytes { get; internal set; }
		public HttpHeaders Header { get; } = new HttpHeaders();

		public string ContentString {
			get {
				return ContentBytes == null ? null : Encoding.UTF8.GetString(ContentBytes);
			}
		}
	}

	/// <summary>
	/// A failed request: Response holds the reply for a status outside 2xx, and is null when no
	/// reply came at all.
	/// </summary>
	public class HttpException : Exception {
		public HttpClientResponse Response { get; private set; }

		public HttpException(string message, HttpClientResponse response, Exception inner) : base(message, inner) {
			Response = response;
		}
	}

	/// <summary>
	/// Sends one request at a time and answers no authentication challenge itself.
	/// </summary>
	public class HttpClient : IDisposable {
		readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

		public string UserName { get; set; }
		public string Password { get; set; }
		public string UserAgent { get; set; }
		public bool KeepAlive { get; set; }
		public string Accept { get; set; }
		/// <summary>In seconds, applied when TimeoutEnabled.</summary>
		public int Timeout { get; set; }
		public bool TimeoutEnabled { get; set; }

		public HttpClientResponse Dispatch(HttpClientRequest request) {
			var message = new HttpRequestMessage(new HttpMethod(request.RequestType.ToString().ToUpperInvariant()), request.Url.ToString());
			byte[] body = request.ContentBytes ?? (request.ContentString == null ? null : Encoding.UTF8.GetBytes(request.ContentString));
			if(body != null)
				message.Content = new ByteArrayContent(body);

			// The client's own settings first, so a header the request sets replaces them.
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if(UserAgent != null)
				headers["User-Agent"] = UserAgent;
			if(Accept != null)
				headers["Accept"] = Accept;
			if(!KeepAlive)
				headers["Connection"] = "close";
			if(UserName != null && Password != null)
				headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
			foreach(var header in request.Header)
				headers[header.Name] = header.Value;

			foreach(var kv in headers) {
				// Headers such as Content-Type belong to the content in System.Net.Http.
				if(!message.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) {
					if(message.Content == null)
						message.Content = new ByteArrayContent(new byte[0]);
					message.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
				}
			}

			var response = new HttpClientResponse();
			try {
				using(var cancel = new CancellationTokenSource()) {
					if(TimeoutEnabled)
						cancel.CancelAfter(TimeSpan.FromSeconds(Timeout));
					using(var reply = _http.Send(message, cancel.Token)) {
						response.Code = (int)reply.StatusCode;
						response.Header.FirstHeader = "HTTP/" + reply.Version + " " + response.Code + " " + reply.ReasonPhrase;
						foreach(var header in reply.Headers)
							foreach(var value in header.Value)
								response.Header.AddHeader(header.Key, value);
						foreach(var header in reply.Content.Headers)
							foreach(var value in header.Value)
								response.Header.AddHeader(header.Key, value);
						response.ContentBytes = reply.Content.ReadAsByteArrayAsync(cancel.Token).GetAwaiter().GetResult();
					}
				}
			} catch(Exception e) when(e is HttpRequestException || e is OperationCanceledException) {
				throw new HttpException(e.Message, null, e);
			}

			if(response.Code < 200 || response.Code > 299)
				throw new HttpException(response.Header.FirstHeader, response, null);
			return response;
		}

		public void Dispose() {
			_http.Dispose();
		}
	}
}

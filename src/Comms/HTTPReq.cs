using System.Collections.Generic;

namespace Janus.Comms {
	/// <summary>
	/// One HTTP request: Bytes, when set, is sent instead of Body.
	/// </summary>
	public class HTTPReq {

		public string Method { get; set; }
		public string Url { get; set; }
		public Dictionary<string, string> Headers { get; set; }
		public string Body { get; set; }
		public byte[] Bytes { get; set; }

		public HTTPReq(string method, string url, Dictionary<string, string> headers) {
			Method = method;
			Url = url;
			Headers = headers ?? new Dictionary<string, string>();
		}

		// The copy has its own headers, so adding to them leaves this request as it is.
		public HTTPReq Copy() {
			HTTPReq copy = new HTTPReq(Method, Url, new Dictionary<string, string>(Headers));
			copy.Body = Body;
			copy.Bytes = Bytes;
			return copy;
		}
	}
}

/*
 * Base for a transport's response. It keeps the request that produced it, so the digest retry can
 * rebuild from CommsRequest.Request, and leaves the status, headers and body to subclasses.
 */
using System.Collections.Generic;

namespace Janus.Comms {
	public abstract class HTTPCommsResponse : HTTPResp {

		public readonly HTTPCommsRequest CommsRequest;

		public HTTPReq Request {
			get {
				return CommsRequest.Request;
			}
		}

		public int StatusCode { get; protected set; }
		public string StatusMessage { get; protected set; }
		public Dictionary<string, string> Headers { get; protected set; }

		public HTTPCommsResponse(HTTPCommsRequest request) {
			CommsRequest = request;
			Headers = new Dictionary<string, string>();
		}

		public abstract byte[] getBytes();
		public abstract string getBody();

	}
}

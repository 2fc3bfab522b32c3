using System;

namespace Janus.Comms {
	/// <summary>
	/// A request that failed; Response is null when no reply came at all.
	/// </summary>
	public class HTTPCommsException : Exception {

		public readonly HTTPCommsResponse Response;

		public HTTPCommsException(HTTPCommsResponse response, Exception inner)
			: base("HTTP request failed", inner) {
			Response = response;
		}
	}
}

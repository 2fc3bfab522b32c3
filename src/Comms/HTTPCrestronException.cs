using System;

namespace Janus.Comms {
	/// <summary>
	/// A failed dispatch on the transport client; Response is null when no reply came at all.
	/// </summary>
	class HTTPCrestronException : Exception {

		public readonly ICrestronClientResponse Response;

		public HTTPCrestronException(ICrestronClientResponse response, Exception inner)
			: base("HTTP dispatch failed", inner) {
			Response = response;
		}
	}
}

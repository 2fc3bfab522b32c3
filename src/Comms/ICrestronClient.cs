/*
 * Describes the transport a request goes through: a client is configured through write-only
 * properties, NewRequest gives a blank request to fill in, and Dispatch sends it and returns the
 * response.
 */
using System.Collections.Generic;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms {
	/// <summary>
	/// Debug output handed to a request.
	/// </summary>
	public delegate void PrintDebug(string str);

	/// <summary>
	/// Transport client that HTTPCrestronRequest builds and dispatches its requests on.
	/// </summary>
	public interface ICrestronClient {
		string UserName { set; }
		string Password { set; }
		string UserAgent { set; }
		bool KeepAlive { set; }
		string Accept { set; }
		int Timeout { set; }
		bool TimeoutEnabled { set; }
		ICrestronClientRequest NewRequest();
		ICrestronClientResponse Dispatch(ICrestronClientRequest request);
	}

	public interface ICrestronClientRequest {
		UrlParser Url { get; set; }
		string RequestType { set; }
		byte[] ContentBytes { set; }
		string ContentString { set; }
		string ContentType { set; }
		void SetHeaderValue(string key, string value);
	}

	public interface ICrestronClientResponse {
		int Code { get; }
		string FirstHeader { get; }
		byte[] ContentBytes { get; }
		string ContentString { get; }
		/// <summary>
		/// Copies the response headers into a dictionary the caller creates and passes in, rather
		/// than returning a new one.
		/// </summary>
		void GetHeaders(Dictionary<string, string> outHeaders);
	}
}

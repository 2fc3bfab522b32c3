using System.Collections.Generic;

namespace Janus.Comms {
	/// <summary>
	/// What a caller sees of an HTTP reply.
	/// </summary>
	public interface HTTPResp {
		int StatusCode { get; }
		string StatusMessage { get; }
		Dictionary<string, string> Headers { get; }
		byte[] getBytes();
		string getBody();
	}
}

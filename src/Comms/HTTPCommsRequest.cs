namespace Janus.Comms {
	/// <summary>
	/// Transport request for one HTTPReq; send returns the reply, even one with a failed status.
	/// </summary>
	public abstract class HTTPCommsRequest {

		public readonly HTTPReq Request;

		public HTTPCommsRequest(HTTPReq request) {
			Request = request;
		}

		public abstract HTTPCommsResponse send(int timeout);
	}
}

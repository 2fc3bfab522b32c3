namespace Janus.Comms {
	public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);
	/// <summary>
	/// statusCode is -1 when no reply came at all.
	/// </summary>
	public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);

	/// <summary>
	/// Request face: replies come to onReceivedFromServer, failures to onReceivedHttpError.
	/// </summary>
	public interface HttpCommsInterface {
		void SendRequest(HTTPReq request, int timeout);
		event ReceivedFromHTTPEventHandler onReceivedFromServer;
		event ErrorFromHTTPEventHandler onReceivedHttpError;
	}
}

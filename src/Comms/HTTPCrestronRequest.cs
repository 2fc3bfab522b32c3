using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms {
	/// <summary>
	/// Wraps one HTTPReq as a request on the shared client. Credentials, user agent, keep-alive and
	/// accept are set on the client, and reset for every request built here so none is left from the
	/// previous one.
	/// </summary>
	class HTTPCrestronRequest : HTTPCommsRequest {
		PrintDebug _debug;
		ICrestronClient _client;
		ICrestronClientRequest _request;

		public HTTPCrestronRequest(PrintDebug debug, string username, string password, ICrestronClient client, HTTPReq request) : base(request) {
			_debug = debug;
			_client = client;

			client.TimeoutEnabled = true;

			// Translate the HTTPRequest to a Crestron client request
			_request = client.NewRequest();

			_request.Url = new UrlParser(request.Url);
			_debug("HTTPCrestronRequest - Parsed URL = " + _request.Url);
			_request.RequestType = request.Method;
			if(request.Bytes != null)
				_request.ContentBytes = request.Bytes;
			else if(request.Body != null)
				_request.ContentString = request.Body;

			// add username/pw if specified
			if(username != null && password != null && !request.Headers.ContainsKey("Authorization")) {
				_client.UserName = username;
				_client.Password = password;
			} else {
				_client.UserName = null;
				_client.Password = null;
			}

			// User agent, keep-alive and accept start from their defaults; the headers below set them
			_client.UserAgent = null;
			_client.KeepAlive = false;
			_client.Accept = null;

			// Add headers
			_debug("Request headers:");
			foreach(var kv in request.Headers) {
				_debug("Adding header: " + kv.Key + ": " + kv.Value);
				if(kv.Key == "User-Agent") {
					_client.UserAgent = kv.Value;
				} else if(kv.Key == "Content-Type") {
					_request.ContentType = kv.Value;
				} else if(kv.Key == "KeepAlive") {
					// Only the exact string "true" turns keep-alive on; any other value, including
					// "True", turns it off.
					_client.KeepAlive = kv.Value == "true";
				} else if(kv.Key == "Accept") {
					_client.Accept = kv.Value;
				}
				// Send all specified headers, even protocol specific ones, as we may want to override the client's defaults
				_request.SetHeaderValue(kv.Key, kv.Value);
			}
		}

		public override HTTPCommsResponse send(int timeout) {

			ICrestronClientResponse response = null;

			try {
				if(timeout > 0) {
					// The timeout is given in milliseconds and rounded to whole seconds, so 1499
					// gives 1 and 1500 gives 2. Zero or a negative value means 60 seconds.
					_client.Timeout = (timeout + 500) / 1000;
				} else {
					_client.Timeout = 60;
				}

				response = _client.Dispatch(_request);

			} catch(HTTPCrestronException e) {
				// If the HTTP status code is not a successful code, the client throws an exception, but we want to pretend that we got a response and pass it to the caller on as usual
				response = e.Response;

				// With no response there is nothing to hand back, so the failure is passed up as a
				// comms exception with the inner cause, or with this exception when it has none.
				if(response == null)
					throw new HTTPCommsException(null, e.InnerException ?? e);
			}

			return new HTTPCrestronResponse(_debug, this, response);
		}

	}
}

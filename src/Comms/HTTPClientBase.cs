/*
 * Runs HTTP requests for the comms layer over a transport that subclasses supply through
 * CreateRequest. _sendRequest is the single path: it copies the request, adds the session cookie
 * and the default content type, sends it, answers one digest challenge by resending, and stores
 * any session_id from Set-Cookie in SessionId for later requests. Its result goes to
 * onReceivedFromServer for SendRequest, or is returned as the body by the GET, POST, PUT and
 * DELETE helpers. Failures are routed to the error events through reportHttpError rather than
 * thrown. Connect, Disconnect and IsConnected only imitate a connection for the
 * ExtendedCommsInterface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Janus.Comms {
	public abstract class HTTPClientBase : ExtendedCommsInterface, HttpCommsInterface {

		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(HTTPClientBase).FullName);
		/// <summary>
		/// Given as the response headers whenever none are captured. Because it is one static
		/// instance, anything a caller adds to it is seen by every later caller that receives it.
		/// </summary>
		private static Dictionary<string, string> UNUSED_HEADERS = new Dictionary<string, string>();

		// Properties

		protected string Username { get; private set; }
		/// <summary>
		/// Username, Password and ContentType are changed only through Initialise.
		/// </summary>
		protected string Password { get; private set; }
		protected string ContentType { get; private set; }
		public bool AutomaticallyProcessDigest { get; set; }

		protected string SessionId { get; set; }

		// Public methods

		public void Initialise(string userName, string password) {
			// Initialise also turns digest handling back on and drops any session, so calling it
			// again starts from a clean session.
			Initialise(userName, password, null);
		}

		public void Initialise(string contentType) {
			Initialise(null, null, contentType);
		}

		public void Initialise(string userName, string password, string contentType) {
			Username = userName;
			Password = password;
			ContentType = contentType;
			AutomaticallyProcessDigest = true;
			SessionId = null;
		}

		public void Dispose() {
		}

		protected Dictionary<string, string> GenerateDigestHeaders(HTTPReq req, string realm, string nonce, string qop) {
			Uri uri = new Uri(req.Url);
			String path = uri.PathAndQuery;
			var md5 = Crestron.SimplSharp.Cryptography.MD5.Create();

			byte[] userHashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));
			byte[] pathHashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(req.Method + ":" + path));
			string cnonce = GenerateRandomNonce();
			string nc = "00000001";
			byte[] responseHashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(GetHexString(userHashBytes) + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + GetHexString(pathHashBytes)));

			string responseHash = GetHexString(responseHashBytes);

			Dictionary<string, string> headersOut = new Dictionary<string, string>();
			foreach(var kv in req.Headers) {
				headersOut.Add(kv.Key, kv.Value);
			}

			headersOut["Authorization"] = "Digest username=\"" + Username + "\",realm=\"" + realm + "\",nonce=\"" + nonce + "\",uri=\"" + path + "\",qop=\"" + qop + "\",nc=" + nc + ",cnonce=\"" + cnonce + "\",response=" + "\"" + responseHash + "\"";
			headersOut["Xsess"] = "y";

			return headersOut;
		}

		protected string GetHexString(byte[] ba) {
			// Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
			StringBuilder hex = new StringBuilder(ba.Length * 2);
			foreach(byte b in ba) {
				hex.AppendFormat("{0:x2}", b);
			}
			return hex.ToString();
		}

		protected string GenerateRandomNonce() {
			byte[] bytes = new byte[4];
			new Crestron.SimplSharp.Cryptography.RNGCryptoServiceProvider().GetBytes(bytes);
			// The sign bit is masked so the value is non-negative, and hex output is unpadded, so
			// the nonce is 1 to 8 uppercase digits; 0x1F gives "1F".
			return (BitConverter.ToInt32(bytes, 0) & 0x7FFFFFFF).ToString("X");
		}

		// Send the supplied request
		public void SendRequest(HTTPReq request, int timeout) {
			// The response goes only to onReceivedFromServer; the returned body and headers are
			// discarded.
			Dictionary<string, string> respHeaders;
			_sendRequest(request, timeout, true, out respHeaders);
		}

		private string _sendRequest(HTTPReq request, int timeout, bool callbacks, out Dictionary<string, string> responseHeaders) {

			string res = null;
			responseHeaders = UNUSED_HEADERS;

			try {
				// The copy is changed and sent, while the caller's request stays untouched and is
				// the one passed to the error events.
				HTTPReq req = request.Copy();

				// build up cookies
				if(SessionId != null) {
					// set session cookie header if in a session and haven't explicitly set the cookie header
					if(!req.Headers.ContainsKey("Cookie")) {
						// For example, with SessionId "abc" and no Cookie header, the request
						// sends "session_id=abc".
						req.Headers.Add("Cookie", "session_id=" + SessionId);
					} else {
						// if there is already a session_id param explicitly specified in the cookie header, leave it as it is
						string cookie = req.Headers["Cookie"];
						// session_id counts as given when it is the first cookie or follows ';' or '; '.
						if(cookie.IndexOf(";session_id=") < 0 && cookie.IndexOf("; session_id=") < 0 && cookie.IndexOf("session_id=") != 0) {
							// For example, "a=1" becomes "a=1;session_id=abc", while
							// "session_id=x; a=1" is left unchanged.
							req.Headers["Cookie"] = cookie + ";session_id=" + SessionId;
						}
					}

					Debug("Set cookie header for existing session: " + req.Headers["Cookie"]);
				}

				// The content type from Initialise, unless the request names its own.
				if(ContentType != null && !req.Headers.ContainsKey("Content-Type")) {
					req.Headers.Add("Content-Type", ContentType);
				}

				Verbose("To Fetch: " + req.Url);

				if(req.Headers.Count > 0) {
					Verbose("Request headers:");
					foreach(KeyValuePair<string, string> kv in req.Headers) {
						Verbose("Key=" + kv.Key + ", Value=" + kv.Value);
					}
				}

				HTTPCommsRequest cr = CreateRequest(req);

				Verbose("About to send: " + req.Url);

				HTTPCommsResponse resp = cr.send(timeout);

				Verbose("Response: " + (resp == null ? "null" : resp.StatusMessage));
				// A null response is reported with code 0 on both error events and ends the call
				// without reaching the catch blocks.
				if(resp == null) {
					if(onHttpError != null) {
						onHttpError(0, null);
					}
					if(onReceivedHttpError != null) {
						onReceivedHttpError(request, 0, "Null comms response");
					}

					return null;
				}

				if(resp.Headers.Count > 0) {
					Verbose("Response headers:");
					foreach(KeyValuePair<string, string> kv in resp.Headers) {
						Verbose("Key=" + kv.Key + ", Value=" + kv.Value);
					}
				}

				if(AutomaticallyProcessDigest) {
					// check for digest authentication challenge
					if(resp.Headers.ContainsKey("XWWW-Authenticate") || resp.Headers.ContainsKey("WWW-Authenticate")) {

						// if content exists we've already tried calling processDigest - don't want to recurse indefinitely
						if(!resp.Headers.ContainsKey("Authorization")) {

							String authHeader;
							if(resp.Headers.ContainsKey("XWWW-Authenticate")) {
								authHeader = resp.Headers["XWWW-Authenticate"];
							} else {
								authHeader = resp.Headers["WWW-Authenticate"];
							}
							authHeader = authHeader.Replace("Digest ", "");

							// Splits on commas outside quotes, so a quoted list such as
							// qop="auth,auth-int" stays one value.
							string[] headerElements = Regex.Split(authHeader, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
							// Each element is split at its first '=' and quotes are stripped from
							// the value. An element without '=', or a repeated name, throws here,
							// and the outer catch reports it with code -1.
							var dict = headerElements.Select(value => value.Split(new char[] { '=' }, 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Replace("\"", ""));

							// regenerate the request from scratch
							req = resp.CommsRequest.Request;
							// The sent request is reused, with the cookie and the session dropped
							// so the digest retry carries no old session; the realm, nonce and qop
							// must all be present.
							SessionId = null;
							req.Headers.Remove("Cookie");
							// Only qop "auth" is answered, so it is picked out of a list of options.
							string qop = dict["qop"].Split(',').Select(q => q.Trim()).Contains("auth") ? "auth" : dict["qop"];
							// For example, qop="auth,auth-int" answers "auth", while
							// qop="auth-int" is passed on as given.
							req.Headers = GenerateDigestHeaders(req, dict["realm"], dict["nonce"], qop);

							Debug("Resending request with authentication: " + req.Headers["Authorization"]);

							cr = CreateRequest(req);

							// The retried response is not checked for a further challenge, so at
							// most one resend happens.
							resp = cr.send(timeout);
						}
					}
				}

				// check for "Set-Cookie" header, and set Session Cookie if there
				if(resp.Headers.ContainsKey("Set-Cookie")) {
					String setCookie = resp.Headers["Set-Cookie"];
					string[] cookies = setCookie.Split(';');
					// Only the last Set-Cookie header value is seen, because the headers are a
					// dictionary keyed by name.
					var cookiesDictionary = cookies.Select(value => value.Split(new char[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1].Replace(" ", "") : "");
					// For example, "session_id=ab c; Path=/" gives the keys "session_id" and "
					// Path", keeping the space from the split, and the value "abc" with spaces
					// removed. So session_id is matched only when it comes first or directly after
					// a ';' with no space.
					if(cookiesDictionary.ContainsKey("session_id")) {
						SessionId = cookiesDictionary["session_id"];
						Verbose("Session cookie set to " + SessionId);
					}
				}

				// With callbacks the method returns null; without them, the caller gets the
				// headers and the decoded body.
				if(callbacks) {
					if(onReceivedFromServer != null) {
						onReceivedFromServer(resp);
					}
				} else {
					responseHeaders = resp.Headers;
					res = resp.getBody();
				}

			} catch(HTTPCommsException hce) {
				// An HTTPCommsException that carries a response reports its status and body; any
				// other failure reports -1 with no content.
				if(hce.Response == null) {
					reportHttpError(request, -1, null, hce);
				} else {
					reportHttpError(request, hce.Response.StatusCode, hce.Response.getBody(), hce);
				}
			} catch(Exception e) {
				reportHttpError(request, -1, null, e);
			}

			return res;
		}

		// utility method allowing for simple GET
		public string GetRequest(string url, Dictionary<string, string> headers) {
			Dictionary<string, string> respHeaders;
			return GetRequest(url, headers, out respHeaders);
		}

		public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders) {
			// A timeout of 0 makes HTTPCrestronRequest.send use 60 seconds.
			return _sendRequest(new HTTPReq("GET", url, headers), 0, false, out respHeaders);
		}

		// utility method allowing for simple POST
		public string PostRequest(string url, string postData) {
			return PostPutRequest("POST", url, postData, null);
		}

		public string PostRequest(string url, string postData, Dictionary<string, string> headers) {
			return PostPutRequest("POST", url, postData, headers);
		}

		// utility method allowing for simple PUT
		public string PutRequest(string url, string postData) {
			return PostPutRequest("PUT", url, postData, null);
		}

		public string PutRequest(string url, string postData, Dictionary<string, string> headers) {
			return PostPutRequest("PUT", url, postData, headers);
		}

		// utility method allowing for simple DELETE
		public string DeleteRequest(string url, Dictionary<string, string> headers) {
			Dictionary<string, string> respHeaders;
			return DeleteRequest(url, headers, out respHeaders);
		}

		public string DeleteRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders) {
			return _sendRequest(new HTTPReq("DELETE", url, headers), 0, false, out respHeaders);
		}

		// this is used by both POST and PUT requests, and works identically for both
		public string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers) {
			// The type string is used as the method, so it must be "POST" or "PUT" to be sent as
			// such; other values go out as GET.
			HTTPReq req = new HTTPReq(type, url, headers);
			req.Body = postData;
			Dictionary<string, string> respHeaders;
			return _sendRequest(req, 0, false, out respHeaders);
		}

		// Raise interface events - pretend to abstract interface that connection is always up

		public void Connect() {
			// No network work happens here or in Disconnect; they only raise the status event.
			if(onConnectionStatusChanged != null) {
				onConnectionStatusChanged(true);
			}
		}

		public void Disconnect() {
			if(onConnectionStatusChanged != null) {
				onConnectionStatusChanged(false);
			}
		}

		public bool IsConnected {
			get {
				return true;
			}
		}

		public void SendData(byte[] data) {
			// The bytes are read as an ASCII URL and fetched with GET. The body is re-encoded as
			// ASCII, so characters outside ASCII arrive as '?'.
			String url = Encoding.ASCII.GetString(data, 0, data.Length);

			String resData = GetRequest(url, null);

			// ignore response code etc
			if(resData != null && resData.Length > 0 && onReceivedFromNetwork != null) {
				onReceivedFromNetwork(Encoding.ASCII.GetBytes(resData));
			}
		}

		public void SendData(object data) {
			HTTPMsg msg = data as HTTPMsg;
			if(msg != null) {
				String resData;

				// A message with any other method, or data that is not an HTTPMsg, is ignored
				// without a callback.
				switch(msg.Method) {
					case "POST":
						resData = PostRequest(msg.Url, msg.Data, msg.Headers);

						if(resData != null && resData.Length > 0 && onReceivedFromNetwork != null) {
							onReceivedFromNetwork(Encoding.ASCII.GetBytes(resData));
						}
						break;

					case "PUT":
						resData = PutRequest(msg.Url, msg.Data, msg.Headers);

						if(resData != null && resData.Length > 0 && onReceivedFromNetwork != null) {
							onReceivedFromNetwork(Encoding.ASCII.GetBytes(resData));
						}
						break;

					case "GET":
						resData = GetRequest(msg.Url, msg.Headers);

						if(resData != null && resData.Length > 0 && onReceivedFromNetwork != null) {
							onReceivedFromNetwork(Encoding.ASCII.GetBytes(resData));
						}
						break;

					case "DELETE":
						resData = DeleteRequest(msg.Url, msg.Headers);

						if(resData != null && resData.Length > 0 && onReceivedFromNetwork != null) {
							onReceivedFromNetwork(Encoding.ASCII.GetBytes(resData));
						}
						break;
				}
			}
		}

		// Utility methods

		void reportHttpError(HTTPReq req, int code, string content, Exception e) {
			// A negative code marks a failure with no HTTP response, and the exception's text then
			// replaces the content passed to the events.
			if(code < 0) {
				content = "" + e;

				Debug("HTTP Exception: Null response sent: " + content);
			} else {
				Debug("HTTP " + code + " Exception: " + e);
			}

			if(onHttpError != null) {
				onHttpError(code, content);
			}
			if(onReceivedHttpError != null) {
				onReceivedHttpError(req, code, content);
			}
			Debug("...in response to: " + req.Method + " " + req.Url);
		}

		internal void Debug(String str) {
			DBG.d(str);
		}

		internal void Verbose(String str) {
			DBG.v(str);
		}

		/// <summary>
		/// Called once per send, and a second time when a digest challenge is answered.
		/// </summary>
		protected abstract HTTPCommsRequest CreateRequest(HTTPReq request);


		// Interface events

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
		public delegate void HttpErrorEventHandler(int statusCode, string content);
		[Obsolete("Please use onReceivedHttpError and MessageHandlerHTTP instead")]
		public event HttpErrorEventHandler onHttpError;
		public event ReceivedFromHTTPEventHandler onReceivedFromServer;
		public event ErrorFromHTTPEventHandler onReceivedHttpError;
	}
}

/*
 * Supplies the Crestron transport for HTTPClientBase: CreateRequest wraps each HTTPReq in an
 * HTTPCrestronRequest over one CrestronClientHTTP, which holds the settings written before each
 * send. Dispatch builds a fresh Crestron HttpClient from those settings, sends the translated
 * request and records the client under an expiry time. A repeating timer disposes clients whose
 * expiry has passed and stops itself once none are left. The request and response classes are thin
 * adapters between the Crestron request and response types and the ICrestronClient interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp.Net.Http;
using Janus.Timer;

namespace Janus.Comms {
	public class HTTPClient : HTTPClientBase {

		/// <summary>
		/// One instance per HTTPClient. Every HTTPCrestronRequest built here writes its
		/// credentials, user agent, keep-alive and accept onto it, and Dispatch reads whatever was
		/// written last.
		/// </summary>
		private ICrestronClient _client = new CrestronClientHTTP();

		public HTTPClient()
			: base() {
		}

		protected override HTTPCommsRequest CreateRequest(HTTPReq request) {
			return new HTTPCrestronRequest(new PrintDebug(this.Debug), Username, Password, _client, request);
		}

		protected class CrestronClientHTTP : ICrestronClient {

			/// <summary>
			/// These can be set from outside but are read only by Dispatch, which copies them onto
			/// each new HttpClient.
			/// </summary>
			public string UserName { private get; set; }
			public string Password { private get; set; }
			public string UserAgent { private get; set; }
			public bool KeepAlive { private get; set; }
			public string Accept { private get; set; }
			public int Timeout { private get; set; }
			public bool TimeoutEnabled { private get; set; }

			/// <summary>
			/// Maps an expiry time to a dispatched client that is waiting to be disposed; the timer
			/// callback and Dispatch both use it under its lock.
			/// </summary>
			Dictionary<DateTime, Crestron.SimplSharp.Net.Http.HttpClient> httpClients = new Dictionary<DateTime, Crestron.SimplSharp.Net.Http.HttpClient>();

			AsyncTimer _httpCommsCleanup = new AsyncTimer("HttpCommsClearout");

			public CrestronClientHTTP() {
				_httpCommsCleanup.Callback = (AsyncTimer from) => {
					// Dispatch adds clients from other threads, so the dictionary is only used under
					// its lock.
					lock(httpClients) {
						if(httpClients.Count == 0) {
							DBG.v($"_httpCommsCleanup.Callback - Stopping Timer No more connections");
							_httpCommsCleanup.Stop();
							return;
						}

						DBG.v($"_httpCommsCleanup.Callback");

						// ToArray takes a snapshot, so entries can be removed in the loop below
						// without changing the collection being enumerated.
						var toClose = httpClients.Where(c => DateTime.Compare(c.Key, DateTime.Now) <= 0).ToArray();

						foreach(var entry in toClose) {
							DBG.v($"_httpCommsCleanup.Callback - Disposing Connection from {entry.Key}");

							entry.Value.Dispose();

							httpClients.Remove(entry.Key);
						}
					}
				};
			}

			public ICrestronClientRequest NewRequest() {
				return new CrestronClientRequestHTTP();
			}

			public ICrestronClientResponse Dispatch(ICrestronClientRequest request) {
				Crestron.SimplSharp.Net.Http.HttpClient client = new Crestron.SimplSharp.Net.Http.HttpClient();
				if(UserName != null)
					client.UserName = UserName;
				if(Password != null)
					client.Password = Password;
				client.UserAgent = UserAgent;
				client.KeepAlive = KeepAlive;
				client.Accept = Accept;
				client.Timeout = Timeout;
				client.TimeoutEnabled = TimeoutEnabled;

				lock(httpClients) {
					// The timer stops itself when the dictionary empties, so the first Dispatch
					// after that starts it again.
					if(!_httpCommsCleanup.Running) {
						DBG.v($"_httpCommsCleanup - Starting");
						_httpCommsCleanup.CreateTimerWithRepeat(1000, 1000);
					}

					// Keyed by expiry time; a client with the same expiry as another is moved on by
					// a tick.
					DateTime expiry = DateTime.Now.AddSeconds(client.Timeout);
					while(httpClients.ContainsKey(expiry))
						expiry = expiry.AddTicks(1);
					// The expiry is the client's timeout in seconds from now. For example, Timeout
					// 60 at 12:00:00 gives 12:01:00, and the client is disposed on the first timer
					// tick after that.
					httpClients.Add(expiry, client);
				}

				CrestronClientResponseHTTP resp;

				try {
					// The cast requires a request made by NewRequest, because only
					// CrestronClientRequestHTTP carries the Crestron request object.
					resp = new CrestronClientResponseHTTP(client.Dispatch(((CrestronClientRequestHTTP)request).Request));
				} catch(Crestron.SimplSharp.Net.Http.HttpException e) {
					// Crestron's HttpException is turned into HTTPCrestronException, with any
					// server response wrapped, so HTTPCrestronRequest.send can still hand back
					// non-success responses.
					throw new HTTPCrestronException(e.Response == null ? null : new CrestronClientResponseHTTP(e.Response), e);
				}

				return resp;
			}

			public void _debug(string str) {
			}
		}

		protected class CrestronClientRequestHTTP : ICrestronClientRequest {
			public readonly Crestron.SimplSharp.Net.Http.HttpClientRequest Request = new Crestron.SimplSharp.Net.Http.HttpClientRequest();
			public Crestron.SimplSharp.Net.Http.HttpClient client;

			public UrlParser Url {
				set {
					Request.Url = value;
				}
				get {
					return Request.Url;
				}
			}

			public string RequestType {
				// Matching is exact and case-sensitive, so "GET", "post", null or any other value
				// is sent as Get.
				set {
					if(value == "POST")
						Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Post;
					else if(value == "PUT")
						Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Put;
					else if(value == "DELETE")
						Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Delete;
					else
						Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Get;
				}
			}

			public byte[] ContentBytes {
				set {
					Request.ContentBytes = value;
				}
			}

			public string ContentString {
				set {
					Request.ContentString = value;
				}
			}

			public string ContentType {
				set {
					Request.Header.ContentType = value;
				}
			}

			public void SetHeaderValue(string key, string value) {
				Request.Header.SetHeaderValue(key, value);
			}
		}

		protected class CrestronClientResponseHTTP : ICrestronClientResponse {
			Crestron.SimplSharp.Net.Http.HttpClientResponse _response = null;

			public CrestronClientResponseHTTP(Crestron.SimplSharp.Net.Http.HttpClientResponse response) {
				_response = response;
			}

			public int Code {
				get {
					return _response.Code;
				}
			}

			public string FirstHeader {
				get {
					return _response.Header.FirstHeader;
				}
			}

			public byte[] ContentBytes {
				get {
					return _response.ContentBytes;
				}
			}

			public string ContentString {
				get {
					return _response.ContentString;
				}
			}

			public void GetHeaders(Dictionary<string, string> outHeaders) {
				// A header name that appears more than once keeps the value seen last.
				foreach(var header in _response.Header) {
					outHeaders[header.Name] = header.Value;
				}
			}

		}
	}
}

/*
 * Runs each test against a local HttpListener server that records every request it gets and
 * answers according to the path. Each test calls the client's request methods, events or comms
 * face, then checks the reply it got back and what the server recorded. xUnit creates a new
 * instance of the test class for each test, so every test has its own server, client and request
 * list. The last test exercises AsyncTimer on its own, with no server.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Janus.Comms;
using Janus.Timer;
using Xunit;

/// <summary>
/// One recorded request; Body is the request stream read to its end, so it is empty rather than
/// null when nothing was sent.
/// </summary>
record Seen(string Method, NameValueCollection Headers, string Body);

/// <summary>
/// HttpListener on a free 127.0.0.1 port that records each request and answers by path; the
/// default reply's body is the request's method and body.
/// </summary>
class TestServer : IDisposable {
	/// <summary>
	/// The trailing slash is needed because an HttpListener prefix must end with one.
	/// </summary>
	public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
	/// <summary>
	/// Written from answer threads and read by the tests, so both sides lock it.
	/// </summary>
	public readonly List<Seen> Requests = new List<Seen>();
	readonly HttpListener _listener = new HttpListener();

	public TestServer() {
		_listener.Prefixes.Add(Url);
		_listener.Start();
		// The accept loop ends when Dispose closes the listener, which makes GetContext throw; the
		// catch swallows that exception. The background thread does not keep the process alive.
		new Thread(() => {
			try {
				while(true) {
					var context = _listener.GetContext();
					// Each request is answered on its own thread, so the three-second sleep for
					// /slow delays no other request.
					new Thread(() => Answer(context)).Start();
				}
			} catch(Exception) {
			}
		}) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Binding to port 0 lets the OS choose a free port; the port is read back and the probe is
	/// stopped so that the port can be used again.
	/// </summary>
	public static int FreePort() {
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	void Answer(HttpListenerContext context) {
		var req = context.Request;
		var resp = context.Response;
		string body = new StreamReader(req.InputStream).ReadToEnd();
		lock(Requests)
			Requests.Add(new Seen(req.HttpMethod, req.Headers, body));
		// The default reply echoes the method, a space and the body, so a GET with no body gets
		// "GET ".
		string text = req.HttpMethod + " " + body;
		switch(req.Url.AbsolutePath) {
			case "/missing":
				resp.StatusCode = 404;
				text = "no such page";
				break;
			case "/slow":
				Thread.Sleep(3000);
				break;
			case "/login":
				resp.AddHeader("Set-Cookie", "session_id=s1; Path=/");
				break;
			case "/digest":
				// A request without a valid Digest header gets a 401 with a challenge. A client
				// that answers it therefore makes two requests for one call.
				if(!DigestValid(req)) {
					resp.StatusCode = 401;
					resp.AddHeader("WWW-Authenticate", "Digest realm=\"test\", nonce=\"n0nce\", qop=\"auth,auth-int\"");
					text = "denied";
				}
				break;
			case "/text":
				// In UTF-8 this character is the two bytes C3 A9. Read as ISO-8859-1, they become
				// two separate characters.
				text = "\u00e9";
				break;
		}
		resp.AddHeader("X-Reply", "yes");
		// The ct query parameter lets a test choose the reply's Content-Type, and so the charset
		// the client has to honour.
		resp.ContentType = req.QueryString["ct"] ?? "text/plain; charset=utf-8";
		resp.OutputStream.Write(Encoding.UTF8.GetBytes(text));
		resp.Close();
	}

	// RFC 2617 with qop="auth" and the query in the uri, for user "user" with password "pass".
	static bool DigestValid(HttpListenerRequest req) {
		string auth = req.Headers["Authorization"];
		if(auth == null || !auth.StartsWith("Digest "))
			return false;
		// Collects every name=value pair from the header, quoted or not, into a dictionary keyed
		// by the name.
		var p = Regex.Matches(auth, "(\\w+)=\"?([^\",]*)\"?").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
		// RawUrl keeps the query, so a client that hashes only the path fails for /digest?x=1.
		string ha1 = Md5("user:test:pass"), ha2 = Md5(req.HttpMethod + ":" + req.RawUrl);
		return p["username"] == "user" && p["response"] == Md5(ha1 + ":n0nce:" + p["nc"] + ":" + p["cnonce"] + ":" + p["qop"] + ":" + ha2);
	}

	static string Md5(string text) {
		return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
	}

	public void Dispose() {
		_listener.Close();
	}
}

public class HTTPClientTests : IDisposable {
	readonly TestServer _server = new TestServer();
	readonly HTTPClient _client = new HTTPClient();

	string Url {
		get { return _server.Url; }
	}

	/// <summary>
	/// Locked because an answer thread may still be adding to the list.
	/// </summary>
	Seen Last {
		get { lock(_server.Requests) return _server.Requests.Last(); }
	}

	public void Dispose() {
		_server.Dispose();
	}

	[Fact]
	public void GetSendsTheCallersHeadersAndReturnsBodyAndReplyHeaders() {
		var headers = new Dictionary<string, string> { { "Accept", "text/plain" }, { "User-Agent", "janus-test" }, { "X-Custom", "1" } };
		Dictionary<string, string> respHeaders;
		Assert.Equal("GET ", _client.GetRequest(Url, headers, out respHeaders));
		Assert.Equal("yes", respHeaders["X-Reply"]);
		Assert.Equal("text/plain", Last.Headers["Accept"]);
		Assert.Equal("janus-test", Last.Headers["User-Agent"]);
		Assert.Equal("1", Last.Headers["X-Custom"]);
	}

	[Fact]
	public void PostAndPutSendBodyWithTheInitialisedOrTheirOwnContentType() {
		_client.Initialise("text/plain");
		Assert.Equal("POST x", _client.PostRequest(Url, "x"));
		Assert.Equal("text/plain", Last.Headers["Content-Type"]);
		Assert.Equal("PUT y", _client.PutRequest(Url, "y", new Dictionary<string, string> { { "Content-Type", "application/json" } }));
		Assert.Equal("application/json", Last.Headers["Content-Type"]);
	}

	[Fact]
	public void DeleteSendsDelete() {
		Assert.Equal("DELETE ", _client.DeleteRequest(Url, null));
	}

	[Fact]
	public void SendRequestRaisesEveryReplyIncludingAFailedStatus() {
		var replies = new List<HTTPResp>();
		var errors = new List<int>();
		_client.onReceivedFromServer += replies.Add;
		_client.onReceivedHttpError += (req, code, content) => errors.Add(code);
		// Bytes is set and Body is not, so the echoed "POST abc" shows that the bytes were what
		// got sent.
		_client.SendRequest(new HTTPReq("POST", Url, null) { Bytes = Encoding.ASCII.GetBytes("abc") }, 5000);
		_client.SendRequest(new HTTPReq("GET", Url + "missing", null), 5000);

		// A 404 reaches onReceivedFromServer like any other reply; only a missing reply raises an
		// error.
		Assert.Empty(errors);
		Assert.Equal(200, replies[0].StatusCode);
		Assert.Equal("HTTP/1.1 200 OK", replies[0].StatusMessage);
		Assert.Equal("yes", replies[0].Headers["X-Reply"]);
		Assert.Equal("POST abc", replies[0].getBody());
		Assert.Equal(404, replies[1].StatusCode);
		Assert.Equal("no such page", replies[1].getBody());
	}

	[Fact]
	public void CredentialsAreSentAsBasicAuthorization() {
		_client.Initialise("user", "pass");
		_client.GetRequest(Url, null);
		// The expected value is the Basic encoding of the credentials passed to Initialise.
		Assert.Equal("Basic dXNlcjpwYXNz", Last.Headers["Authorization"]);
	}

	[Fact]
	public void DigestChallengeIsAnsweredUnlessTurnedOff() {
		_client.Initialise("user", "pass");
		Assert.Equal("GET ", _client.GetRequest(Url + "digest?x=1", null));
		// Two requests: the first is refused with the challenge and the second carries the answer.
		Assert.Equal(2, _server.Requests.Count);

		_client.AutomaticallyProcessDigest = false;
		Assert.Equal("denied", _client.GetRequest(Url + "digest", null));
		// With automatic processing off there is only one more request, and the 401 body is
		// returned as is.
		Assert.Equal(3, _server.Requests.Count);
	}

	[Fact]
	public void SessionCookieIsKeptLeftAloneWhenGivenAndEndedByInitialise() {
		_client.GetRequest(Url + "login", null);
		_client.GetRequest(Url, null);
		// The session cookie set by /login is sent again on the next request.
		Assert.Equal("session_id=s1", Last.Headers["Cookie"]);

		_client.GetRequest(Url, new Dictionary<string, string> { { "Cookie", "lang=en; session_id=abc" } });
		// A Cookie header given by the caller is sent exactly as given.
		Assert.Equal("lang=en; session_id=abc", Last.Headers["Cookie"]);

		_client.Initialise(null, null);
		_client.GetRequest(Url, null);
		Assert.Null(Last.Headers["Cookie"]);
	}

	[Fact]
	public void NoReplyOrATimeoutIsReportedAsMinusOneWithTheCallersRequest() {
		HTTPReq failed = null;
		var codes = new List<int>();
		_client.onReceivedHttpError += (req, code, content) => { failed = req; codes.Add(code); };
#pragma warning disable CS0618
		_client.onHttpError += (code, content) => codes.Add(code);
#pragma warning restore CS0618
		// The port is freed before use, so nothing listens there and no reply comes.
		string nowhere = "http://127.0.0.1:" + TestServer.FreePort() + "/";
		Assert.Null(_client.GetRequest(nowhere, null));
		Assert.Equal(nowhere, failed.Url);

		var slow = new HTTPReq("GET", Url + "slow", null);
		// The 1000 ms timeout ends before the server's 3000 ms sleep is over.
		_client.SendRequest(slow, 1000);
		Assert.Same(slow, failed);
		// Two failures, the refused connection and the timeout, each reach two handlers, which
		// gives four -1 codes.
		Assert.Equal(new[] { -1, -1, -1, -1 }, codes);
	}

	[Fact]
	public void BodyIsDecodedByCharsetElseAsIso88591() {
		var cases = new[] {
			("text/plain; charset=UTF8", "\u00e9"),
			("text/plain; charset=ISO-8859-1", "\u00c3\u00a9"),
			("text/plain", "\u00c3\u00a9"),
			("text/plain; charset=nonsense", "\u00c3\u00a9")
		};
		// Only a charset the decoder knows, such as UTF8, gives the single character. A missing,
		// ISO-8859-1 or unknown charset leaves the two bytes as two characters.
		foreach(var (contentType, expected) in cases)
			Assert.Equal(expected, _client.GetRequest(Url + "text?ct=" + Uri.EscapeDataString(contentType), null));
	}

	[Fact]
	public void CommsFaceRaisesStatusAndSendsUrlsAndMessages() {
		var status = new List<bool>();
		var received = new List<string>();
		_client.onConnectionStatusChanged += status.Add;
		_client.onReceivedFromNetwork += data => received.Add(Encoding.ASCII.GetString(data));
		_client.Connect();
		_client.Disconnect();
		_client.SendData(Encoding.ASCII.GetBytes(Url));
		_client.SendData(new HTTPMsg { Method = "PUT", Url = Url, Data = "z", Headers = new Dictionary<string, string> { { "X-Custom", "2" } } });

		// Connect and Disconnect each raise the status event once, with true and then false.
		Assert.Equal(new[] { true, false }, status);
		// Bytes sent through SendData are taken as a URL to GET, and an HTTPMsg's Data becomes the
		// PUT body.
		Assert.Equal(new[] { "GET ", "PUT z" }, received);
		Assert.Equal("2", Last.Headers["X-Custom"]);
	}

	[Fact]
	public void AsyncTimerRepeatsWithItselfUntilStopped() {
		var timer = new AsyncTimer("test");
		var calls = new List<AsyncTimer>();
		var twice = new ManualResetEventSlim();
		timer.Callback = from => {
			lock(calls) {
				calls.Add(from);
				if(calls.Count == 2)
					twice.Set();
			}
		};
		// First call after 10 ms, then every 20 ms.
		timer.CreateTimerWithRepeat(10, 20);
		Assert.True(timer.Running);
		Assert.True(twice.Wait(5000));
		timer.Stop();
		Assert.False(timer.Running);
		int count;
		lock(calls)
			count = calls.Count;

		// A further wait after Stop shows that no more calls arrive.
		Thread.Sleep(200);
		Assert.Equal(count, calls.Count);
		// Each call passes the timer itself as its argument.
		Assert.All(calls, from => Assert.Same(timer, from));
	}
}

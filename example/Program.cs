using System;
using Janus.Comms;

// Sends one request through HTTPClient and prints the reply.
class Program {
	static int Main(string[] args) {
		if(args.Length < 2) {
			Console.Error.WriteLine("usage: dotnet run --project example -- METHOD URL [BODY] [USER PASSWORD]");
			return 1;
		}

		HTTPClient client = new HTTPClient();
		// Three or five arguments carry a body; four or five end with a user and password.
		if(args.Length >= 4)
			client.Initialise(args[args.Length - 2], args[args.Length - 1]);

		int exitCode = 0;
		client.onReceivedFromServer += (HTTPResp resp) => {
			Console.WriteLine(resp.StatusMessage);
			foreach(var kv in resp.Headers)
				Console.WriteLine(kv.Key + ": " + kv.Value);
			Console.WriteLine();
			Console.WriteLine(resp.getBody());
		};
		client.onReceivedHttpError += (HTTPReq req, int code, string content) => {
			Console.Error.WriteLine("Error " + code + ": " + content);
			exitCode = 1;
		};

		HTTPReq request = new HTTPReq(args[0], args[1], null);
		request.Body = args.Length % 2 == 1 ? args[2] : null;
		client.SendRequest(request, 10000);
		return exitCode;
	}
}

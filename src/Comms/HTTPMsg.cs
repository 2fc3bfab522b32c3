using System.Collections.Generic;

namespace Janus.Comms {
	/// <summary>
	/// Request given to SendData(object): Data is the body of a POST or PUT.
	/// </summary>
	public class HTTPMsg {
		public string Method { get; set; }
		public string Url { get; set; }
		public string Data { get; set; }
		public Dictionary<string, string> Headers { get; set; }
	}
}

using System.Text;

namespace Janus.Comms {
	public static class Comms {
		/// <summary>
		/// Reads a body that names no charset: ISO-8859-1 maps each byte to one character.
		/// </summary>
		public static readonly Encoding BYTE_ENCODING = Encoding.Latin1;
	}
}

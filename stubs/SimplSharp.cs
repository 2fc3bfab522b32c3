// Stand-in for the vendor SDK (Crestron.SimplSharp), which no registry serves: only the members
// the library calls. The cryptography hands on to System.Security.Cryptography.
namespace Crestron.SimplSharp {
	public class SimplSharpString {
	}
}

namespace Crestron.SimplSharp.Cryptography {
	public static class MD5 {
		public static System.Security.Cryptography.MD5 Create() {
			return System.Security.Cryptography.MD5.Create();
		}
	}

	public class RNGCryptoServiceProvider {
		public void GetBytes(byte[] data) {
			System.Security.Cryptography.RandomNumberGenerator.Fill(data);
		}
	}
}

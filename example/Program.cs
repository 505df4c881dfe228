using System;
using System.Web;
using Syvetix.Utils;

namespace Example
{
	public static class Program
	{
		public static void Main()
		{
			// Registration stores a fresh salt and the hash; a login compares against them.
			string salt = CommonCryptography.GenerateRandomSalt();
			string hash = CommonCryptography.SaltAndHashPassword("correct horse", salt);
			Console.WriteLine("salt: {0}", salt);
			Console.WriteLine("hash: {0}", hash);
			Console.WriteLine("right password matches: {0}", CommonCryptography.ComparePasswordToHash("correct horse", salt, hash));
			Console.WriteLine("wrong password matches: {0}", CommonCryptography.ComparePasswordToHash("wrong horse", salt, hash));

			// A page links to ?id=..., and ASP.NET hands the value over URL-decoded once.
			string id = CommonCryptography.EncodeIntegerAsBase64StringWithMAC(1042, "site key");
			string arrived = HttpUtility.UrlDecode(id);
			int readBack;
			var result = CommonCryptography.TryParseBase64EncodedIntegerWithMAC(arrived, "site key", out readBack);
			Console.WriteLine("link: ?id={0}", id);
			Console.WriteLine("read back: {0} {1}", result, readBack);

			string encrypted = CommonCryptography.EncryptMessage("Meet at noon", "shared secret");
			Console.WriteLine("encrypted: {0}", encrypted);
			Console.WriteLine("decrypted: {0}", CommonCryptography.DecryptMessage(encrypted, "shared secret"));
		}
	}
}

/*
 * Provides the application's hashing, encryption and encoding helpers, each a stand-alone static
 * method with no shared state beyond the PBKDF2 iteration count. Passwords are salted with
 * GenerateRandomSalt, stored via SaltAndHashPassword and later checked with ComparePasswordToHash,
 * which must use the same salt and iteration count. Integers are sent in URLs by the
 * EncodeIntegerAsBase64String family, optionally followed by a dash and an HMAC from BuildMac, and
 * read back by the matching TryParse methods, which report problems through
 * Base64DecodeQueryStringResult instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Syvetix.Utils
{
	public static class CommonCryptography
	{
		/// <summary>
		/// Shared by both PBKDF2 methods; changing it makes every stored hash fail to compare.
		/// </summary>
		private const int iterations = 3000;

		/// <summary>
		/// Hashes the password with the salt, using the PBKDF2 method.
		/// </summary>
		public static string SaltAndHashPassword(string password, string salt)
		{
			// The salt must be the Base64 text made by GenerateRandomSalt; any other text throws
			// FormatException here.
			byte[] saltBytes = Convert.FromBase64String(salt);

			// Do the hashing.
			Rfc2898DeriveBytes pwdHash = new Rfc2898DeriveBytes(password, saltBytes, iterations);

			// 32 derived bytes give a 44-character Base64 string, the form ComparePasswordToHash
			// compares against.
			return Convert.ToBase64String(pwdHash.GetBytes(32));
		}

		public static bool ComparePasswordToHash(string password, string salt, string hash)
		{
			if (password == null || salt == null || hash == null)
				throw new ArgumentNullException("password, salt, nor hash are allowed to be null.");

			byte[] saltBytes = Convert.FromBase64String(salt);

			// Do the hashing.
			Rfc2898DeriveBytes pwdHash = new Rfc2898DeriveBytes(password, saltBytes, iterations);

			// Repeats the derivation in SaltAndHashPassword, so both must keep the same salt
			// decoding, iteration count and 32-byte length.
			string passwordHash = Convert.ToBase64String(pwdHash.GetBytes(32));

			// Ordinal comparison, so the stored hash must match case for case.
			return passwordHash.Equals(hash, StringComparison.Ordinal);
		}

		public static string GenerateRandomSalt()
		{
			// 32 bytes encode to a 44-character Base64 salt.
			byte[] saltKeyBytes = new byte[32];

			var cryptographyProvider = RandomNumberGenerator.Create();
            // Every salt byte falls in 1 to 255; zero never appears.
            cryptographyProvider.GetNonZeroBytes(saltKeyBytes);

			return Convert.ToBase64String(saltKeyBytes);
		}

		public enum Base64DecodeQueryStringResult
		{
			InputWasNull,
			InputWasntCorrectType,
			InputWasntBase64String,
			Success,
            InvalidMac
		}

		/// <summary>
		/// Defaults to URL decoding the input before Base64 decoding.
		/// </summary>
		public static Base64DecodeQueryStringResult TryParseBase64EncodedInteger(string integer, out int result)
		{
            return TryParseBase64EncodedInteger(integer, out result, true);
		}

        public static Base64DecodeQueryStringResult TryParseBase64EncodedInteger(string integer, out int result, bool decodeUrlSafe)
        {
            // Left at -1 when the input is null or not Base64; after a failed int parse it is 0,
            // so callers must check the returned status.
            result = -1;

            if (integer == null)
                return Base64DecodeQueryStringResult.InputWasNull;

            byte[] intDecoded = null;

            // Decode the base64 string
            try
            {
                if (decodeUrlSafe)
                {
                    // URL decoding first undoes the escapes added by EncodeIntegerAsBase64String
                    // with encodeUrlSafe set.
                    intDecoded = Convert.FromBase64String(System.Web.HttpUtility.UrlDecode(integer));
                }
                else
                {
                    intDecoded = Convert.FromBase64String(integer);
                }
            }
            catch (FormatException)
            {
                return Base64DecodeQueryStringResult.InputWasntBase64String;
            }

            // Check if the string is an integer
            if (!int.TryParse(Encoding.UTF8.GetString(intDecoded), out result))
                return Base64DecodeQueryStringResult.InputWasntCorrectType;

            return Base64DecodeQueryStringResult.Success;
        }

        /// <summary>
        /// Base64 encodes an integer. If encodeUrlSafe, it url encodes it too.
        /// </summary>
        public static string EncodeIntegerAsBase64String(int i, bool encodeUrlSafe)
        {
            // Encodes the decimal text, not the binary value; for 42 the bytes are "42", which
            // Base64 turns into "NDI=".
            byte[] buffer = Encoding.UTF8.GetBytes(i.ToString());

            if (encodeUrlSafe)
            {
                // URL encoding escapes the "=" padding and other Base64 characters that are not
                // allowed to appear in a query string.
                return System.Web.HttpUtility.UrlEncode(Convert.ToBase64String(buffer, Base64FormattingOptions.None)); 
            }
            else
            {
                return Convert.ToBase64String(buffer);
            }
        }

        /// <summary>
        /// Base64 encodes an integer and url encodes it too.
        /// </summary>
        public static string EncodeIntegerAsBase64String(int i)
        {
            return EncodeIntegerAsBase64String(i, true);
        }

        /// <summary>
        /// Base64 encodes an integer, appends a dash and a message authentication code built with the given key,
        /// and url encodes the result.
        /// </summary>
        public static string EncodeIntegerAsBase64StringWithMAC(int i, string key)
        {
            // The MAC is computed over this URL-encoded Base64 text, so the parser must get that
            // exact first part back to verify it.
            string integer = EncodeIntegerAsBase64String(i);

            string mac = BuildMac(integer, key);

            // The whole "integer-mac" pair is URL-encoded again, so the dash and the MAC's Base64
            // characters survive in a URL.
            return System.Web.HttpUtility.UrlEncode(string.Format("{0}-{1}", integer, mac));
        }

        /// <summary>
        /// Base64 encodes an integer, appends a dash and a message authentication code, and url encodes the result.
        /// 
        /// Uses the sessionID, or else the current user name, as key.
        /// </summary>
        public static string EncodeIntegerAsBase64StringWithMAC(int i)
        {
            // Needs a current HTTP context; the "SessionID" item wins over the user name, so a MAC
            // made with one key fails to verify under the other.
            return EncodeIntegerAsBase64StringWithMAC(i, (string)System.Web.HttpContext.Current.Items["SessionID"] ?? System.Web.HttpContext.Current.User.Identity.Name);
        }

        public static string BuildMac(string message, string key)
        {
            System.Security.Cryptography.HMAC hmac = System.Security.Cryptography.HMAC.Create();
            // The key text is used as its UTF-8 bytes, so the same string must be passed when
            // verifying.
            hmac.Key = Encoding.UTF8.GetBytes(key);

            byte[] hashvalue = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));

            // Base64 output never contains a dash, which keeps the "-" separator in the encoded
            // value unambiguous.
            return Convert.ToBase64String(hashvalue);
        }

        public static string BuildMac(string message)
        {
            return BuildMac(message, (string)System.Web.HttpContext.Current.Items["SessionID"] ?? System.Web.HttpContext.Current.User.Identity.Name);
        }

        public static Base64DecodeQueryStringResult TryParseBase64EncodedIntegerWithMAC(string integer, string key, out int result)
        {
			// Returned unchanged for null input or a wrong part count; otherwise the inner parse
			// overwrites it.
			result = -69;

			if (integer == null)
				return Base64DecodeQueryStringResult.InputWasNull;

            // Expects the outer URL encoding to be already removed, so the dash between the
            // integer and the MAC is visible.
            string[] integerAndMac = integer.Split('-');

            if (integerAndMac.Length != 2)
                return Base64DecodeQueryStringResult.InputWasntCorrectType;

            // The integer is parsed before the MAC is checked, so result holds the value even when
            // InvalidMac is returned.
            Base64DecodeQueryStringResult integerResult = TryParseBase64EncodedInteger(integerAndMac[0], out result);

            if (integerResult != Base64DecodeQueryStringResult.Success)
                return integerResult;

            string hash = BuildMac(integerAndMac[0], key);

            // Plain string comparison of the Base64 MACs; a stray space or escape left in the
            // input counts as invalid.
            if (hash != integerAndMac[1])
                return Base64DecodeQueryStringResult.InvalidMac;

            return Base64DecodeQueryStringResult.Success;
        }

        public static Base64DecodeQueryStringResult TryParseBase64EncodedIntegerWithMAC(string integer, out int result)
        {
            // Uses the same key choice as the encoding overload, so both must run under the same
            // session or user.
            return TryParseBase64EncodedIntegerWithMAC(integer, (string)System.Web.HttpContext.Current.Items["SessionID"] ?? System.Web.HttpContext.Current.User.Identity.Name, out result);
        }

		/// <summary>
		/// This algorithm isn't as secure as you might hope. Also, the iv must be at least 8 characters long, and the key 
		/// must be at least 16 characters long; only those first characters are used.
		/// </summary>
		public static string AesEncrypt(string text, string key, string iv)
		{
			using (var aes = System.Security.Cryptography.Aes.Create())
			{
				// Encoding.Unicode uses two bytes per character, which sets the lengths below.
				var buffer = Encoding.Unicode.GetBytes(text);

				MemoryStream memStream = new MemoryStream();

				// 16 characters become 32 bytes, giving a 256-bit AES key.
				aes.Key = Encoding.Unicode.GetBytes(key.Substring(0, 16));
				// 8 characters become 16 bytes, the AES block size that the IV must match.
				aes.IV = Encoding.Unicode.GetBytes(iv.Substring(0, 8));

				using (var cs = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					cs.Write(buffer, 0, buffer.Length);
					// Closing flushes the final padded block into memStream before it is read.
					cs.Close();
				}

				return Convert.ToBase64String(memStream.ToArray());
			}
		}

		/// <summary>
		/// Applying the method twice with the same key returns the original text; only the low 16
		/// bits of key matter because of the char cast.
		/// </summary>
		public static string SimpleStringXor(string data, int key)
		{
			var finished = new StringBuilder(data.Length);

			for (int i = 0; i < data.Length; i++)
			{
				char c = data[i];
				c = (char)(c ^ key);
				finished.Append(c);
			}

			return finished.ToString();
		}

		/// <summary>
		/// This algorithm isn't as secure as you might hope. Also, the iv must be at least 8 characters, and the key 
		/// must be at least 16 characters; only those first characters are used.
		/// </summary>
		public static string AesDecrypt(string text, string key, string iv)
		{
			
				MemoryStream memStream = new MemoryStream();
				byte[] buffer = Convert.FromBase64String(text);

				using (var aes = System.Security.Cryptography.Aes.Create())
				{
					// Key and IV are derived exactly as in AesEncrypt, so both must be given the
					// same strings.
					aes.Key = Encoding.Unicode.GetBytes(key.Substring(0, 16));
					aes.IV = Encoding.Unicode.GetBytes(iv.Substring(0, 8));

					using (var cs = new CryptoStream(memStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cs.Write(buffer, 0, buffer.Length);
						// Wrong keys or corrupted input usually surface here as a padding error
						// when the final block is flushed.
						cs.Close();
					}
				}

				// Decodes as UTF-16 to mirror the encoding used by AesEncrypt.
				return Encoding.Unicode.GetString(memStream.ToArray());
		}


		public static string GenerateMd5Checksum(byte[] b)
		{
			using (var md5 = System.Security.Cryptography.MD5.Create())
			{
				return Convert.ToBase64String(md5.ComputeHash(b, 0, b.Length));
			}
		}

		public static string DecryptMessage(string message, string password)
		{
			// Restores "+" signs that form-style URL decoding turns into spaces, since spaces are
			// not Base64.
			message = message.Replace(' ', '+');

			UTF8Encoding utf8 = new UTF8Encoding();
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

			byte[] key = md5.ComputeHash(utf8.GetBytes(password));

			// Builds a 24-byte key from the 16-byte MD5 digest: bytes 0 to 15 followed by bytes 0
			// to 7 again, so the third DES key equals the first.
			byte[] md5key = new byte[24];

			for (int i = 0; i < 16; i++)
				md5key[i] = key[i];

			for (int i = 0; i < 8; i++)
				md5key[i + 16] = key[i];

			TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

			tdes.KeySize = 192;
			tdes.Key = md5key;
			tdes.Mode = CipherMode.ECB;
			// ECB with PKCS7 must match EncryptMessage exactly, or decryption fails on padding.
			tdes.Padding = PaddingMode.PKCS7;

			byte[] buffer = System.Convert.FromBase64String(message);

			byte[] res;

			try
			{
				ICryptoTransform Transform = tdes.CreateDecryptor();
				res = Transform.TransformFinalBlock(buffer, 0, buffer.Length);
			}

			finally
			{
				// Runs whether or not decryption throws, clearing key material from both
				// providers.
				tdes.Clear();
				md5.Clear();
			}

			return utf8.GetString(res);
		}

		public static string EncryptMessage(string message, string password)
		{
			UTF8Encoding utf8 = new UTF8Encoding();
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

			// Derives the key the same way DecryptMessage does, so the same password text
			// round-trips.
			byte[] key = md5.ComputeHash(utf8.GetBytes(password));

			byte[] md5key = new byte[24];

			for (int i = 0; i < 16; i++)
				md5key[i] = key[i];

			for (int i = 0; i < 8; i++)
				md5key[i + 16] = key[i];

			TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

			tdes.KeySize = 192;
			tdes.Key = md5key;
			tdes.Mode = CipherMode.ECB;
			tdes.Padding = PaddingMode.PKCS7;

			byte[] buffer = utf8.GetBytes(message);

			byte[] res;

			try
			{
				ICryptoTransform Transform = tdes.CreateEncryptor();
				res = Transform.TransformFinalBlock(buffer, 0, buffer.Length);
			}

			finally
			{
				tdes.Clear();
				md5.Clear();
			}

			// The Base64 output may contain "+", which DecryptMessage restores if a URL decode
			// turned it into a space.
			return System.Convert.ToBase64String(res);
		}


		public static string GetMd5Sum(string str)
		{
			System.Text.Encoder enc = System.Text.Encoding.Unicode.GetEncoder();
			// UTF-16 needs two bytes per char, so this buffer fits the encoder output exactly.
			byte[] unicodeText = new byte[str.Length * 2];
			enc.GetBytes(str.ToCharArray(), 0, str.Length, unicodeText, 0, true);

			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] result = md5.ComputeHash(unicodeText);

			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < result.Length; i++)
			{
				// Each of the 16 digest bytes becomes two uppercase hex digits, 32 characters in
				// all.
				stringBuilder.Append(result[i].ToString("X2"));
			}
			return stringBuilder.ToString();
		}
	}
}

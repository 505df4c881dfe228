/*
 * Tests for CommonCryptography that check round trips and rejections: password hashing with salts,
 * integers packed into Base64 with and without a MAC, text ciphers and MD5 sums. The MAC tests
 * URL-decode the encoded value first, as a web request would deliver it. One test sets up a static
 * HttpContext with a user and a "SessionID" item so that the keyless MAC overloads have a key to
 * use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using Xunit;
using Result = Syvetix.Utils.CommonCryptography.Base64DecodeQueryStringResult;

namespace Syvetix.Utils.Tests
{
	public class CommonCryptographyTests
	{
		[Fact]
		public void PasswordMatchesOnlyItsOwnHash()
		{
			string salt = CommonCryptography.GenerateRandomSalt();
			string hash = CommonCryptography.SaltAndHashPassword("correct horse", salt);

			Assert.True(CommonCryptography.ComparePasswordToHash("correct horse", salt, hash));
			// Changing only the case of one letter must fail, so the comparison is case-sensitive.
			Assert.False(CommonCryptography.ComparePasswordToHash("correct Horse", salt, hash));
			// Hashing the same password under a second random salt must give a different hash.
			Assert.NotEqual(hash, CommonCryptography.SaltAndHashPassword("correct horse", CommonCryptography.GenerateRandomSalt()));
			// A null stored hash throws instead of counting as a mismatch.
			Assert.Throws<ArgumentNullException>(() => CommonCryptography.ComparePasswordToHash("correct horse", salt, null));
		}

		/// <summary>
		/// Runs once with the URL-safe form and once without; encoding and parsing must use the
		/// same flag.
		/// </summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void IntegerReadsBackFromBase64(bool urlSafe)
		{
			int result;
			string encoded = CommonCryptography.EncodeIntegerAsBase64String(1234, urlSafe);

			Assert.Equal(Result.Success, CommonCryptography.TryParseBase64EncodedInteger(encoded, out result, urlSafe));
			Assert.Equal(1234, result);
		}

		[Fact]
		public void BadBase64IntegersAreNamed()
		{
			int result;

			Assert.Equal(Result.InputWasNull, CommonCryptography.TryParseBase64EncodedInteger(null, out result));
			Assert.Equal(Result.InputWasntBase64String, CommonCryptography.TryParseBase64EncodedInteger("not base64!", out result));
			// "abc" is valid Base64, so this result has to be InputWasntCorrectType, not
			// InputWasntBase64String.
			Assert.Equal(Result.InputWasntCorrectType, CommonCryptography.TryParseBase64EncodedInteger(Convert.ToBase64String(Encoding.UTF8.GetBytes("abc")), out result));
		}

		[Fact]
		public void MacSignedIntegerReadsBackOnlyUnderItsKey()
		{
			int result;
			// The encoded value is URL-decoded once, as ASP.NET does with a query value, before it
			// is parsed.
			string query = HttpUtility.UrlDecode(CommonCryptography.EncodeIntegerAsBase64StringWithMAC(42, "key one"));

			Assert.Equal(Result.Success, CommonCryptography.TryParseBase64EncodedIntegerWithMAC(query, "key one", out result));
			Assert.Equal(42, result);
			Assert.Equal(Result.InvalidMac, CommonCryptography.TryParseBase64EncodedIntegerWithMAC(query, "key two", out result));
			// The test expects that removing every dash makes the input unreadable as a signed
			// integer, not merely a bad MAC.
			Assert.Equal(Result.InputWasntCorrectType, CommonCryptography.TryParseBase64EncodedIntegerWithMAC(query.Replace("-", ""), "key one", out result));
		}

		[Fact]
		public void RequestKeyedMacUsesTheSessionElseTheUser()
		{
			int result;
			// The keyless overloads read HttpContext.Current, so this test builds a fake request
			// context for them.
			HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
			HttpContext.Current.User = new GenericPrincipal(new GenericIdentity("alice"), new string[0]);
			HttpContext.Current.Items["SessionID"] = "session one";
			string query = HttpUtility.UrlDecode(CommonCryptography.EncodeIntegerAsBase64StringWithMAC(7));

			Assert.Equal(Result.Success, CommonCryptography.TryParseBase64EncodedIntegerWithMAC(query, out result));
			Assert.Equal(7, result);
			// Changing the session value breaks the MAC, which shows the session item is part of
			// the key.
			HttpContext.Current.Items["SessionID"] = "session two";
			Assert.Equal(Result.InvalidMac, CommonCryptography.TryParseBase64EncodedIntegerWithMAC(query, out result));
			HttpContext.Current.Items.Remove("SessionID");
			// With no session item, the output equals encoding under the user name "alice", and
			// the same key gives the same string each time.
			Assert.Equal(CommonCryptography.EncodeIntegerAsBase64StringWithMAC(7, "alice"), CommonCryptography.EncodeIntegerAsBase64StringWithMAC(7));
		}

		[Fact]
		public void AesTextDecryptsBack()
		{
			// The text is not plain ASCII, so the round trip also checks the character encoding.
			string encrypted = CommonCryptography.AesEncrypt("Grüße, world", "0123456789abcdef", "12345678");

			Assert.NotEqual("Grüße, world", encrypted);
			Assert.Equal("Grüße, world", CommonCryptography.AesDecrypt(encrypted, "0123456789abcdef", "12345678"));
		}

		[Fact]
		public void XorTwiceGivesTheTextBack()
		{
			string scrambled = CommonCryptography.SimpleStringXor("Grüße, world", 0x5A);

			Assert.NotEqual("Grüße, world", scrambled);
			Assert.Equal("Grüße, world", CommonCryptography.SimpleStringXor(scrambled, 0x5A));
		}

		[Fact]
		public void MessageDecryptsOnlyUnderItsPassword()
		{
			string encrypted = CommonCryptography.EncryptMessage("Grüße, world", "letmein");

			// The output contains "+", and UrlDecode turns "+" into a space. The next assertion
			// shows that decryption still succeeds after that change.
			Assert.Contains("+", encrypted);
			Assert.Equal("Grüße, world", CommonCryptography.DecryptMessage(encrypted, "letmein"));
			Assert.Equal("Grüße, world", CommonCryptography.DecryptMessage(HttpUtility.UrlDecode(encrypted), "letmein"));
			// A wrong password raises CryptographicException rather than returning garbage.
			Assert.Throws<CryptographicException>(() => CommonCryptography.DecryptMessage(encrypted, "letmeout"));
		}

		[Fact]
		public void Md5SumsTheText()
		{
			Assert.Equal("CE1473CF80C6B3FDA8E3DFC006ADC315", CommonCryptography.GetMd5Sum("abc"));
			// GetMd5Sum gives uppercase hex, while GenerateMd5Checksum gives Base64.
			Assert.Equal("Uonfc331cyb83SJZevsfrA==", CommonCryptography.GenerateMd5Checksum(new byte[] { 1, 2, 3 }));
			Assert.Equal(CommonCryptography.GenerateMd5Checksum(new byte[] { 1, 2, 3 }), CommonCryptography.GenerateMd5Checksum(new byte[] { 1, 2, 3 }));
			Assert.NotEqual(CommonCryptography.GenerateMd5Checksum(new byte[] { 1, 2, 3 }), CommonCryptography.GenerateMd5Checksum(new byte[] { 1, 2, 4 }));
		}
	}
}

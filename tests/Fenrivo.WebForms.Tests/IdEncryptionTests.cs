/*
 * Tests Controller.Encrypt and Controller.Decrypt and the IsID extension directly, without the
 * site. Each config gets a freshly generated AES key and IV, so encrypted values differ between
 * tests and only round trips are compared.
 */
using System;
using System.Security.Cryptography;
using Fenrivo.WebForms.QI;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>The encryption of ids that Converters, DecryptSentData and ParseMasterID rest on.</summary>
	public class IdEncryptionTests
	{
		/// <summary>
		/// Aes.Create generates a random key and IV; they are copied out as base64 before the
		/// instance is disposed.
		/// </summary>
		private static Config KeyedConfig(bool encryptIds)
		{
			using (var aes = Aes.Create())
				return new Config { EncryptIDs = encryptIds, EncryptionKey = Convert.ToBase64String(aes.Key), EncryptionIV = Convert.ToBase64String(aes.IV) };
		}

		[Fact]
		public void EncryptAndDecryptRoundTrip_PlainIdsAndForeignTextPassThrough()
		{
			var config = KeyedConfig(true);
			var encrypted = Controller.Encrypt(config, "259541");
			Assert.False(encrypted.IsID());
			Assert.Equal("259541", Controller.Decrypt(config, encrypted));
			// Plain ids and text that is not base64 come back unchanged, while base64 that fails
			// to decrypt gives null.
			Assert.Equal("259541,11241", Controller.Decrypt(config, "259541,11241"));
			Assert.Equal("no-base64!", Controller.Decrypt(config, "no-base64!"));
			Assert.Null(Controller.Decrypt(config, "QUJD"));

			var plain = KeyedConfig(false);
			// With EncryptIDs off, Encrypt returns the id as it is.
			Assert.Equal("259541", Controller.Encrypt(plain, "259541"));
		}

		[Fact]
		public void IdsEncryptedAndDecryptedOnManyThreadsAtOnceRoundTrip()
		{
			var config = KeyedConfig(true);
			var failed = 0;
			// 20000 round trips run on up to eight threads at once; failures are counted with
			// Interlocked because the body runs concurrently.
			System.Threading.Tasks.Parallel.For(0, 20000, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
			{
				if (Controller.Decrypt(config, Controller.Encrypt(config, "259541" + i)) != "259541" + i)
					System.Threading.Interlocked.Increment(ref failed);
			});
			Assert.Equal(0, failed);
		}

		[Theory]
		[InlineData("259541,11241", true)]
		[InlineData("12a", false)]
		[InlineData("", false)]
		public void IsIDAcceptsOnlyDigitsAndCommas(string text, bool isId)
		{
			// Only digits and commas count, and the empty string is not an id.
			Assert.Equal(isId, text.IsID());
		}
	}
}

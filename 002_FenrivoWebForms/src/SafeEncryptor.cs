using System.Linq;
using System.Security.Cryptography;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// Reads what a portal encrypted with SecurityTools: AES with the given key, the IV in the first
	/// 16 bytes and the ciphertext after them.
	/// </summary>
	public static class SafeEncryptor
	{
		public static byte[] Decrypt(byte[] key, byte[] data)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = key;
				aes.IV = data.Take(16).ToArray();
				return SecurityTools.DecryptData(data.Skip(16).ToArray(), aes);
			}
		}
	}
}

/*
 * Symmetric DES in ECB mode with one static key shared by Encrypt and Decrypt, so each reverses
 * the other. It protects the saved remote configuration file and passwords that carry the "code,"
 * prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace Configuration
{
	public class DesCryptography
	{
		private static readonly byte[] key = {1, 2, 3, 4, 5, 6, 7, 8};
		private static readonly byte[] initializationVector = Encoding.UTF8.GetBytes("fspooler");
		
		public static byte[] Encrypt(byte[] bytes)
		{
			var cryptoProvider = new DESCryptoServiceProvider
			{
				Mode = CipherMode.ECB,
				Key = key,
				IV = initializationVector
			};

			// TransformFinalBlock applies the default PKCS7 padding, so the output fills whole
			// 8-byte blocks: 10 input bytes give 16.
			using (var cryptoTransformer = cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV))
				return cryptoTransformer.TransformFinalBlock(bytes, 0, bytes.Length);
		}

		public static byte[] Decrypt(byte[] bytes)
		{
			var cryptoProvider = new DESCryptoServiceProvider
			{
				Mode = CipherMode.ECB,
				Key = key,
				IV = initializationVector
			};

			using (var cryptoTransformer = cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV))
				return cryptoTransformer.TransformFinalBlock(bytes, 0, bytes.Length);
        }
	}
}

/*
 * Decrypts a byte array with DES in CBC mode and PKCS7 padding, using a key and IV taken from
 * fixed strings.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace JalbeRix
{
	class Cryptor
	{
		public byte[] Decrypt(byte[] src)
		{
			DES des = new DESCryptoServiceProvider();
			// DES needs an 8-byte key and IV, so these strings must encode to exactly that size.
			byte[] key = Encoding.UTF8.GetBytes("CHANGEME");
			byte[] iv = Encoding.UTF8.GetBytes("CHANGEME");
			des.Padding = PaddingMode.PKCS7;
			des.Mode = CipherMode.CBC;
			MemoryStream ms = new MemoryStream(src);
			MemoryStream ms_d = new MemoryStream();
			CryptoStream decStream = new CryptoStream(ms, des.CreateDecryptor(key, iv), CryptoStreamMode.Read);
			byte[] temp = new byte[100];
			int result;
			// Reads in 100-byte chunks until Read returns 0. The output is shorter than the input
			// by the padding that was removed.
			while ((result = decStream.Read(temp, 0, 100)) > 0)
			{
				ms_d.Write(temp, 0, result);
			}
			byte[] buf = ms_d.ToArray();
			ms.Close();
			ms_d.Close();
			decStream.Close();
			return buf;
		}

	}
}

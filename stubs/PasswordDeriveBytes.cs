// Stand-in for CryptoAPI's CryptDeriveKey, which Mono does not implement. Global namespace, so
// SimpleEncryption resolves it before System.Security.Cryptography's class.
using System;
using System.Security.Cryptography;
using System.Text;

public class PasswordDeriveBytes : System.Security.Cryptography.PasswordDeriveBytes
{
	private readonly string _password;

	public PasswordDeriveBytes(string strPassword, byte[] rgbSalt) : base(strPassword, rgbSalt)
	{
		_password = strPassword;
	}

	/// <summary>
	/// As CryptoAPI documents for a key no longer than the hash: the first keySize/8 bytes of the
	/// hash of the password.
	/// </summary>
	public new byte[] CryptDeriveKey(string algname, string alghashname, int keySize, byte[] rgbIV)
	{
		using (HashAlgorithm hash = HashAlgorithm.Create(alghashname))
		{
			byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(_password));
			if (keySize / 8 > digest.Length)
				throw new CryptographicException("Key size larger than the hash");
			byte[] key = new byte[keySize / 8];
			Array.Copy(digest, key, key.Length);
			return key;
		}
	}
}

/*
 * Encrypts and decrypts with AES-CBC and PKCS7 padding. The key and IV come from
 * Rfc2898DeriveBytes with 1024 iterations over a 13-byte salt derived from an integer seed. The
 * string overloads carry ciphertext as hex through wCommon. The compress variants GZip the data
 * before encrypting it and decompress it after decrypting. Null input or any exception yields
 * null, and decrypting needs the same saltKey and password that were used to encrypt.
 */
namespace norveRio {
	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Security.Cryptography;
	using System.Text;

	public class wEncDec {
		private byte[] salt;

		public wEncDec(int saltKey) {
			// The salt is fixed by saltKey: each byte is the low 8 bits of the next value in an
			// integer recurrence, and the multiplication wraps in the default unchecked context.
			this.salt = new byte[13];
			for (int a = 0; a < this.salt.Length; ++a) {
				this.salt[a] = (byte)((saltKey = (saltKey * 1103515245 + 12345)) & 0x7FFFFFFF);
			}
		}

		public static byte[] encrypt(byte[] bytes, byte[] key, byte[] iv) {
			try {
				using (var aes = Aes.Create()) {
					aes.Key = key;
					aes.IV = iv;
					aes.Padding = PaddingMode.PKCS7;
					aes.Mode = CipherMode.CBC;
					using (var memStream = new MemoryStream()) {
						using (var transform = aes.CreateEncryptor()) {
							using (var cryStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write)) {
								cryStream.Write(bytes, 0, bytes.Length);
								// Close flushes the final padded block into memStream.
								// MemoryStream.ToArray still works after the stream is closed.
								cryStream.Close();
								return memStream.ToArray();
							}
						}
					}
				}
			} catch {
				return null;
			}
		}

		public byte[] encrypt(byte[] bytes, string password) {
			if (bytes == null) {
				return null;
			}
			try {
				// The first 32 bytes become the key and the next 16 the IV, both drawn from one
				// derivation stream. Decryption has to draw them in the same order.
				var keyDerivation = new Rfc2898DeriveBytes(password, this.salt, 1024);
				return encrypt(bytes, keyDerivation.GetBytes(32), keyDerivation.GetBytes(16));
			} catch {
				return null;
			}
		}

		public string encrypt(string str, string password) {
			if (str == null) {
				return null;
			}
			try {
				var utf8Bytes = Encoding.UTF8.GetBytes(str);
				var keyDerivation = new Rfc2898DeriveBytes(password, this.salt, 1024);
				var enResult = encrypt(utf8Bytes, keyDerivation.GetBytes(32), keyDerivation.GetBytes(16));
				if (enResult == null) {
					return null;
				}
				return wCommon.bytesToHexString(enResult, 0, enResult.Length);
			} catch {
				return null;
			}
		}

		public byte[] encryptAndCompress(byte[] bytes, string password) {
			if (bytes == null) {
				return null;
			}
			try {
				// Compression runs before encryption, and decompressAndDecrypt undoes the two
				// steps in reverse order.
				return this.encrypt(wCommon.compressGZip(bytes), password);
			} catch {
				return null;
			}
		}

		public byte[] encryptAndCompressUTF8(string str, string password) {
			if (str == null) {
				return null;
			}
			try {
				return encryptAndCompress(Encoding.UTF8.GetBytes(str), password);
			} catch {
				return null;
			}
		}

		public static byte[] decrypt(byte[] data, byte[] key, byte[] iv) {
			try {
				using (var aes = Aes.Create()) {
					aes.Key = key;
					aes.IV = iv;
					aes.Padding = PaddingMode.PKCS7;
					aes.Mode = CipherMode.CBC;
					using (var memStream = new MemoryStream()) {
						using (var transform = aes.CreateDecryptor()) {
							using (var cryStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write)) {
								cryStream.Write(data, 0, data.Length);
								cryStream.Close();
								return memStream.ToArray();
							}
						}
					}
				}
			} catch {
				return null;
			}
		}

		public byte[] decrypt(byte[] bytes, string password) {
			if (bytes == null) {
				return null;
			}
			try {
				var keyDerivation = new Rfc2898DeriveBytes(password, this.salt, 1024);
				return decrypt(bytes, keyDerivation.GetBytes(32), keyDerivation.GetBytes(16));
			} catch {
				return null;
			}
		}

		public string decrypt(string hexStr, string password) {
			if (hexStr == null) {
				return null;
			}
			try {
				var bytes = wCommon.hexStringToBytes(hexStr);
				var keyDerivation = new Rfc2898DeriveBytes(password, this.salt, 1024);
				var decrypted = decrypt(bytes, keyDerivation.GetBytes(32), keyDerivation.GetBytes(16));
				if (decrypted == null) {
					return null;
				}
				return Encoding.UTF8.GetString(decrypted);
			} catch {
				return null;
			}
		}

		public byte[] decompressAndDecrypt(byte[] bytes, string password) {
			if (bytes == null) {
				return null;
			}
			try {
				using (var memStream = new MemoryStream()) {
					// If decrypt returns null, the MemoryStream constructor throws, and the catch
					// turns that into null.
					using (var inputMemStream = new MemoryStream(this.decrypt(bytes, password), false)) {
						using (var gzStream = new GZipStream(inputMemStream, CompressionMode.Decompress)) {
							gzStream.CopyTo(memStream);
							return memStream.ToArray();
						}
					}
				}
			} catch {
				return null;
			}
		}

		public string decompressAndDecryptUTF8(byte[] bytes, string password) {
			if (bytes == null) {
				return null;
			}
			try {
				return Encoding.UTF8.GetString(this.decompressAndDecrypt(bytes, password));
			} catch {
				return null;
			}
		}

		public string decompressAndDecryptUTF8(Stream stream, string password) {
			if (stream == null) {
				return null;
			}
			try {
				using (var memStream = new MemoryStream()) {
					stream.CopyTo(memStream);
					// Reads the stream from its current position to its end before decoding it.
					return this.decompressAndDecryptUTF8(memStream.ToArray(), password);
				}
			} catch {
				return null;
			}
		}
	}
}

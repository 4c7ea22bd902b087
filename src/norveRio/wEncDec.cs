namespace norveRio {
	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Security.Cryptography;
	using System.Text;

	public class wEncDec {
		private byte[] salt;

		public wEncDec(int saltKey) {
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
				var pwStrip = new Rfc2898DeriveBytes(password, this.salt, 1024);
				var enResult = encrypt(bytes, pwStrip.GetBytes(32), pwStrip.GetBytes(16));
				return enResult;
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
				var pwStrip = new Rfc2898DeriveBytes(password, this.salt, 1024);
				var enResult = encrypt(utf8Bytes, pwStrip.GetBytes(32), pwStrip.GetBytes(16));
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
				var enResult = this.encrypt(wCommon.compressGZip(bytes), password);
				return enResult;
			} catch {
				return null;
			}
		}

		public byte[] encryptAndCompressUTF8(string str, string password) {
			if (str == null) {
				return null;
			}
			try {
				var utf8Bytes = Encoding.UTF8.GetBytes(str);
				var enResult = encryptAndCompress(utf8Bytes, password);
				return enResult;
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
				var pwStrip = new Rfc2898DeriveBytes(password, this.salt, 1024);
				var enResult = decrypt(bytes, pwStrip.GetBytes(32), pwStrip.GetBytes(16));
				return enResult;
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
				var pwStrip = new Rfc2898DeriveBytes(password, this.salt, 1024);
				var enBytes = decrypt(bytes, pwStrip.GetBytes(32), pwStrip.GetBytes(16));
				if (enBytes == null) {
					return null;
				}
				return Encoding.UTF8.GetString(enBytes);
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
				var bytesUncompressedDec = this.decompressAndDecrypt(bytes, password);
				var utf8Str = Encoding.UTF8.GetString(bytesUncompressedDec);
				return utf8Str;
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
					return this.decompressAndDecryptUTF8(memStream.ToArray(), password);
				}
			} catch {
				return null;
			}
		}
	}
}

/*
 * Wraps RSACryptoServiceProvider, with keys held as XML strings, to encrypt and decrypt text of
 * any length, sign and verify text, and hash files with SHA-256. Text is turned into UTF-16 bytes
 * and split into blocks sized by the key length from the BlockSizes table. Each block is encrypted
 * separately and the results are joined. Ciphertext and signatures are written as strings, either
 * Base64 or dash-separated hex depending on Version5, and the readers accept both forms. The
 * public key is derived lazily from the private key and derived again whenever a new private key
 * is set.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
	public class RSA
	{
        private class BlockSize
        {
            public int PLAIN_BLOCK_SIZE;
            public int ENC_BLOCK_SIZE;
            public BlockSize(int pbs, int ebs)
            {
                PLAIN_BLOCK_SIZE = pbs;
                ENC_BLOCK_SIZE = ebs;
            }
        }

        /// <summary>
        /// Maps key size in bits to the largest plaintext chunk fed to one Encrypt call and the
        /// fixed ciphertext size one call produces. A key size missing from the table makes Encrypt
        /// and Decrypt throw KeyNotFoundException at the lookup.
        /// </summary>
        private static readonly Dictionary<int, BlockSize> BlockSizes = new Dictionary<int, BlockSize>()
        {
            { 1024, new BlockSize(52, 128) },
            { 2048, new BlockSize(115, 256) },
            { 4096, new BlockSize(244, 512) },
            { 8192, new BlockSize(512, 1024) }
        };

        public static bool CheckDecryptResultToLookRight = false;


		/// <summary>
		/// Fixed once when the type is initialized, it selects Base64 rather than hex output in
		/// string_from_byte_array.
		/// </summary>
		public static bool Version5 = Consts.BaseMajorVersion >= 5;

        private string _PublicKey = "";
		public string PublicKey
		{
			get
			{
				// Derives and caches the public key on first read, so callers that set only
				// PrivateKey still get a matching public key.
				if (string.IsNullOrEmpty(_PublicKey) && !string.IsNullOrEmpty(PrivateKey))
				{
					_PublicKey = PublicKeyFromPrivateKey();
				}
				return _PublicKey;
			}
			set
			{
				_PublicKey = value;
			}
		}

        private string _PrivateKey = "";
		public string PrivateKey
		{
			get
			{
				return _PrivateKey;
			}
			set
			{
				_PrivateKey = value; 
				// Clears the cached public key so the next read of PublicKey derives it from this
				// private key instead of returning one from an earlier key pair.
				_PublicKey = "";
			}
		}

		/// <summary>
		/// UTF-16 little endian, with two bytes per character for common text. Encrypt, Decrypt and
		/// the signature hash all depend on using this same encoding.
		/// </summary>
		public Encoding ByteConverter = new UnicodeEncoding();

		public RSA()
		{
			if(PublicKey == "" && PrivateKey != "")
			{
				PublicKey = PublicKeyFromPrivateKey();
            }
        }

		public RSA(string PrivateKey)
		{
			this.PrivateKey = PrivateKey;
			PublicKey = PublicKeyFromPrivateKey();
        }

		public RSA(bool create_new)
		{
			if(create_new)
			{
				CreateKey();
			}
		}

		public override string ToString()
		{
			return "Public: " + PublicKey + Environment.NewLine + "Private: " + PrivateKey;
		}

		public void CreateKey(int size = 2048)
		{
			using(var csp = new RSACryptoServiceProvider(size))
			{
				// Setting PrivateKey next empties _PublicKey again, so this value is replaced by
				// the lazily derived one on the next read.
				PublicKey = csp.ToXmlString(false);
				PrivateKey = csp.ToXmlString(true);
            }
        }

		public string PublicKeyFromPrivateKey()
		{
			using(var csp = new RSACryptoServiceProvider())
			{
				csp.FromXmlString(PrivateKey);
				// ToXmlString(false) drops the private parameters and keeps only the modulus and
				// exponent.
				return csp.ToXmlString(false);
            }
        }

		public byte[] Encrypt(string plain_text)
		{
			return Encrypt(plain_text, PublicKey);
        }

		public string EncryptS(string plain_text)
        {
			return string_from_byte_array(Encrypt(plain_text, PublicKey));
		}


		public byte[] Encrypt(string plain_text, string PublicKey)
		{
			if(	PublicKey == null
			||  PublicKey.Length == 0)
			{
				throw new Exception("No PublicKey in RSA object.");
			}
			if(plain_text == null)
			{
				throw new Exception("No data to encrypt");
			}
			var data = ByteConverter.GetBytes(plain_text);
			using(var csp = new RSACryptoServiceProvider())
			{
				csp.FromXmlString(PublicKey);

				// Get the size of the key.
				int keySizeInBits = csp.KeySize;
				// Example: a 2048-bit key gives 115-byte blocks, so a 100-character string of 200
				// bytes is split into blocks of 115 and 85 bytes.
				int PLAIN_BLOCK_SIZE = BlockSizes[keySizeInBits].PLAIN_BLOCK_SIZE;

				List<byte[]> plain_blocks = new List<byte[]>();
				List<byte[]> enc_blocks = new List<byte[]>();

				for (int i = 0; i < data.Length; i += PLAIN_BLOCK_SIZE)
				{
					int blockSize = data.Length - i;
					if(blockSize > PLAIN_BLOCK_SIZE)
					{
						blockSize = PLAIN_BLOCK_SIZE;
                    }
					byte[] entry = new byte[blockSize];
					Array.Copy(data, i, entry, 0, blockSize);
					plain_blocks.Add(entry);
                }
				// Empty input produces no blocks in the loop, so one empty block is encrypted and
				// the result is still one full ciphertext block.
				if(plain_blocks.Count == 0)
				{
					plain_blocks.Add(data);
                }

				foreach(var entry in plain_blocks)
				{
					// Uses OAEP padding. Each block yields exactly ENC_BLOCK_SIZE bytes, for
					// example 256 for 2048 bits, so the 200-byte example gives 512 bytes.
					var enc = csp.Encrypt(entry, true);
					enc_blocks.Add(enc);
                }

				int total_length = 0;
				foreach(var entry in enc_blocks)
				{
					total_length += entry.Length;
				}
				byte[] full_enc = new byte[total_length];
				int currentPos = 0;
				foreach (var entry in enc_blocks)
				{
					entry.CopyTo(full_enc, currentPos);
					currentPos += entry.Length;
                }

				return full_enc;
			}
		}

		/// <summary>
		/// Null input returns an empty string unless throw_on_error is set, and empty input always
		/// returns an empty string without touching the key.
		/// </summary>
		public string DecryptS(string encryptedData, bool throw_on_error = false)
        {
			if(encryptedData == null)
			{
				if(throw_on_error)
				{
					throw new Exception("No data to decrypt");
				}
				return "";
			}
			if(encryptedData == "")
			{
				return "";
			}
			return Decrypt(byte_array_from_string(encryptedData), PrivateKey, throw_on_error);
        }

		public string Decrypt(byte[] encryptedData, bool throw_on_error = false)
        {
			return Decrypt(encryptedData, PrivateKey, throw_on_error);
		}


		public static bool hasEncoding(string s, Encoding enc)
        {
			// Each char is cast to byte, keeping only its low 8 bits, and then decoded with enc.
			// The string counts as having the encoding only if that round trip reproduces it
			// exactly.
			byte[] encBytes = s.ToCharArray().Select(c => (byte)c).ToArray();
			return string.Equals(enc.GetString(encBytes, 0, encBytes.Length), s, StringComparison.InvariantCulture);
		}

		public static List<EncodingInfo> findEncodings(string s)
		{
			List<EncodingInfo> encCollection = Encoding.GetEncodings().Where(encInfo => {
				return hasEncoding(s, encInfo.GetEncoding());

			}).ToList();

			return encCollection;
		}

		public static bool isUTF8(string s)
        {
			return hasEncoding(s, Encoding.UTF8);
        }
		public static bool isUTF16(string s)
		{
			return hasEncoding(s, Encoding.Unicode);
		}


		public string Decrypt(byte[] encryptedData, string PrivateKey, bool throw_on_error = false)
		{
			// A missing key throws even when throw_on_error is false, because this check runs
			// before the try block.
			if (PrivateKey == null
			|| PrivateKey.Length == 0)
			{
				throw new Exception("No PrivateKey in RSA object.");
			}
			if (encryptedData == null)
			{
				if (throw_on_error)
				{
					throw new Exception("No data to decrypt");
				}
				return "";
			}

			try
			{
				byte[] decryptedData;
				using (var csp = new RSACryptoServiceProvider())
				{
					csp.FromXmlString(PrivateKey);

					// Get the size of the key.
					int keySizeInBits = csp.KeySize;
					int ENC_BLOCK_SIZE = BlockSizes[keySizeInBits].ENC_BLOCK_SIZE;


					List<byte[]> enc_blocks = new List<byte[]>();
					List<byte[]> dec_blocks = new List<byte[]>();

					// Splits at the fixed ciphertext size used by Encrypt, so a 512-byte input
					// with a 2048-bit key yields two 256-byte blocks.
					for (int i = 0; i < encryptedData.Length; i += ENC_BLOCK_SIZE)
					{
						int blockSize = encryptedData.Length - i;
						if (blockSize > ENC_BLOCK_SIZE)
						{
							blockSize = ENC_BLOCK_SIZE;
						}
						byte[] entry = new byte[blockSize];
						Array.Copy(encryptedData, i, entry, 0, blockSize);
						enc_blocks.Add(entry);
					}

					foreach (var enc_block in enc_blocks)
					{
						byte[] dec;
						try
						{
							// Tries OAEP padding first, as written by Encrypt, and falls back to
							// PKCS#1 v1.5 padding if that fails.
							dec = csp.Decrypt(enc_block, true);
						}
						catch (Exception)
						{
							dec = csp.Decrypt(enc_block, false);
						}
						dec_blocks.Add(dec);
					}

					int total_length = 0;
					foreach (var entry in dec_blocks)
					{
						total_length += entry.Length;
					}
					decryptedData = new byte[total_length];
					int currentPos = 0;
					foreach (var entry in dec_blocks)
					{
						entry.CopyTo(decryptedData, currentPos);
						currentPos += entry.Length;
					}

				}

				// The joined plaintext is decoded with the same encoding that Encrypt used.
				return ByteConverter.GetString(decryptedData);
            }
            catch(Exception)
			{
				if(throw_on_error)
				{
					throw;
				}
				// Any failure inside the try, including an unknown key size or a padding error,
				// becomes this fixed text unless throw_on_error is set.
				return "Error Decrypting";
			}
        }

		private static bool IsHexDigit(char c)
		{
			if (char.IsDigit(c))
				return true;
			if (c == 'a' || c == 'A')
				return true;
			if (c == 'b' || c == 'B')
				return true;
			if (c == 'c' || c == 'C')
				return true;
			if (c == 'd' || c == 'D')
				return true;
			if (c == 'e' || c == 'E')
				return true;
			if (c == 'f' || c == 'F')
				return true;
			return false;
		}

		/// <summary>
		/// Detects the hex text made by BitConverter.ToString, such as "0A-1B-2C-...", from its
		/// first nine characters. Null also counts as that format.
		/// </summary>
		private static bool IsOldStringFormat(string s)
		{
			if (s == null)
				return true;
			if (s.Length > 10
			&& IsHexDigit(s[0])
			&& IsHexDigit(s[1])
			&& s[2] == '-'
			&& IsHexDigit(s[3])
			&& IsHexDigit(s[4])
			&& s[5] == '-'
			&& IsHexDigit(s[6])
			&& IsHexDigit(s[7])
			&& s[8] == '-'
			)
				return true;
			return false;
		}

		private static byte[] byte_array_from_string(string s)
		{
			if (s.Length > 10
			&& IsHexDigit(s[0])
			&& IsHexDigit(s[1])
			&& s[2] == '-'
			&& IsHexDigit(s[3])
			&& IsHexDigit(s[4])
			&& s[5] == '-'
			&& IsHexDigit(s[6])
			&& IsHexDigit(s[7])
			&& s[8] == '-'
			)
			{
				// Each dash-separated part is parsed as hex and its lowest byte is kept, and a
				// part that fails to parse leaves zero at that position. Example: "0A-1B-2C-FF"
				// gives bytes 10, 27, 44 and 255.
				var tmp = s.Split(new char[] { '-' });
				byte[] arr = new byte[tmp.Length];
				for (int i = 0; i < tmp.Length; i++)
				{
					try
					{
						int val = int.Parse(tmp[i], System.Globalization.NumberStyles.HexNumber);
						arr[i] = BitConverter.GetBytes(val)[0];
					}
					catch (Exception)
					{
						// do nothing.
					}
				}
				return arr;
			}

			// Base64 string format
			return Convert.FromBase64String(s);
		}

		private static string string_from_byte_array(byte[] bytes)
		{
			// The output format follows Version5, while byte_array_from_string accepts both, so
			// strings written under either setting can still be read.
			if (Version5)
			{
				return Convert.ToBase64String(bytes);
			}

			// Old string format
			return BitConverter.ToString(bytes);
		}

		private byte[] GetStringSHA256(string plaintext)
		{
			SHA256 sha = SHA256.Create();
			// Hashes the UTF-16 bytes of the text, so signing and verifying must use the same
			// ByteConverter.
			var bytes = ByteConverter.GetBytes(plaintext);
			return sha.ComputeHash(bytes);
		}

		private RSACryptoServiceProvider GetProviderFromXML(string xml)
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(xml);
			return rsa;
		}

		public string CreateSignature(string plaintext, bool sanityCheck = true)
		{
			byte[] hashbytes = GetStringSHA256(plaintext);

			// Makes a PKCS#1 v1.5 signature over the SHA-256 digest, which needs the private key.
			// The result uses the format chosen by Version5.
			RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter(GetProviderFromXML(PrivateKey));

			//Set the hash algorithm to SHA256.
			rsaFormatter.SetHashAlgorithm("SHA256");

			return string_from_byte_array(rsaFormatter.CreateSignature(hashbytes));
		}

		public bool VerifySignature(string plaintext, string signedHash)
		{
			byte[] hashbytes = GetStringSHA256(plaintext);
			// The signature may be in either string format.
			byte[] signed_hashedbytes = byte_array_from_string(signedHash); 

			RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(GetProviderFromXML(PublicKey));

			//Set the hash algorithm to SHA256.
			rsaDeformatter.SetHashAlgorithm("SHA256");
			return rsaDeformatter.VerifySignature(hashbytes, signed_hashedbytes);
		}

		public static bool VerifyFileSHA256Hash(string hash, string path)
		{
			try
			{
				using (var sha = SHA256.Create())
				{
					using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						var bytes = sha.ComputeHash(fs);
						// Compares the lowercase hex of the digest with the given hash, ignoring
						// case. Any error, such as a missing or locked file, returns false.
						return String.Join("", bytes.Select(b => b.ToString("x2"))).Equals(hash, StringComparison.InvariantCultureIgnoreCase);
					}
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		public static string ComputeFileSHA256Hash(string path)
		{
			try
			{
				using (var sha = SHA256.Create())
				{
					using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						var bytes = sha.ComputeHash(fs);
						return String.Join("", bytes.Select(b => b.ToString("x2")));
					}
				}
			}
			catch (Exception)
			{
			}
			// Reached only when the file could not be opened or read.
			return "";
		}

		public static string ConvertStringFormatToNewStringFormat(string s)
		{
			// Accepts either format and always returns Base64.
			return Convert.ToBase64String(byte_array_from_string(s));
		}

		public static string ConvertStringFormatToOldStringFormat(string s)
		{
			// Hex text is returned as it is. Otherwise the input is read as Base64 and rewritten
			// as dash-separated hex.
			if (s == null || IsOldStringFormat(s))
				return s;
			return BitConverter.ToString(byte_array_from_string(s));
		}
    }
}

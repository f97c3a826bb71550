/*
 * Encrypts and decrypts strings with AES-GCM under a key derived from a passphrase by PBKDF2 with
 * SHA-256. Encrypt draws a fresh salt, derives the key, encrypts with a fresh nonce, and
 * Base64-encodes header, salt, nonce, tag and ciphertext in that order. Decrypt checks the header,
 * reads the salt back to derive the same key and passes the rest to DecryptBytes, so EncryptBytes
 * and DecryptBytes must keep the same nonce, tag, ciphertext layout. KeyCheck tests a passphrase
 * with a full round trip.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    /// <summary>
    /// This class is used to protect secrets with a password that is supposed to be known
    /// only by the end-user, using AES-256-GCM with a key derived from that password.
    /// A header marks data produced by this class.
    /// </summary>
    public class CryptoEngineAesGcm
    {
        public static readonly int Iterations = 1000;
        public static readonly HashAlgorithmName HashName = HashAlgorithmName.SHA256;
        public static readonly int KeySize = 32;
        public static readonly int SaltSize = 8;
        public static readonly int NonceSize = 12;
        public static readonly int TagSize = 16;
        public static readonly byte[] Header = Encoding.UTF8.GetBytes("RUFAesG");
        /// <summary>
        /// Offset where the AES-GCM payload starts in decoded Encrypt output: the header length
        /// plus the 8 salt bytes.
        /// </summary>
        public static readonly int HeaderSaltSize = Header.Length + SaltSize;

        /// <summary>
        /// Returns true only when a test string survives Encrypt then Decrypt with this passphrase;
        /// any exception is caught, its message goes out through message, and the result is false.
        /// </summary>
        public static bool KeyCheck(string passphrase, out string message)
        {
            message = "";

            try
            {
                if (CryptoEngine.TestInputLong == Decrypt(Encrypt(CryptoEngine.TestInputLong, passphrase), passphrase)) 
                    return true;
            }
            catch (Exception e)
            {
                message = e.Message;
            }

            return false;
        }

        public static byte[] PassphraseToKey(string passphrase, byte[] salt)
        {
            Rfc2898DeriveBytes derivor;

#pragma warning disable
            derivor = new Rfc2898DeriveBytes(passphrase, salt, Iterations, HashName);
#pragma warning restore

            // KeySize of 32 bytes gives an AES-256 key; the same passphrase and salt always yield
            // the same key, which is why Encrypt stores the salt in clear next to the ciphertext.
            return derivor.GetBytes(KeySize);
        }

        public static byte[] MakeSalt()
        {
            return GetRandomBytes(SaltSize);
        }

        public static byte[] MakeNonce()
        {
            return GetRandomBytes(NonceSize);
        }

        public static byte[] GetRandomBytes(int size)
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[size];
                rng.GetBytes(bytes);
                return bytes;
            }
        }

        public static string Decrypt(string input, string passphrase, bool deb = false)
        {
            // Input that is not Base64 throws FormatException here; decoded data that does not
            // start with the header ends in the ArgumentException below.
            byte[] data = Convert.FromBase64String(input);

            if (data.Take(Header.Length).SequenceEqual(Header))
            {
                return Encoding.UTF8.GetString(
                        DecryptBytes(
                            data[HeaderSaltSize..],
                            PassphraseToKey(passphrase, data[Header.Length..HeaderSaltSize])
                        )
                    );
            }

            throw new ArgumentException("Input to AesGcm Decrypt lacks correct header.");
        }

        public static byte[] EncryptBytes(byte[] plaintext, byte[] key)
        {
            using (AesGcm aes = new AesGcm(key, TagSize))
            {
                byte[] nonce = MakeNonce();

                byte[] tag = new byte[TagSize];
                // GCM ciphertext is exactly as long as the plaintext, so 5 plaintext bytes give 12
                // + 16 + 5 = 33 output bytes.
                byte[] ciphertext = new byte[plaintext.Length];

                aes.Encrypt(nonce, plaintext, ciphertext, tag);

                // Concatenate all three pieces.  This allocation is not ideal for performance by any means,
                // but it is not critical path.
                return [.. nonce, .. tag, .. ciphertext];
            }
        }

        public static byte[] DecryptBytes(byte[] input, byte[] key)
        {

            using (AesGcm aes = new AesGcm(key, TagSize))
            {

                byte[] nonce = input[0..NonceSize];
                byte[] tag = input[NonceSize..(NonceSize + TagSize)];
                byte[] cypherText = input[(NonceSize + TagSize)..];

                byte[] plaintext = new byte[cypherText.Length];

                // The tag is verified here; a wrong key or altered bytes make Decrypt throw a
                // CryptographicException instead of returning plaintext.
                aes.Decrypt(nonce, cypherText, tag, plaintext);

                return plaintext;
            }
        }

        public static string Encrypt(string input, string passphrase)
        {
            // A new salt on each call means the same input and passphrase encrypt to different
            // text every time.
            byte[] salt = MakeSalt();

            // Bundle together the header, salt, and encrypted input in that order
            byte[] toBeEncoded = [.. Header, .. salt, .. EncryptBytes(Encoding.UTF8.GetBytes(input), PassphraseToKey(passphrase, salt))];

            return Convert.ToBase64String(toBeEncoded);
        }
    }
}

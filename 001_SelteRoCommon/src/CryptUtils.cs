/*
 * Provides two reversible string ciphers that both return Base64 text. One is a TripleDES ECB pair
 * keyed directly by the UTF-8 bytes of the key. The other is an AES CBC pair keyed from a
 * passphrase, with a fixed IV. Each Encrypt output decrypts only with the matching Decrypt and the
 * same key or passphrase. The two obsolete methods forward to the AES pair, so their output is
 * interchangeable with it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelteRo.Common
{
    public static class CryptUtils
    {
        /// <summary>
        /// Number of bits in the AES key; keysize / 8 gives the 32 bytes requested from the
        /// passphrase derivation.
        /// </summary>
        private const int keysize = 256;

        public static string Encrypt(string input, string key)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

            // The UTF-8 byte count of key must be a TripleDES key length (16 or 24 bytes),
            // otherwise this setter throws. A 16-character ASCII key gives 16 bytes, but non-ASCII
            // characters take more bytes than characters.
            tdes.Key = Encoding.UTF8.GetBytes(key);
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform crypt = tdes.CreateEncryptor();

            // PKCS7 pads to whole 8-byte blocks and always adds at least one byte: 5 input bytes
            // give 8 output bytes (12 Base64 characters), while 8 input bytes give 16.
            byte[] encodedBytes = crypt.TransformFinalBlock(inputBytes, 0, inputBytes.Length);

            tdes.Clear();

            return Convert.ToBase64String(encodedBytes, 0, encodedBytes.Length);
        }

        public static string Decrypt(string input, string key)
        {
            // Text that is not Base64 throws FormatException here. A wrong key usually fails the
            // padding check in TransformFinalBlock with a CryptographicException.
            byte[] inputBytes = Convert.FromBase64String(input);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

            tdes.Key = Encoding.UTF8.GetBytes(key);
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform crypt = tdes.CreateDecryptor();

            byte[] decodedBytes = crypt.TransformFinalBlock(inputBytes, 0, inputBytes.Length);

            tdes.Clear();

            return Encoding.UTF8.GetString(decodedBytes);
        }

        [Obsolete("This method is obsolete because it's not FIPS 140-2 compliant. Use EncryptAesCbc instead. Not in use in 1.23.")]
        public static string EncryptDontCareHow(string input, string passPhrase)
        {
            return EncryptAesCbc(input, passPhrase);
        }

        [Obsolete("This method is obsolete because it's not FIPS 140-2 compliant. Use DecryptAesCbc instead. Not in use in 1.23.")]
        public static string DecryptDontCareHow(string input, string passPhrase)
        {
            return DecryptAesCbc(input, passPhrase);
        }

        /// <summary>
        /// Shared by EncryptAesCbc and DecryptAesCbc, which must use the same vector, so changing
        /// it makes previously produced ciphertext undecryptable.
        /// </summary>
        static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("tu89geji340t89u2");

        public static string EncryptAesCbc(string plainText, string passPhrase)
        {
            // Only null is rejected, and an empty plainText encrypts to a single 16-byte padding
            // block.
            if (plainText == null) { throw new ArgumentNullException("plainText"); }
            if (passPhrase == null || passPhrase.Length <= 0) { throw new ArgumentNullException("passPhrase"); }

            // With a null salt the derived key depends only on passPhrase, so the same passphrase
            // always yields the same 32-byte key, which DecryptAesCbc relies on.
            var key = new PasswordDeriveBytes(passPhrase, null).GetBytes(keysize / 8);

            byte[] encrypted;
            using (var rijAlg = new AesCryptoServiceProvider())
            {
                rijAlg.Key = key;
                rijAlg.IV = initVectorBytes;
                rijAlg.Mode = CipherMode.CBC;

                var encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer closes the CryptoStream, which writes the final
                        // padded block; reading msEncrypt before this point would miss that block.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            swEncrypt.Write(plainText);
                        // ToArray still works after the MemoryStream has been closed by the
                        // disposed CryptoStream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        public static string DecryptAesCbc(string input, string passPhrase)
        {
            // Empty input is rejected here, which costs no round trip because an encrypted empty
            // string always has non-empty Base64.
            if (input == null || input.Length <= 0) { throw new ArgumentNullException("input"); }
            if (passPhrase == null || passPhrase.Length <= 0) { throw new ArgumentNullException("passPhrase"); }

            var key = new PasswordDeriveBytes(passPhrase, null).GetBytes(keysize / 8);
            var cipherText = Convert.FromBase64String(input);
            string plaintext = null;

            using (var rijAlg = new AesCryptoServiceProvider())
            {
                rijAlg.Key = key;
                rijAlg.IV = initVectorBytes;
                rijAlg.Mode = CipherMode.CBC;

                var decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                using (var msDecrypt = new MemoryStream(cipherText))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // ReadToEnd pulls every block through the decryptor and padding is checked
                        // on the last one, so a wrong passphrase typically throws here rather than
                        // returning text.
                        using (var srDecrypt = new StreamReader(csDecrypt))
                            plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }

            return plaintext;
        }
    }
}

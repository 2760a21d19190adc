/*
 * Encrypts the command-line words, or a default text, with matching key material for each cipher
 * and decrypts them again, so each cipher line should print the input back; the last line prints a
 * salt and hash instead.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using RALNONO.Common.Cryptography;

namespace Example
{
    /// <summary>
    /// Prints a text through the library's DPAPI, AES and RSA round trips and its salted SHA256 hash.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The arguments are rejoined with single spaces, so the original spacing between words
            // is lost.
            string text = args.Length > 0 ? string.Join(" ", args) : "Hello, RALNONO";

            // Decryption must pass the same entropy string and scope that encryption used.
            string protectedText = DataEncryptor.Encrypt(text, "entropy", DataProtectionScope.CurrentUser);
            Console.WriteLine("DPAPI: " + DataDecryptor.Decrypt(protectedText, "entropy", DataProtectionScope.CurrentUser));

            // The random bytes from GenerateSalt serve as the AES key, and the same array decrypts
            // the text.
            byte[] key = HashDataProvider.GenerateSalt(32);
            string aesText = DataEncryptor.AesEncrypt(text, key);
            Console.WriteLine("AES:   " + Encoding.UTF8.GetString(DataDecryptor.AesDecryptToBinary(aesText, key)));

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                // The public key XML encrypts, and the private key XML from this same key pair
                // decrypts.
                string rsaText = DataEncryptor.RsaEncrypt(text, rsa.ToXmlString(false));
                Console.WriteLine("RSA:   " + DataDecryptor.RsaDecrypt(rsaText, rsa.ToXmlString(true)));
            }

            string salt;
            string hash = HashDataProvider.GetHashDataProvider(HashAlgorithmType.SHA256).ComputeHashString(text, out salt);
            Console.WriteLine("SHA256 with salt " + salt + ": " + hash);
        }
    }
}

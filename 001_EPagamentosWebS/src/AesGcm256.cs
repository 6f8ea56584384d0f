using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace EPagamentosWebS
{
    /// <summary>
    /// AES-256-GCM decryption of the gateway's notifications (128-bit tag).
    /// </summary>
    public static class AesGcm256
    {
        /// <summary>
        /// All four arguments are Base64; returns the UTF-8 text. A tag that does not match
        /// throws InvalidCipherTextException.
        /// </summary>
        public static string DecryptWithGCM(string body, string tag, string secret, string iv)
        {
            byte[] cipherText = Convert.FromBase64String(body);
            byte[] authTag = Convert.FromBase64String(tag);
            byte[] input = new byte[cipherText.Length + authTag.Length];
            Buffer.BlockCopy(cipherText, 0, input, 0, cipherText.Length);
            Buffer.BlockCopy(authTag, 0, input, cipherText.Length, authTag.Length);

            GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, new AeadParameters(new KeyParameter(Convert.FromBase64String(secret)), 128, Convert.FromBase64String(iv)));
            byte[] plain = new byte[cipher.GetOutputSize(input.Length)];
            int len = cipher.ProcessBytes(input, 0, input.Length, plain, 0);
            len += cipher.DoFinal(plain, len);
            return Encoding.UTF8.GetString(plain, 0, len);
        }
    }
}

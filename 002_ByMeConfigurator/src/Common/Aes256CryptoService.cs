/*
 * Encrypts and decrypts text with AES in CBC mode with PKCS7 padding, using one key that the
 * constructor derives from a password and reuses for every call. Strings are turned into their raw
 * UTF-16 bytes before encryption and travel as Base64, and DecryptFile applies the same Base64
 * decryption to each line of a stored file. Encryption and byte decryption catch failures and
 * return an empty string, so callers cannot tell a failure from empty text.
 */
namespace ByMeConfigurator.Common
{
    using PCLCrypto;
    using PCLStorage;
    using System;
    using System.Text;

    public class Aes256CryptoService
    {
        private ISymmetricKeyAlgorithmProvider aesCbcPkcs7;

        private ICryptographicKey key;

        public Aes256CryptoService(string password)
        {
            var salt = new byte[8];
            var iterations = 5000;

            // PBKDF2 with 5000 iterations stretches the password into 32 bytes, the size of an
            // AES-256 key, so text encrypted earlier decrypts only with the same password.
            var keyPBKDF2 = NetFxCrypto.DeriveBytes.GetBytes(password, salt, iterations, 32);

            this.aesCbcPkcs7 = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithm.AesCbcPkcs7);
            this.key = this.aesCbcPkcs7.CreateSymmetricKey(keyPBKDF2);
        }
        #region Internal methods

        internal string EncryptString(string stringToEncrypt)
        {
            try
            {
                // Each char becomes two bytes in memory order, so "ab" gives 4 bytes; DecryptBytes
                // reverses this by halving the decrypted length.
                byte[] stringToEncryptBytes = new byte[stringToEncrypt.Length * sizeof(char)];
                Buffer.BlockCopy(stringToEncrypt.ToCharArray(), 0, stringToEncryptBytes, 0, stringToEncryptBytes.Length);

                var encryptedBuffer = WinRTCrypto.CryptographicEngine.Encrypt(this.key, stringToEncryptBytes);
                return Convert.ToBase64String(encryptedBuffer);
            }
            catch (System.Exception)
            {
                return string.Empty;
            }

        }

        internal string DecryptBase64String(string cipherText)
        {
            // A malformed Base64 string throws here, outside the catch in DecryptBytes, so the
            // exception reaches the caller.
            var cipherBytes = Convert.FromBase64String(cipherText);

            return this.DecryptBytes(cipherBytes);
        }

        internal string DecryptBytes(byte[] cipherText)
        {
            try
            {
                var decryptedBuffer = WinRTCrypto.CryptographicEngine.Decrypt(this.key, cipherText);
                char[] decryptedChars = new char[decryptedBuffer.Length / sizeof(char)];

                Buffer.BlockCopy(decryptedBuffer, 0, decryptedChars, 0, decryptedBuffer.Length);

                return new string(decryptedChars);
            }
            catch (Exception)
            {
                return string.Empty;
            }

        }

        internal async System.Threading.Tasks.Task<string> DecryptFile(string fileName, string folderName)
        {
            try
            {
                var logContent = string.Empty;
                var lineCounter = 0;

                using (System.IO.Stream stream = await FileRepository.Instance.OpenFile(fileName, PCLStorage.FileAccess.ReadAndWrite, folderName))
                {
                    using (var reader = new System.IO.StreamReader(stream: stream))
                    {                        
                        string line;

                        while ((line = reader.ReadLine()) != null)
                        {
                            var decrLine = this.DecryptBase64String(line);
                            // Every line, the first included, is prefixed with a newline, so lines
                            // "a" and "b" give "\na\nb"; one bad line makes the whole file report
                            // as unreadable.
                            logContent = logContent + Environment.NewLine + decrLine;
                            lineCounter++;
                        }
                    }
                }

                return logContent;
            }
            catch (Exception)
            {
                return "Unreadable file content";
            }
        }

        #endregion

    }
}

// Stand-in for the PCLCrypto package: PBKDF2 (HMAC-SHA1) and AES-CBC/PKCS7 with a zero IV over System.Security.Cryptography.
using System.Security.Cryptography;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm { AesCbcPkcs7 }

    public interface ICryptographicKey { }

    public interface ISymmetricKeyAlgorithmProvider
    {
        ICryptographicKey CreateSymmetricKey(byte[] keyMaterial);
    }

    public static class NetFxCrypto
    {
        public static DeriveBytesProvider DeriveBytes { get; } = new DeriveBytesProvider();
    }

    public static class WinRTCrypto
    {
        public static AlgorithmProviders SymmetricKeyAlgorithmProvider { get; } = new AlgorithmProviders();
        public static Engine CryptographicEngine { get; } = new Engine();
    }

    public class DeriveBytesProvider
    {
        public byte[] GetBytes(string password, byte[] salt, int iterations, int countBytes)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA1, countBytes);
        }
    }

    public class AlgorithmProviders
    {
        /// <summary>
        /// Ignores the requested algorithm and always gives AES-CBC-PKCS7, where PCLCrypto opens
        /// the one asked for.
        /// </summary>
        public ISymmetricKeyAlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm) => new AesCbcPkcs7Provider();
    }

    class AesCbcPkcs7Provider : ISymmetricKeyAlgorithmProvider
    {
        public ICryptographicKey CreateSymmetricKey(byte[] keyMaterial) => new AesKey { Material = (byte[])keyMaterial.Clone() };
    }

    class AesKey : ICryptographicKey
    {
        public byte[] Material;
    }

    public class Engine
    {
        /// <summary>
        /// Lacks PCLCrypto's IV argument; CBC here always starts from a zero IV, and Decrypt does
        /// the same.
        /// </summary>
        public byte[] Encrypt(ICryptographicKey key, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = ((AesKey)key).Material;
                return aes.EncryptCbc(data, new byte[16], PaddingMode.PKCS7);
            }
        }

        public byte[] Decrypt(ICryptographicKey key, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = ((AesKey)key).Material;
                return aes.DecryptCbc(data, new byte[16], PaddingMode.PKCS7);
            }
        }
    }
}

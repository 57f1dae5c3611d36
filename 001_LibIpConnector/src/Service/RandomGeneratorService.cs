using System;
using System.Security.Cryptography;

namespace LibIpConnector.Service
{
    /// <summary>
    /// Random tokens and passwords for requests sent before the gateway issues its own.
    /// </summary>
    public static class RandomGeneratorService
    {
        private const string PasswordCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string GenerateToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        public static string GeneratePassword()
        {
            return RandomNumberGenerator.GetString(PasswordCharacters, 16);
        }
    }
}

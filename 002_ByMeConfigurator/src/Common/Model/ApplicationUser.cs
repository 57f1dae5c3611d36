using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xamarin.Auth;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// The signed-in installer, read from the token response kept in an account: UserUID, Email and
    /// the expiry come from the access token's payload (sub, email, exp).
    /// </summary>
    public class ApplicationUser
    {
        public ApplicationUser(Account account)
        {
            UpdateTokens(account);
        }

        public string Token { get; private set; }

        public string RefreshToken { get; private set; }

        public string UserUID { get; private set; }

        public string Email { get; private set; }

        public DateTime TokenExpiration { get; private set; }

        public bool IsTokenExpired => DateTime.UtcNow >= TokenExpiration;

        public string UserInfoString => $"User {UserUID} ({Email}), token expires at {TokenExpiration:u}";

        public void UpdateTokens(Account account)
        {
            Token = account.Properties["access_token"];
            if (account.Properties.TryGetValue("refresh_token", out string refreshToken))
            {
                RefreshToken = refreshToken;
            }
            // A JWT is header.payload.signature, each part base64url without padding.
            string payload = Token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
            UserUID = (string)claims["sub"];
            Email = (string)claims["email"];
            TokenExpiration = claims["exp"] != null ? DateTimeOffset.FromUnixTimeSeconds((long)claims["exp"]).UtcDateTime : DateTime.MinValue;
        }

        /// <summary>
        /// The same for every sign-in of a user, so the encrypted repositories stay readable.
        /// </summary>
        public string CreateRepositoryPassword()
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("ByMeConfigurator.Repositories:" + UserUID)));
        }
    }
}

/*
 * Accepts a token shaped as payload, dot, base64url signature. The signature is checked as RSA
 * with SHA-256 over the payload's ASCII text, using a public key built from string-table values.
 * The payload is then decoded as JSON, and one numeric claim is read as Unix seconds. The token
 * passes while that time plus 86400 seconds is still ahead of now. The last accepted token is
 * cached, so repeat calls skip the RSA work, and any parse or crypto error yields false.
 */
namespace App.Printing
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;

    public static class LicenseVerifier
    {
        public const string TicketHeaderName = "X-Syvalin-Ticket";

        private static string cachedToken;

        private static long cachedValidTo;

        public static bool IsTokenValid(string e)
        {
            if (string.IsNullOrEmpty(e) || e.Length > 4096)
            {
                return false;
            }
            // Current time as Unix seconds, compared against the claim.
            long f = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            lock (SyncRoot)
            {
                // A cache hit rechecks only the time window, so a cached token still expires one
                // day after its claim.
                if (e == cachedToken)
                {
                    return cachedValidTo + 86400L > f;
                }
            }
            try
            {
                // Splits at the first dot. A result of zero or less rejects both a missing dot and
                // an empty payload.
                int num = e.IndexOf('.');
                if (num <= 0)
                {
                    return false;
                }
                string text = e.Substring(0, num);
                byte[] signature = DecodeBase64Url(e.Substring(num + 1));
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(Resources.StringTable.GetString352()),
                        Exponent = Convert.FromBase64String(Resources.StringTable.GetString353())
                    });
                    if (!rsa.VerifyData(Encoding.ASCII.GetBytes(text), new SHA256CryptoServiceProvider(), signature))
                    {
                        return false;
                    }
                }
                var dictionary = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(DecodeBase64Url(text)));
                // A missing claim becomes 0, which is always expired. Example: claim 1000 and now
                // 87400 gives 87400 <= 87400, so the token is rejected.
                var num2 = (dictionary != null && dictionary.ContainsKey(Resources.StringTable.GetString354()))
                    ? Convert.ToInt64(dictionary[Resources.StringTable.GetString354()]) : 0L;
                if (num2 + 86400L <= f)
                {
                    return false;
                }
                lock (SyncRoot)
                {
                    // Only one token is held, and each newly accepted token replaces the previous
                    // one.
                    cachedToken = e;
                    cachedValidTo = num2;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static byte[] DecodeBase64Url(string e)
        {
            // Maps the base64url alphabet to standard base64. Remainders 2 and 3 get a suffix
            // before decoding; a remainder of 1 makes FromBase64String throw, which IsTokenValid
            // turns into false.
            e = e.Replace('-', '+').Replace('_', '/');
            switch (e.Length % 4)
            {
                case 2:
                    e += Resources.StringTable.GetString355();
                    break;
                case 3:
                    e += Resources.StringTable.GetString356();
                    break;
            }
            return Convert.FromBase64String(e);
        }

        /// <summary>
        /// Guards both cache fields together, so a reader never pairs one token with another
        /// token's time.
        /// </summary>
        private static readonly object SyncRoot = new object();
    }
}

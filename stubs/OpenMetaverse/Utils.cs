// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// Unix time conversions and the password hash that Second Life / OpenSim logins send.
using System;
using System.Text;

namespace OpenMetaverse
{
    public static class Utils
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime UnixTimeToDateTime(uint timestamp)
        {
            return Epoch.AddSeconds(timestamp);
        }

        public static DateTime UnixTimeToDateTime(int timestamp)
        {
            return Epoch.AddSeconds(timestamp);
        }

        public static uint DateTimeToUnixTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();
            double seconds = (time - Epoch).TotalSeconds;
            return seconds <= 0 ? 0u : (uint)seconds;
        }

        /// <summary>"$1$" and the lowercase hex MD5 of the password: the form a login sends.</summary>
        public static string MD5(string password)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty));
                StringBuilder sb = new StringBuilder("$1$");
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}

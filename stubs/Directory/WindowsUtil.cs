// Stand-in for Windows sign-in (not to be had here): accounts are checked against a small file named
// by the WINDOWS_ACCOUNTS_FILE setting (environment), one account a line: DOMAIN\user:password[:admin]
using System;
using System.IO;
using System.Linq;

namespace bms.Common.Util
{
    public static class WindowsUtil
    {
        private static string[] Account(string user, string password)
        {
            string file = Environment.GetEnvironmentVariable("WINDOWS_ACCOUNTS_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file) || user == null) return null;
            return File.ReadAllLines(file).Select(l => l.Split(':')).FirstOrDefault(a => a.Length >= 2
                && string.Equals(a[0], user, StringComparison.OrdinalIgnoreCase) && a[1] == password);
        }

        /// <summary>Whether the account signs in with this password.</summary>
        public static bool TestNTAccount(string user, string password)
        {
            return Account(user, password) != null;
        }

        /// <summary>Whether the account signs in and is a local administrator.</summary>
        public static bool IsAdmin(string user, string password)
        {
            string[] account = Account(user, password);
            return account != null && account.Length > 2 && account[2] == "admin";
        }
    }
}

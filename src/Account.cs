using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NordeVan
{
    /// <summary>
    /// The saved accounts in accounts.ini beside settings.ini: one login=password a line, in the
    /// order they were first used. A remembered password is protected for the current Windows
    /// user and stored as base64; a forgotten one is left empty.
    /// </summary>
    internal static class Account
    {
        const string AccountsFile = "accounts.ini";

        public static string[] Logins
        {
            get { return Settings.Read(AccountsFile).Select(delegate(KeyValuePair<string, string> p) { return p.Key; }).ToArray(); }
        }

        /// <summary>The remembered password of a login, or "" when there is none.</summary>
        public static string PasswordOf(string login)
        {
            string stored = Settings.Get(AccountsFile, login);
            if (string.IsNullOrEmpty(stored)) return "";
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>Adds the login, or keeps its place, and keeps or clears its password.</summary>
        public static void Save(string login, string password, bool keep)
        {
            if (login.Length == 0) return;
            string value = keep && password.Length > 0
                ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser))
                : "";
            Settings.Set(AccountsFile, login, value);
        }

        public static void Forget(string login)
        {
            List<KeyValuePair<string, string>> all = Settings.Read(AccountsFile);
            int i = Settings.Find(all, login);
            if (i < 0) return;
            all.RemoveAt(i);
            Settings.Write(AccountsFile, all);
        }

        /// <summary>Starts the game in its own folder, logged in when a login is given.</summary>
        public static void StartGame(string exe, string login, string password)
        {
            string args = login.Length > 0 ? "account=" + login + " password=" + password : "";
            Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
        }
    }
}

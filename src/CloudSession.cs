/*
 * Checks username and password rules and keeps a login session in a file encrypted with Windows
 * DPAPI for the current user. Load returns null, instead of throwing, when the file is missing,
 * larger than 64 KiB, cannot be decrypted, is malformed or holds an expired session. Save refuses
 * an invalid session, writes to a unique temp file, then replaces or moves it into place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Fingertip
{
    internal static class CloudCredentials
    {
        /// <summary>
        /// Length 2 to 24, and each character must be a CJK ideograph in U+4E00 to U+9FFF, an ASCII
        /// letter, a digit or an underscore; "a" fails, while "ab_1" passes.
        /// </summary>
        internal static bool UsernameValid(string username)
        {
            return username != null && username.Length >= 2 && username.Length <= 24 &&
                username.All(c =>
                    (c >= '\u4E00' && c <= '\u9FFF') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') ||
                    c == '_');
        }
        public static void Validate(string username, string password)
        {
            if (!UsernameValid(username))
                throw new ArgumentException("用户名需为 2～24 位中文、英文字母、数字或下划线。");
            // Only the length (6 to 128) is checked; there are no rules on character classes.
            if (password == null || password.Length < 6 || password.Length > 128)
                throw new ArgumentException("密码需为 6～128 位，可以是纯数字或纯字母。");
        }
    }
    internal sealed class CloudSession
    {
        public string Username { get; set; }
        public string Token { get; set; }
        public string ExpiresAt { get; set; }
    }
    internal static class CloudSessionStore
    {
        /// <summary>
        /// A session is valid when the username passes, the token is non-empty, at most 4096
        /// characters and free of control characters, and ExpiresAt parses and lies in the future.
        /// </summary>
        static bool Valid(CloudSession session)
        {
            DateTimeOffset expiresAt;
            return session != null &&
                CloudCredentials.UsernameValid(session.Username) &&
                !String.IsNullOrEmpty(session.Token) &&
                session.Token.Length <= 4096 &&
                !session.Token.Any(Char.IsControl) &&
                DateTimeOffset.TryParse(session.ExpiresAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out expiresAt) &&
                expiresAt > DateTimeOffset.UtcNow;
        }
        public static CloudSession Load(string path)
        {
            try
            {
                // The size cap is checked before the file is read or decrypted.
                if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return null;
                byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), null,
                    DataProtectionScope.CurrentUser);
                CloudSession session = CloudBundle.Json().Deserialize<CloudSession>(
                    CloudBundle.Utf8.GetString(json));
                return Valid(session) ? session : null;
            }
            catch { return null; }
        }
        public static void Save(string path, CloudSession session)
        {
            if (!Valid(session)) throw new InvalidDataException("服务器会话格式无效或已过期。");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, ProtectedData.Protect(
                    CloudBundle.Utf8.GetBytes(CloudBundle.Json().Serialize(session)), null,
                    DataProtectionScope.CurrentUser));
                // If writing, replacing or moving fails, finally removes the temp file so it is
                // not left behind.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static void Clear(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}

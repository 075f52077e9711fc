/*
 * Identifies another database file together with its password. Equality compares full paths
 * ignoring case and passwords exactly, and the hash code agrees with it, so equal infos hash
 * alike.
 */
using System;
using System.IO;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
    /// <summary>
    /// A database file and its password; two infos for the same file and password are equal.
    /// </summary>
    public class ManicTimeDatabaseInfo
    {
        public ManicTimeDatabaseInfo(string path, string password)
        {
            Path = path;
            Password = password;
        }

        public string Path { get; private set; }
        public string Password { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as ManicTimeDatabaseInfo;
            return other != null
                   && string.Equals(System.IO.Path.GetFullPath(Path), System.IO.Path.GetFullPath(other.Path), StringComparison.OrdinalIgnoreCase)
                   && Password == other.Password;
        }

        public override int GetHashCode()
        {
            // Only the normalised path is hashed, so infos that differ only in password share a
            // hash but stay unequal; GetFullPath resolves a relative path against the current
            // directory.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(System.IO.Path.GetFullPath(Path));
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace aldenoCore.Cryptography
{
    /// <summary>
    /// Hashes passwords in the form in which the Users table stores them.
    /// </summary>
    public static class PasswordHasher
    {
        /// <summary>
        /// SHA-256 of the password's UTF-8 bytes, as Base64.
        /// </summary>
        public static string ComputePasswordHash(string password)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }
    }
}

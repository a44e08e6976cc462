using System.Security;

namespace Frontend
{
    /// <summary>
    /// Helpers for the secrets the tool hands to Backend
    /// </summary>
    public static class SecuritySettings
    {
        /// <summary>
        /// Copies a string into a SecureString
        /// </summary>
        public static SecureString ToSecureString(string value)
        {
            SecureString secure = new SecureString();
            foreach (char c in value)
            {
                secure.AppendChar(c);
            }
            return secure;
        }
    }
}

// Stand-in: a small replacement for the outside Backend library that PostConfiguratorSourceTool uses.
// It holds only the members the tool calls, in a format of its own: the two keys are derived from the
// two secrets with PBKDF2/SHA-256, a library file is AES-CBC over the JSON of a DataTable.
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Backend
{
    /// <summary>
    /// One Tcl procedure of a post-processor library
    /// </summary>
    public class TclItem
    {
        public string m_TclEventName;
        public string m_TclContent;
        public string m_TclDescription;
        public string m_TclFileName;
        public string m_ControllerType;
    }

    /// <summary>
    /// Contents of one library version
    /// </summary>
    public class DataTable
    {
        public List<TclItem> m_ListOfTclItems = new List<TclItem>();
        public List<string> m_ListOfControllerNames = new List<string>();
    }

    /// <summary>
    /// Library keys
    /// </summary>
    public static class PCLibrary
    {
        static readonly byte[] Salt = Encoding.UTF8.GetBytes("Backend.PCLibrary");

        /// <summary>
        /// Derives the AES key from the first secret and the IV from the second, as Base64
        /// </summary>
        public static void LibraryVersion(SecureString secret1, SecureString secret2, ref SecureString key, ref SecureString iv)
        {
            key = Derive(secret1, 32);
            iv = Derive(secret2, 16);
        }

        static SecureString Derive(SecureString secret, int length)
        {
            byte[] bytes = Rfc2898DeriveBytes.Pbkdf2(new NetworkCredential("", secret).Password, Salt, 10000, HashAlgorithmName.SHA256, length);
            return new NetworkCredential("", System.Convert.ToBase64String(bytes)).SecurePassword;
        }
    }

    /// <summary>
    /// Decryption and deserialization of library files
    /// </summary>
    public static class GeneralMethods
    {
        /// <summary>
        /// Decrypts data with the Base64 key and IV; result stays null when they do not fit
        /// </summary>
        public static void DecryptData(byte[] data, ref byte[] result, SecureString key, SecureString iv)
        {
            using Aes aes = Aes.Create();
            aes.Key = System.Convert.FromBase64String(new NetworkCredential("", key).Password);
            try
            {
                result = aes.DecryptCbc(data, System.Convert.FromBase64String(new NetworkCredential("", iv).Password));
            }
            catch (CryptographicException)
            {
                result = null;
            }
        }

        /// <summary>
        /// Turns JSON bytes back into a DataTable; null when they hold none
        /// </summary>
        public static object ByteArrayToObject(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<DataTable>(bytes, new JsonSerializerOptions { IncludeFields = true });
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}

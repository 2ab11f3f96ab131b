using System.Text;

namespace xBrainLab.Security.Cryptography
{
    /// <summary>
    /// MD5 digests as text, computed by the platform's System.Security.Cryptography.MD5.
    /// </summary>
    public static class MD5
    {
        /// <summary>
        /// Gives the MD5 digest of the bytes as 32 lower-case hex digits.
        /// </summary>
        public static string GetHashString(byte[] input)
        {
            byte[] hash;
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                hash = md5.ComputeHash(input);
            }

            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}

namespace DllTools
{
    /// <summary>
    /// Path string helpers; both '/' and '\' count as separators.
    /// </summary>
    public static class DllPeonyString
    {
        /// <summary>
        /// The folder part with its trailing separator: "/data/book/001.jpg" gives "/data/book/".
        /// </summary>
        public static string getDir(string fileName)
        {
            return fileName.Substring(0, fileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
        }

        /// <summary>
        /// The name after the last separator: "/data/book/001.jpg" gives "001.jpg".
        /// </summary>
        public static string getSingleName(string fileName)
        {
            return fileName.Substring(fileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
        }
    }
}

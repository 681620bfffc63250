using System.IO;

namespace DllFile
{
    /// <summary>
    /// File helpers used by the capture program.
    /// </summary>
    public static class DllFile
    {
        public static void mkDir(string dir)
        {
            Directory.CreateDirectory(dir);
        }

        public static void deleteFilesInDir(string dir, string pattern)
        {
            foreach (string file in Directory.GetFiles(dir, pattern))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Returns "" when the file does not exist, so callers fall back to their defaults.
        /// </summary>
        public static string loadText(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return "";
            }
            return File.ReadAllText(fileName);
        }

        public static void writeNew(string text, string fileName)
        {
            File.WriteAllText(fileName, text);
        }

        public static void CopyFile(string src, string dst)
        {
            File.Copy(src, dst, true);
        }

        public static bool checkFileExists(string fileName)
        {
            return File.Exists(fileName);
        }
    }
}

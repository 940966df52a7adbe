/*
 * Splits '/'-delimited paths into directory, file name, stem and extension by scanning backward
 * for the last '/' or '.'. The stem and extension methods first strip the directory through
 * GetFileName, so a dot in a folder name never counts, and backslashes are not treated as
 * separators.
 */
using System.Linq;

namespace prineTia.Framework
{
    public static class UPath
    {
        /// <summary>
        /// GetFileNameWithoutExtension
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetFileNameWithoutExtension(string file)
        {
            string name = GetFileName(file);
            string fileName = name;

            // The last dot wins, so "a.tar.gz" gives "a.tar"; with no dot the name is returned
            // whole.
            for (int i = name.Length - 1; i != -1; i--)
            {
                if (name[i] == '.')
                {
                    fileName = name.Substring(0, i);
                    break;
                }
            }

            return fileName;
        }

        /// <summary>
        /// GetExtension
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetExtension(string file)
        {
            string extension = string.Empty;
            string name = GetFileName(file);

            for (int i = name.Length - 1; i != -1; i--)
            {
                if (name[i] == '.')
                {
                    // The dot is kept, so "x.txt" gives ".txt"; with no dot the result stays an
                    // empty string.
                    extension = name.Substring(i);
                    break;
                }
            }

            return extension;
        }
        /// <summary>
        /// GetDirectoryName - Return the Directory Name from a file
        /// Keeps the '/' at end
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetDirectoryName(string file)
        {
            string path = string.Empty;

            for (int i = file.Length - 1; i != -1; i--)
            {
                if (file[i] == '/')
                {
                    // Using i + 1 keeps the slash, so "a/b/c.txt" gives "a/b/"; with no slash the
                    // result is an empty string.
                    path = file.Substring(0, i + 1);
                    break;
                }
            }

            return path;
        }

        /// <summary>
        /// GetFileName
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetFileName(string file)
        {
            string name = file;

            for (int i = file.Length - 1; i != -1; i--)
            {
                if (file[i] == '/')
                {
                    // A trailing slash yields an empty name, and with no slash the input is
                    // returned unchanged.
                    name = file.Substring(i + 1);
                    break;
                }
            }

            return name;
        }

    }
}

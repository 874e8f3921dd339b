/*
 * Files kept in named folders under Root (empty means the current directory). Writes go through
 * a temporary file in the same folder that then replaces the target, so readers never see a
 * half-written file. IO errors are thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        public static string Root { get; set; } = string.Empty;

        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(FolderPath(folder));
        }

        public static List<string> List(string folder, string pattern)
        {
            List<string> names = new List<string>();
            string path = FolderPath(folder);
            if (!Directory.Exists(path))
                return names;
            foreach (string file in Directory.GetFiles(path, pattern))
                names.Add(Path.GetFileName(file));
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(FilePath(folder, name));
        }

        public static void Delete(string folder, string name)
        {
            string path = FilePath(folder, name);
            if (File.Exists(path))
                File.Delete(path);
        }

        public static void WriteAtomic(string folder, string name, string text)
        {
            EnsureDirectory(folder);
            string path = FilePath(folder, name);
            string temp = FilePath(folder, name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temp, text);
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            catch
            {
                File.Delete(temp); // no leftover temporary file in the folder
                throw;
            }
        }

        private static string FolderPath(string folder)
        {
            return Path.Combine(Root ?? string.Empty, folder);
        }

        private static string FilePath(string folder, string name)
        {
            return Path.Combine(FolderPath(folder), name);
        }
    }
}

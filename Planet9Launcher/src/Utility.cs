/*
 * Extracts a zip archive into a folder after deleting any existing folder of that name, so
 * extraction always starts from an empty destination; exceptions are rethrown to the caller.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Planet9Launcher
{
    class Utility
    {

        public void UnzipToFolder(string sourceArchiveFileName, string destinationPath)
        {
            try
            {
                CheckDirExistThenDelete(destinationPath);
                // Because the destination was just removed, ExtractToDirectory creates it fresh
                // and never meets existing files.
                ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationPath);
            } catch (Exception) {
                throw;
            }
        }

        public void CheckDirExistThenDelete(string rootPath)
        {
            try
            {
                if (Directory.Exists(rootPath))
                {
                    Console.WriteLine("Directory {0} deleted", rootPath);
                    Directory.Delete(rootPath, true);
                }
            } catch (Exception)
            {
                throw;
            }
        }


    }
}

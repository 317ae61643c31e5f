/*
 * Finds the PLANET9 install through its Uninstall entry under HKEY_LOCAL_MACHINE and derives from
 * it the install folder, the installed exe, the newest downloaded build and a "test" folder. Each
 * lookup returns an empty string when the key, the value or the folder is missing, and callers
 * test for that. The same key is written with the new DisplayVersion and EstimatedSize after an
 * update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Planet9Launcher
{
    class RegistryHandler
    {

        public  string GetPlanet9RootDirPath()
        {
            string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{815fb197-dda2-5899-803f-c9b5a3db3523}";
            using (RegistryKey planet9Key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (planet9Key != null)
                {
                    string uninsString = planet9Key.GetValue("UninstallString")?.ToString();
                    if (uninsString != null)
                    {
                        string p9App = uninsString.Split('/')[0].Replace("\"", "");
                        return Directory.GetParent(p9App).FullName;
                    }
                }
            }

            return "";
        }
        public string GetPlanet9ExePath()
        {
            string rootPath = GetPlanet9RootDirPath();
            if (rootPath != "")
            {
                return Path.Combine(rootPath, "PLANET9.exe");
            }
            else return "";
        }
        public string GetPlanet9DownloadExePath()
        {
            string downloadPath = GetPlanet9DownloadLocation();
            if (downloadPath != "")
            {
                return Path.Combine(downloadPath, "PLANET9.exe");
            }
            else return "";
        }

        /// <summary>
        /// Scans the folders next to the install folder. The names are sorted as versions, so
        /// "10.0" sorts after "9.0" and "10.0" is picked.
        /// </summary>
        public string GetPlanet9DownloadLocation()
        {
            string currentPath = GetPlanet9RootDirPath();
            if (!currentPath.Equals(""))
            {
                // Download folders are looked for beside the install folder; for C:\Apps\P9 the
                // scan covers C:\Apps.
                string planet9Path = Directory.GetParent(currentPath).FullName;
                DirectoryInfo dirInfo = new DirectoryInfo(planet9Path);
                IEnumerable<DirectoryInfo> dirs =
                    from d in dirInfo.GetDirectories()
                    where IsVersionFormat(d.Name)
                    orderby new Version(d.Name)
                    select d;
                // select the last folder with Version Type Name
                DirectoryInfo dir = dirs.LastOrDefault();
                if (dir != null)
                {
                    return Path.Combine(planet9Path, dir.Name);
                }
            }

            return "";
        }

        public bool IsVersionFormat(string folderName)
        {
            try
            {
                // Version needs two to four numeric parts, so "1.2.3" passes while "9" or
                // "current" throws and returns false.
                new Version(folderName);
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Builds the path without checking that the folder exists.
        /// </summary>
        public string GetPlanet9TestLocation()
        {
            string currentPath = GetPlanet9RootDirPath();
            if (!currentPath.Equals(""))
            {
                string planet9Path = Directory.GetParent(currentPath).FullName;
                return Path.Combine(planet9Path, "test");
            }
            else return "";
        }

        public void RenewAppVersion(string strNewVer)
        {
            if (strNewVer == null || strNewVer.Length == 0) return;

            string pv_keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{815fb197-dda2-5899-803f-c9b5a3db3523}";
            // The key is opened for writing; if it is missing, nothing is written.
            using (RegistryKey planet9Key = Registry.LocalMachine.OpenSubKey(pv_keyPath, true))
            {
                if (planet9Key != null)
                {
                    planet9Key.SetValue("DisplayVersion", strNewVer);
                }
            }
        }

        public void RenewAppSize(Int64 totalsize)
        {
            if (totalsize < 0) return;

            string pv_keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{815fb197-dda2-5899-803f-c9b5a3db3523}";
            using (RegistryKey planet9Key = Registry.LocalMachine.OpenSubKey(pv_keyPath, true))
            {
                if (planet9Key != null)
                {
                    // For example, 5,242,880 bytes is stored as 5120 in kilobytes.
                    planet9Key.SetValue("EstimatedSize", totalsize/1024,RegistryValueKind.DWord);
                }
            }
        }


    }
}

// Stand-in for the maker's Renlerio.Common.IO library: temporary working folders and clearing a folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace Renlerio.Common.IO
{
    public sealed class DirectoryProvisioner : IDisposable
    {
        private readonly List<string> _directories = new List<string>();

        /// <summary>Creates a new folder under the temp path; Dispose deletes it.</summary>
        public string CreateSubDirectory()
        {
            var path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Renlerio-" + Guid.NewGuid().ToString("N"))).FullName;
            _directories.Add(path);
            return path;
        }

        public void Dispose()
        {
            foreach (var path in _directories)
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch
                {
                }
            }
            _directories.Clear();
        }
    }

    public static class DirectoryExt
    {
        /// <summary>Deletes every file and sub-folder of path; the folder itself stays.</summary>
        public static void Clear(string path)
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
                return;
            foreach (var file in dir.GetFiles())
                file.Delete();
            foreach (var sub in dir.GetDirectories())
                sub.Delete(true);
        }
    }
}

// Stand-in for the maker's Renlerio.Common.Archive library: a publish archive is a zip, read through SharpZipLib.
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Renlerio.Common.Archive
{
    public sealed class ArchiveFile
    {
        private readonly ZipFile _zip;

        private ArchiveFile(string path)
        {
            ArchivePath = Path.GetFullPath(path);
            _zip = new ZipFile(ArchivePath);
        }

        public string ArchivePath { get; private set; }

        public static ArchiveFile Open(string path)
        {
            return new ArchiveFile(path);
        }

        /// <summary>Extracts every entry under folder, keeping the archive's sub-folders.</summary>
        public void ExtractAll(string folder)
        {
            new FastZip().ExtractZip(ArchivePath, folder, null);
        }

        public void Close()
        {
            _zip.Close();
        }
    }
}

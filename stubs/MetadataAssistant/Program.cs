// Stands in for Metadata Assistant's command-line tool:
//   /A "file"                      writes a line to stderr when the file carries metadata
//   /C /O:"dir" /P:prefix "file"   writes dir/prefix+filename with the metadata removed
// Metadata here is the docProps/ entries of a zip-based Office file (.docx, .xlsx, .pptx).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MetadataAssistant
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool analyze = false;
            string outDir = "";
            string prefix = "";
            string file = null;
            foreach (string arg in args)
            {
                if (arg.Equals("/A", StringComparison.OrdinalIgnoreCase))
                {
                    analyze = true;
                }
                else if (arg.StartsWith("/O:", StringComparison.OrdinalIgnoreCase))
                {
                    outDir = arg.Substring(3).Trim('"');
                }
                else if (arg.StartsWith("/P:", StringComparison.OrdinalIgnoreCase))
                {
                    prefix = arg.Substring(3).Trim('"');
                }
                else if (!arg.Equals("/C", StringComparison.OrdinalIgnoreCase))
                {
                    file = arg.Trim('"');
                }
            }

            if (file == null || !File.Exists(file))
            {
                Console.WriteLine("Error: No files selected");
                return 1;
            }

            if (analyze)
            {
                if (Metadata.Has(file))
                {
                    Console.Error.WriteLine(file + ": carries metadata");
                }
            }
            else
            {
                Metadata.Clean(file, Path.Combine(outDir, prefix + Path.GetFileName(file)));
            }
            return 0;
        }
    }

    /// <summary>
    /// Finds and removes the docProps/ entries of zip-based Office files.
    /// </summary>
    public static class Metadata
    {
        private static readonly string[] OfficeExtensions = { ".docx", ".xlsx", ".pptx" };

        public static bool Has(string file)
        {
            if (!OfficeExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
            {
                return false;
            }
            try
            {
                using (ZipArchive zip = new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read))
                {
                    return zip.Entries.Any(IsMetadata);
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a copy of the file without its metadata; a file without metadata is copied as is.
        /// </summary>
        public static void Clean(string file, string destination)
        {
            if (!Has(file))
            {
                File.Copy(file, destination, true);
                return;
            }
            using (ZipArchive source = new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read))
            using (ZipArchive target = new ZipArchive(File.Create(destination), ZipArchiveMode.Create))
            {
                foreach (ZipArchiveEntry entry in source.Entries.Where(e => !IsMetadata(e)))
                {
                    ZipArchiveEntry copy = target.CreateEntry(entry.FullName);
                    copy.LastWriteTime = entry.LastWriteTime;
                    using (Stream from = entry.Open())
                    using (Stream to = copy.Open())
                    {
                        from.CopyTo(to);
                    }
                }
            }
        }

        private static bool IsMetadata(ZipArchiveEntry entry)
        {
            return entry.FullName.StartsWith("docProps/", StringComparison.OrdinalIgnoreCase);
        }
    }
}

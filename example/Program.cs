// Creates or opens an archive, lists its entries and extracts them:
//   dotnet run --project example -- ARCHIVE [--password PW] [PATH...]
using System;
using System.Collections.Generic;
using System.IO;
using C1.C1Zip;

class Program
{
    static int Main(string[] args)
    {
        // With no arguments it prints the usage line and exits with 2; any failure during the zip
        // work exits with 1, and success exits with 0.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: ARCHIVE [--password PW] [PATH...]");
            return 2;
        }
        string archive = args[0];
        string password = null;
        List<string> paths = new List<string>();
        for (int i = 1; i < args.Length; i++)
        {
            // A trailing "--password" with no value after it is kept as a path, not read as an
            // option.
            if (args[i] == "--password" && i + 1 < args.Length)
                password = args[++i];
            else
                paths.Add(args[i]);
        }

        try
        {
            C1ZipFile zip = new C1ZipFile();
            // Any path argument switches to create mode, where the archive is made anew and each
            // path is added; without paths the existing archive is only opened.
            if (paths.Count > 0)
            {
                zip.Create(archive);
                // The password is set after Create and before the adds, so a given password
                // applies to every entry added below.
                zip.Password = password;
                foreach (string path in paths)
                {
                    if (Directory.Exists(path))
                        zip.Entries.AddFolder(path);
                    else
                        zip.Entries.Add(path);
                }
            }
            else
            {
                if (!File.Exists(archive))
                    throw new FileNotFoundException("Archive not found: " + archive);
                zip.Open(archive);
                zip.Password = password;
            }

            foreach (C1ZipEntry entry in zip.Entries)
            {
                Console.WriteLine("{0}  {1} -> {2} bytes  CRC-32 {3:X8}  CRC ok: {4}",
                    entry.FileName, entry.SizeUncompressedLong, entry.SizeCompressedLong, entry.CRC32, entry.CheckCRC32());
            }

            // The target folder sits beside the archive and takes its name without the extension,
            // so "data/a.zip" extracts into "data/a".
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(archive)), Path.GetFileNameWithoutExtension(archive));
            Directory.CreateDirectory(folder);
            zip.Entries.ExtractFolder(folder);
            Console.WriteLine("Extracted {0} entries to {1}", zip.Entries.Count, folder);
            return 0;
        }
        catch (Exception e)
        {
            // The inner message is preferred because the library wraps failures such as a wrong
            // password inside ZipFileException.
            Console.Error.WriteLine("error: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            return 1;
        }
    }
}

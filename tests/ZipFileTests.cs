/*
 * Exercises the zip library in a fresh temporary folder for each test and checks most results
 * against System.IO.Compression. That library both writes archives for this one to read and reads
 * back what this one writes. P builds paths inside the folder, MakeFile writes a text file there,
 * Text reads an entry through OpenReader, and MakeForeignArchive makes an archive whose entries
 * alternate between stored and deflated. Dispose clears file attributes before deleting the
 * folder. One test also runs an external unzip command, which must be on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using C1.C1Zip;
using C1.C1Zip.ZLib;
using Xunit;

// One test for each operation of the zip library, then the rules and error paths they rest on.
public class ZipFileTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ziptest").FullName;
    /// <summary>
    /// The seconds are even because zip timestamps keep seconds in two-second steps; an odd value
    /// would not compare equal after a round trip.
    /// </summary>
    private static readonly DateTime Date = new DateTime(2020, 5, 6, 7, 8, 10);

    public void Dispose()
    {
        // Some tests leave read-only files behind, which could stop the recursive delete.
        foreach (var f in Directory.GetFiles(_dir, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(_dir, true);
    }

    private string P(string name)
    {
        return Path.Combine(_dir, name);
    }

    private string MakeFile(string name, string text)
    {
        string path = P(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    private static string Text(C1ZipEntry entry)
    {
        // Disposing the reader releases the archive, which the later changes in
        // ReadEntryThroughStream rely on.
        using (var reader = new StreamReader(entry.OpenReader()))
            return reader.ReadToEnd();
    }

    // An archive made by ZipArchive: a stored and a deflated entry.
    private string MakeForeignArchive(string name, params string[] entryNames)
    {
        string path = P(name);
        using (var za = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            for (int i = 0; i < entryNames.Length; i++)
            {
                // Even indexes are stored and odd ones deflated; each entry holds its name
                // followed by " data ", repeated 50 times.
                var e = za.CreateEntry(entryNames[i], i % 2 == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                using (var w = new StreamWriter(e.Open()))
                    w.Write(string.Concat(Enumerable.Repeat(entryNames[i] + " data ", 50)));
            }
        }
        return path;
    }

    [Fact]
    public void CreateEmptyArchiveInFileAndStream()
    {
        var zip = new C1ZipFile();
        zip.Create(P("a.zip"));
        // An empty archive is just the 22-byte end record with no comment.
        Assert.Equal(22, new FileInfo(P("a.zip")).Length);
        Assert.Equal(P("a.zip"), zip.FileName);
        // The true argument creates the archive, here an empty one at b.zip.
        Assert.Empty(new C1ZipFile(P("b.zip"), true).Entries);

        var ms = new MemoryStream();
        zip.Create(ms);
        Assert.Equal(22, ms.Length);
        var ms2 = new MemoryStream();
        // Constructing on an empty stream with true creates the archive in that stream, and adding
        // one entry leaves a valid zip.
        new C1ZipFile(ms2, true).Entries.Add(new MemoryStream(new byte[] { 1, 2 }), "x");
        Assert.True(C1ZipFile.IsZipFile(ms2));
    }

    [Fact]
    public void OpenAndListArchiveOfAnotherTool()
    {
        string path = MakeForeignArchive("f.zip", "stored.txt", "dir/deflated.txt");
        using (var za = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            za.Comment = "archive note";
            za.GetEntry("stored.txt").Comment = "entry note";
            // These values are set by ZipArchive, so reading them checks that the library parses
            // comments and a timestamp written by another tool.
            za.GetEntry("stored.txt").LastWriteTime = Date;
        }
        var zip = new C1ZipFile(path);
        Assert.Equal("archive note", zip.Comment);
        Assert.Equal(new[] { "stored.txt", "dir/deflated.txt" }, zip.Entries.Select(e => e.FileName));
        var stored = zip.Entries["stored.txt"];
        var deflated = zip.Entries[1];
        Assert.Equal("entry note", stored.Comment);
        Assert.Equal(Date, stored.Date);
        // The stored entry keeps its size, so its ratio is 0; the repeated text deflates to well
        // under half.
        Assert.Equal(0, stored.CompressionRatio, 3);
        Assert.True(deflated.CompressionRatio > 0.5);
        Assert.False(deflated.IsEncrypted);
        using (var za = ZipFile.OpenRead(path))
        {
            var e = za.GetEntry("dir/deflated.txt");
            // The library reports the CRC as an int while ZipArchive gives a uint, so the bits are
            // compared after a cast.
            Assert.Equal((int)e.Crc32, deflated.CRC32);
            Assert.Equal(e.Length, deflated.SizeUncompressed);
            Assert.Equal(e.CompressedLength, deflated.SizeCompressedLong);
            Assert.Equal(new StreamReader(e.Open()).ReadToEnd(), Text(deflated));
        }
        Assert.StartsWith("stored.txt data", Text(stored));
        // ExtractFolder recreates the "dir" folder from the entry path.
        zip.Entries.ExtractFolder(P("out"));
        Assert.Equal(Text(deflated), File.ReadAllText(P("out/dir/deflated.txt")));

        var other = new C1ZipFile();
        other.Open(new MemoryStream(File.ReadAllBytes(path)));
        Assert.Equal(2, other.Entries.Count);

        // Refresh sees a change made by another process; Close forgets the archive
        using (var za = ZipFile.Open(path, ZipArchiveMode.Update))
            za.CreateEntry("new.txt");
        // Refresh rereads the archive from disk and picks up the entry added by ZipArchive.
        zip.Refresh();
        Assert.Equal(3, zip.Entries.Count);
        zip.Close();
        Assert.Empty(zip.Entries);
        // After Close, FileName is the empty string, not null.
        Assert.Equal(string.Empty, zip.FileName);

        // opening a missing path creates an empty archive
        zip.Open(P("missing.zip"));
        Assert.True(C1ZipFile.IsZipFile(P("missing.zip")));
    }

    [Fact]
    public void AddFilesAtEachLevelReadBackByZipArchive()
    {
        // 500 repetitions make the difference between compression levels visible in the sizes.
        string file = MakeFile("src/sub/data.txt", string.Concat(Enumerable.Repeat("some text to compress ", 500)));
        string other = MakeFile("src/other.txt", "other");
        var zip = new C1ZipFile(P("a.zip"), true);
        // Add(file) keeps only the file name; Add(file, 2) also keeps two folder levels, giving
        // "src/sub/data.txt".
        zip.Entries.Add(file);
        zip.Entries.Add(file, 2);
        // CompressionLevel applies to entries added afterwards, so each Add below uses a different
        // level.
        zip.CompressionLevel = CompressionLevelEnum.NoCompression;
        zip.Entries.Add(file, "none.txt");
        zip.CompressionLevel = CompressionLevelEnum.BestSpeed;
        zip.Entries.Add(file, "fast.txt", Date);
        zip.CompressionLevel = CompressionLevelEnum.BestCompression;
        zip.Entries.Add(new[] { other });

        Assert.Equal(new[] { "data.txt", "src/sub/data.txt", "none.txt", "fast.txt", "other.txt" }, zip.Entries.Select(e => e.FileName));
        Assert.Equal(Date, zip.Entries["fast.txt"].Date);
        Assert.True(zip.Entries["none.txt"].SizeCompressed > zip.Entries["fast.txt"].SizeCompressed);
        using (var za = ZipFile.OpenRead(P("a.zip")))
        {
            Assert.Equal(5, za.Entries.Count);
            // Every entry except other.txt holds the content of file.
            foreach (var e in za.Entries)
                Assert.Equal(File.ReadAllText(e.Name == "other.txt" ? other : file), new StreamReader(e.Open()).ReadToEnd());
        }
        Assert.Throws<FileNotFoundException>(() => zip.Entries.Add(P("nothing.txt")));
        // Adding the archive to itself is refused.
        Assert.Throws<ArgumentException>(() => zip.Entries.Add(P("a.zip")));
    }

    [Fact]
    public void AddFromStream()
    {
        var zip = new C1ZipFile(P("a.zip"), true);
        zip.Entries.Add(new MemoryStream(Encoding.ASCII.GetBytes("one")), "one.txt");
        zip.Entries.Add(new MemoryStream(Encoding.ASCII.GetBytes("two")), "dir/two.txt", Date);
        Assert.Equal("one", Text(zip.Entries["one.txt"]));
        Assert.Equal("two", Text(zip.Entries["dir/two.txt"]));
        Assert.Equal(Date, zip.Entries[1].Date);
    }

    [Fact]
    public void AddFolder()
    {
        MakeFile("tree/a.txt", "a");
        MakeFile("tree/b.log", "b");
        MakeFile("tree/sub/c.txt", "c");
        Directory.CreateDirectory(P("tree/empty"));

        var zip = new C1ZipFile(P("all.zip"), true);
        zip.Entries.AddFolder(P("tree"));
        // Names are sorted with the ordinal comparer so the check does not depend on folder
        // enumeration order; the empty folder becomes an entry of its own.
        Assert.Equal(new[] { "a.txt", "b.log", "empty", "sub/c.txt" }, zip.Entries.Select(e => e.FileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.True((zip.Entries["empty"].Attributes & FileAttributes.Directory) != 0);

        // Create on the same instance starts a new, empty archive for the next case.
        zip.Create(P("txt.zip"));
        // The "*.txt" filter drops b.log but still adds the empty folder.
        zip.Entries.AddFolder(P("tree"), "*.txt");
        Assert.Equal(new[] { "a.txt", "empty", "sub/c.txt" }, zip.Entries.Select(e => e.FileName).OrderBy(n => n, StringComparer.Ordinal));

        zip.Create(P("top.zip"));
        // Passing false skips subfolders, so sub/c.txt and the empty folder are left out.
        zip.Entries.AddFolder(P("tree"), "*", false);
        Assert.Equal(new[] { "a.txt", "b.log" }, zip.Entries.Select(e => e.FileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void WriteEntryThroughStream()
    {
        var zip = new C1ZipFile(P("a.zip"), true);
        zip.TempFileName = P("staging.tmp");
        // With a 10-byte threshold, the 100-byte stream added below is staged in the temporary
        // file rather than in memory.
        zip.MemoryThreshold = 10;
        Assert.Equal(10, zip.MemoryThreshold);
        // The boolean picks memory staging for this entry and the temporary file for the next one;
        // that file is gone once the writer is disposed.
        using (var w = new StreamWriter(zip.Entries.OpenWriter("mem.txt", true)))
            w.Write("in memory");
        using (var w = new StreamWriter(zip.Entries.OpenWriter("file.txt", Date, false)))
            w.Write("through a temporary file");
        Assert.False(File.Exists(P("staging.tmp")));
        // AddStream stages input above MemoryThreshold in the temporary file too
        zip.Entries.Add(new MemoryStream(new byte[100]), "big.bin");
        Assert.False(File.Exists(P("staging.tmp")));

        Assert.Equal("in memory", Text(zip.Entries["mem.txt"]));
        Assert.Equal("through a temporary file", Text(zip.Entries["file.txt"]));
        Assert.Equal(Date, zip.Entries["file.txt"].Date);
        Assert.Equal(100, zip.Entries["big.bin"].SizeUncompressed);
    }

    [Fact]
    public void ReadEntryThroughStream()
    {
        var zip = new C1ZipFile(P("a.zip"), true);
        // A fixed seed makes the random, hardly compressible data the same on every run; 700000
        // bytes take many reads to copy.
        var data = new byte[700000];
        new Random(1).NextBytes(data);
        zip.Entries.Add(new MemoryStream(data), "r.bin");
        using (var reader = zip.Entries[0].OpenReader())
        {
            var ms = new MemoryStream();
            reader.CopyTo(ms);
            Assert.Equal(data, ms.ToArray());
        }
        // the reader let go of the archive: it can be changed
        zip.Entries[0].Remove();
        Assert.Empty(zip.Entries);
    }

    [Fact]
    public void ExtractOneEntry()
    {
        string file = MakeFile("in/a.txt", "alpha");
        Directory.CreateDirectory(P("in/folder"));
        var zip = new C1ZipFile(P("a.zip"), true);
        // The source file is read-only, so the checks below can see that the attribute and the
        // given date carry over on extraction.
        File.SetAttributes(file, FileAttributes.ReadOnly);
        zip.Entries.Add(file, "a.txt", Date);
        // Adding a folder path makes a folder entry, which Extract turns back into a folder.
        zip.Entries.Add(P("in/folder"), "folder");
        Directory.CreateDirectory(P("out"));

        zip.Entries[0].Extract(P("out/x.txt"));
        Assert.Equal("alpha", File.ReadAllText(P("out/x.txt")));
        Assert.Equal(Date, File.GetLastWriteTime(P("out/x.txt")));
        Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(P("out/x.txt")));
        zip.Entries.Extract(0, P("out/y.txt"));
        zip.Entries.Extract("a.txt", P("out/z.txt"));
        // Without a destination the entry is written beside the archive, under its own name.
        zip.Entries.Extract("a.txt");
        Assert.Equal("alpha", File.ReadAllText(P("a.txt")));
        zip.Entries.Extract(1, P("out/folder"));
        Assert.True(Directory.Exists(P("out/folder")));
        // An unknown name throws IndexOutOfRangeException, and Extract does not create a missing
        // target folder.
        Assert.Throws<IndexOutOfRangeException>(() => zip.Entries.Extract("nothing.txt", P("out/n.txt")));
        Assert.Throws<DirectoryNotFoundException>(() => zip.Entries.Extract(0, P("nowhere/n.txt")));
    }

    [Fact]
    public void Extract_ReadOnlyDestinationRefusedUnlessAllowed()
    {
        var zip = new C1ZipFile(P("a.zip"), true);
        zip.Entries.Add(new MemoryStream(Encoding.ASCII.GetBytes("new")), "a.txt");
        File.WriteAllText(P("dest.txt"), "old");
        File.SetAttributes(P("dest.txt"), FileAttributes.ReadOnly);

        // Without OverwriteReadOnly the read-only file is refused and left unchanged.
        Assert.Throws<UnauthorizedAccessException>(() => zip.Entries[0].Extract(P("dest.txt")));
        Assert.Equal("old", File.ReadAllText(P("dest.txt")));
        zip.OverwriteReadOnly = true;
        zip.Entries[0].Extract(P("dest.txt"));
        Assert.Equal("new", File.ReadAllText(P("dest.txt")));
    }

    [Fact]
    public void ExtractFolder()
    {
        MakeFile("tree/a.txt", "a");
        MakeFile("tree/sub/deep/b.txt", "b");
        Directory.CreateDirectory(P("tree/sub/empty"));
        var zip = new C1ZipFile(P("a.zip"), true);
        zip.Entries.AddFolder(P("tree"));
        zip.Entries.ExtractFolder(P("out"));
        Assert.Equal("a", File.ReadAllText(P("out/a.txt")));
        Assert.Equal("b", File.ReadAllText(P("out/sub/deep/b.txt")));
        Assert.True(Directory.Exists(P("out/sub/empty")));

        // an empty path extracts into the current folder
        string cwd = Directory.GetCurrentDirectory();
        // The current folder is process-wide, so the test restores it in finally.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(P("cwd")).FullName);
        try
        {
            zip.Entries.ExtractFolder("");
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
        Assert.Equal("a", File.ReadAllText(P("cwd/a.txt")));
        Assert.Equal("b", File.ReadAllText(P("cwd/sub/deep/b.txt")));
    }

    [Fact]
    public void ExtractFolder_RefusesEntryOutsideTarget()
    {
        // ZipArchive writes the "../" name as given, so the library meets an entry that would land
        // one level above out.
        string path = MakeForeignArchive("evil.zip", "../evil.txt");
        var zip = new C1ZipFile(path);
        var e = Assert.Throws<ZipFileException>(() => zip.Entries.ExtractFolder(P("out")));
        Assert.Contains("outside", e.Message);
        Assert.False(File.Exists(P("evil.txt")));
    }

    [Fact]
    public void RemoveEntries()
    {
        var zip = new C1ZipFile(P("a.zip"), true);
        // Entries e0 to e7 each hold "entry " followed by their index.
        for (int i = 0; i < 8; i++)
            zip.Entries.Add(new MemoryStream(Encoding.ASCII.GetBytes("entry " + i)), "e" + i);
        zip.Entries["e7"].Remove();
        zip.Entries.Remove(0);
        zip.Entries.Remove("e3");
        // Removing by an array of names skips the missing one, while a single missing name throws
        // below. Trace: after e7, index 0 and e3 are removed, and removing e1 leaves e2, e4, e5,
        // e6.
        zip.Entries.Remove(new[] { "e1", "nothing" });
        Assert.Equal(new[] { "e2", "e4", "e5", "e6" }, zip.Entries.Select(e => e.FileName));
        Assert.Throws<IndexOutOfRangeException>(() => zip.Entries.Remove("e9"));

        // duplicates are removed once, out-of-range indexes are skipped
        zip.Entries.Remove(new[] { 2, 0, 2, 9, -1 });
        // Indexes 0 and 2 of e2, e4, e5, e6 remove e2 and e5, leaving e4 and e6; reopening checks
        // that result on disk rather than in memory.
        zip = new C1ZipFile(P("a.zip"));
        Assert.Equal(new[] { "e4", "e6" }, zip.Entries.Select(e => e.FileName));
        Assert.Equal(new[] { "entry 4", "entry 6" }, zip.Entries.Select(Text));
        using (var za = ZipFile.OpenRead(P("a.zip")))
            Assert.Equal(2, za.Entries.Count);
    }

    [Fact]
    public void Comments()
    {
        var zip = new C1ZipFile(P("a.zip"), true);
        zip.Entries.Add(new MemoryStream(new byte[] { 1 }), "a.bin");
        zip.Comment = "archive comment";
        zip.Entries[0].Comment = "entry comment";
        // A fresh instance rereads both comments from the file.
        zip = new C1ZipFile(P("a.zip"));
        Assert.Equal("archive comment", zip.Comment);
        Assert.Equal("entry comment", zip.Entries[0].Comment);
        using (var za = ZipFile.OpenRead(P("a.zip")))
        {
            Assert.Equal("archive comment", za.Comment);
            Assert.Equal("entry comment", za.Entries[0].Comment);
        }
    }

    [Fact]
    public void PasswordEncryptsAndDecrypts()
    {
        string file = MakeFile("secret.txt", string.Concat(Enumerable.Repeat("secret ", 100)));
        var zip = new C1ZipFile(P("a.zip"), true);
        zip.Password = "pw";
        zip.Entries.Add(file);
        // Password applies to entries added while it is set; after it is set to null the next
        // entry is plain.
        zip.Password = null;
        zip.Entries.Add(new MemoryStream(new byte[] { 1 }), "plain.bin");

        var entry = zip.Entries[0];
        Assert.True(entry.IsEncrypted);
        Assert.False(zip.Entries[1].IsEncrypted);
        // An unencrypted entry passes CheckPassword whatever the password.
        Assert.True(zip.Entries[1].CheckPassword());
        // With no password set, an encrypted entry cannot be opened.
        Assert.Throws<ZipFileException>(() => entry.OpenReader());
        zip.Password = "wrong";
        Assert.False(entry.CheckPassword());
        var e = Assert.Throws<ZipFileException>(() => entry.Extract(P("out.txt")));
        // Extract wraps the password failure, so its message is in InnerException.
        Assert.Contains("Invalid password", e.InnerException.Message);

        zip.Password = "pw";
        Assert.True(entry.CheckPassword());
        // With the right password the entry passes the CRC check too.
        Assert.True(entry.CheckCRC32());
        entry.Extract(P("out.txt"));
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(P("out.txt")));

        // a standard zip tool opens the encrypted entry with the password
        var unzip = Process.Start(new ProcessStartInfo("unzip", "-P pw -t " + P("a.zip")) { RedirectStandardOutput = true });
        // unzip -t tests every entry with the password; if the exit code is nonzero, its output
        // becomes the failure message.
        string output = unzip.StandardOutput.ReadToEnd();
        unzip.WaitForExit();
        Assert.True(unzip.ExitCode == 0, output);
    }

    [Fact]
    public void CheckCRC32FindsDamage()
    {
        string path = MakeForeignArchive("f.zip", "stored.txt", "deflated.txt");
        var zip = new C1ZipFile(path);
        Assert.True(zip.Entries[0].CheckCRC32());
        Assert.True(zip.Entries[1].CheckCRC32());

        byte[] bytes = File.ReadAllBytes(path);
        // 30 is the fixed part of a local header and the name follows it; with the empty extra
        // field this offset takes for granted, +5 lands inside the first entry's data.
        bytes[30 + "stored.txt".Length + 5] ^= 0x55; // a byte of the stored data
        File.WriteAllBytes(path, bytes);
        zip = new C1ZipFile(path);
        Assert.False(zip.Entries[0].CheckCRC32());

        // damaged compressed data fails as ZStreamException
        var damaged = new MemoryStream();
        using (var za = new ZipArchive(damaged, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(za.CreateEntry("d.bin").Open()))
                w.Write("some text to deflate");
        byte[] raw = damaged.ToArray();
        // Bytes 28 and 29 of a local header hold the extra field length, so this index is the
        // first byte of the compressed data.
        raw[30 + "d.bin".Length + BitConverter.ToUInt16(raw, 28)] = 0xFF; // invalid block type
        zip.Open(new MemoryStream(raw));
        // The failure comes through as ZStreamException, not as the platform's
        // InvalidDataException.
        Assert.Throws<ZStreamException>(() => zip.Entries[0].CheckCRC32());
    }

    [Fact]
    public void ProgressAndCancel()
    {
        var zip = new C1ZipFile(P("a.zip"), true);
        zip.CompressionLevel = CompressionLevelEnum.NoCompression;
        long seen = 0;
        int events = 0;
        // The handler counts events and keeps the last position reported.
        zip.Progress += (s, e) => { events++; seen = e.PositionLong; };
        var data = new byte[600000];
        zip.Entries.Add(new MemoryStream(data), "big.bin");
        // Adding 600000 uncompressed bytes raises exactly four events, the last at the full
        // length.
        Assert.Equal(4, events);
        Assert.Equal(data.Length, seen);
        events = 0;
        zip.Entries[0].Extract(P("big.bin"));
        Assert.True(events > 1);
        Assert.Equal(data.Length, seen);

        // cancel after the first chunk: no entry, no partial file
        zip.Progress += (s, e) => { if (e.PositionLong > 0) e.Cancel = true; };
        // Handlers accumulate, so the canceling handler above runs beside the counter and cancels
        // at the first positive position.
        long length = new FileInfo(P("a.zip")).Length;
        zip.Entries.Add(new MemoryStream(data), "cancelled.bin");
        Assert.Single(zip.Entries);
        // A cancelled add leaves neither an entry nor any change in the archive's length.
        Assert.Equal(length, new FileInfo(P("a.zip")).Length);
        zip.Entries[0].Extract(P("partial.bin"));
        // A cancelled extract leaves no file at the target.
        Assert.False(File.Exists(P("partial.bin")));
    }

    [Fact]
    public void BatchMode()
    {
        using (var zip = new C1ZipFile(P("a.zip"), true))
        {
            zip.OpenBatch();
            for (int i = 0; i < 3; i++)
                zip.Entries.Add(new MemoryStream(Encoding.ASCII.GetBytes("b" + i)), "b" + i);
            zip.Entries.Remove(1);
            // Within the batch, the entry written after the removal is already readable at its new
            // index.
            Assert.Equal("b2", Text(zip.Entries[1]));
            zip.CloseBatch();
            // This batch is never closed, yet disposing the archive still keeps the comment, as
            // the reopened file shows.
            zip.OpenBatch();
            zip.Comment = "batch";
        }
        var reopened = new C1ZipFile(P("a.zip"));
        Assert.Equal(new[] { "b0", "b2" }, reopened.Entries.Select(e => e.FileName));
        Assert.Equal("batch", reopened.Comment);
    }

    [Fact]
    public void IsZipFile()
    {
        // Only the file the constructor creates is needed; the instance itself is discarded.
        new C1ZipFile(P("a.zip"), true);
        MakeFile("text.txt", "not a zip archive, just some text");
        Assert.True(C1ZipFile.IsZipFile(P("a.zip")));
        Assert.False(C1ZipFile.IsZipFile(P("text.txt")));
        Assert.False(C1ZipFile.IsZipFile(P("missing.zip")));
        // Unlike Open, IsZipFile does not create a missing file.
        Assert.False(File.Exists(P("missing.zip")));

        var stream = new MemoryStream(File.ReadAllBytes(P("a.zip")));
        Assert.True(C1ZipFile.IsZipFile(stream));
        // The stream is left open after the check.
        Assert.True(stream.CanRead);
        Assert.False(C1ZipFile.IsZipFile(new MemoryStream(new byte[100])));
        // Zero bytes and an unseekable decompression stream both give false rather than an
        // exception.
        Assert.False(C1ZipFile.IsZipFile(new DeflateStream(new MemoryStream(), CompressionMode.Decompress)));
    }

    [Fact]
    public void NameEncoding()
    {
        var zip = new C1ZipFile(P("utf8.zip"), true);
        // With UTF-8 names and comment, ZipArchive reads them back exactly.
        zip.UseUtf8Encoding = true;
        zip.Entries.Add(new MemoryStream(new byte[] { 1 }), "grüße.txt");
        zip.Comment = "straße";
        using (var za = ZipFile.OpenRead(P("utf8.zip")))
        {
            Assert.Equal("grüße.txt", za.Entries[0].FullName);
            Assert.Equal("straße", za.Comment);
        }

        // ZipEncoding.Encoding is static and shared by all archives, so it is reset in finally; in
        // Latin-1 "ü" is the single byte 0xFC.
        ZipEncoding.Encoding = Encoding.Latin1;
        try
        {
            zip = new C1ZipFile(P("latin1.zip"), true);
            zip.Entries.Add(new MemoryStream(new byte[] { 1 }), "ü.txt");
            Assert.Contains((byte)0xFC, File.ReadAllBytes(P("latin1.zip")));
            Assert.Equal("ü.txt", new C1ZipFile(P("latin1.zip")).Entries[0].FileName);
        }
        finally
        {
            ZipEncoding.Encoding = null;
        }
        // Setting it to null restores the UTF-8 default.
        Assert.Equal(Encoding.UTF8, ZipEncoding.Encoding);
    }

    [Fact]
    public void Zip64RecordsWrittenBackForManyEntries()
    {
        string path = P("many.zip");
        using (var za = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // 65535 entries fill the 16-bit entry count of the end record; the patched read below
            // depends on the Zip64 records ZipArchive writes for this file.
            for (int i = 0; i < 65535; i++)
                za.CreateEntry("e" + i, CompressionLevel.NoCompression);
        }
        // a directory offset of 0xffffffff in the end record sends the reader to the Zip64 record
        byte[] patched = File.ReadAllBytes(path);
        // The directory offset sits 6 bytes before the end of an end record with no comment.
        BitConverter.GetBytes(uint.MaxValue).CopyTo(patched, patched.Length - 6);
        File.WriteAllBytes(P("patched.zip"), patched);
        Assert.Equal(65535, new C1ZipFile(P("patched.zip")).Entries.Count);

        var zip = new C1ZipFile(path);
        Assert.Equal(65535, zip.Entries.Count);
        // The 65536th entry no longer fits in 16 bits, so the library must write Zip64 records
        // back.
        zip.Entries.Add(new MemoryStream(Encoding.ASCII.GetBytes("last")), "last.txt");

        byte[] bytes = File.ReadAllBytes(path);
        // Counting from the end: 22 bytes of end record, 20 of Zip64 locator and 56 of Zip64 end
        // record, whose signature is checked.
        byte[] tail = bytes.Skip(bytes.Length - 22 - 20 - 56).Take(4).ToArray();
        Assert.Equal(new byte[] { 0x50, 0x4B, 0x06, 0x06 }, tail);
        Assert.Equal(65536, new C1ZipFile(path).Entries.Count);
        using (var za = ZipFile.OpenRead(path))
        {
            Assert.Equal(65536, za.Entries.Count);
            Assert.Equal("last", new StreamReader(za.GetEntry("last.txt").Open()).ReadToEnd());
        }
    }
}

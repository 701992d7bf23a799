/*
 * Reads, creates and rewrites a Zip archive held in a file or in a stream the caller supplies.
 * Every operation opens the archive through OpenFileStream. That method finds the end record by
 * scanning backwards, loads the central directory and returns either a new FileStream or the
 * shared BatchStream. CloseStream then closes it only when no batch stream is open. Edits truncate
 * the archive at the central directory offset, move entry bodies, and finish with WriteArchive,
 * which writes fresh central headers, optional Zip64 records and the end record. Extraction reads
 * through OpenEntryReader, and copies raise the cancellable Progress event.
 */
using System;
using System.Text;
using System.IO;

namespace C1.C1Zip
{
    /// <summary>
    /// Represents .Zip files (read, write, and update operations).
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>C1ZipFile</b> allows WPF applications to read and write Zip files in .Zip format.
    /// </para>
    /// </remarks>
    public class C1ZipFile : IDisposable
    {
        /// <summary>
        /// Total bytes of all central headers. WriteBodies sums it and the end records carry it; on
        /// open it is read back from the end record.
        /// </summary>
        internal uint  CentralDirectorySize;
        /// <summary>
        /// Offset of the first central header relative to _baseOffs. Edits truncate the archive
        /// here before WriteArchive rewrites the directory, and a stored value of 0xffffffff makes
        /// ReadCentralDirectory follow the Zip64 records.
        /// </summary>
        internal long       CentralDirectoryOffset;
        /// <summary>
        /// Added to every stored offset to get a stream position; Close and ReadCentralDirectory
        /// both reset it to zero, so stored offsets are used as absolute positions.
        /// </summary>
        internal uint  _baseOffs;
        /// <summary>
        /// Set by OpenFileStream only after the directory was read, and by Create(string); it stays
        /// empty for stream-based archives, which is why operations also accept an open
        /// BatchStream.
        /// </summary>
        internal string     ArchivePath;
        internal string     CommentText;
        internal string     EncryptionPassword;
        /// <summary>
        /// These three flags are checked by ExtractEntry before it replaces an existing file
        /// carrying the matching attribute.
        /// </summary>
        internal bool       AllowOverwriteReadOnly;
        internal bool       AllowOverwriteHidden;
        internal bool       AllowOverwriteSystem;
        internal CompressionLevelEnum CompressionSetting = CompressionLevelEnum.DefaultCompression;
        /// <summary>
        /// In-memory entry list; ReadEntries rebuilds it on every directory read, so entry objects
        /// held from before an operation may be replaced.
        /// </summary>
        internal C1ZipEntryCollection EntryCollection;
        /// <summary>
        /// When non-null, OpenFileStream returns this stream instead of opening the file and
        /// CloseStream leaves it open, so a series of operations shares one handle until
        /// CloseBatch.
        /// </summary>
        internal Stream BatchStream;
        /// <summary>
        /// AddStream passes useMemory true for input shorter than this; for example a 100 KB stream
        /// is below 524288 bytes, a 2 MB stream is not.
        /// </summary>
        internal int MemoryThresholdBytes = 0x00080000; // 0.5 MB
        internal string TempPath = null;
        /// <summary>
        /// Raised by CopyWithProgress once before a copy and again after every chunk; a handler
        /// that sets Cancel stops the copy.
        /// </summary>
        public event ZipProgressEventHandler Progress;
        internal const int DefaultBufferSize = 0x040000; // 256KB
        /// <summary>
        /// Per-instance buffer shared by CopyWithProgress and DeleteRangeFromStream; its length is
        /// the chunk size both use.
        /// </summary>
        internal byte[] CopyBuffer = new byte[DefaultBufferSize];
        /// <summary>
        /// Searched for by SearchBackSignature and written by WriteBackZip32.
        /// </summary>
        internal static byte[] EndRecordSignature = new byte[] { 0x50, 0x4B, 0x05, 0x06 };
        /// <summary>
        /// Starts the Zip64 end record that WriteBackZip64 writes and ReadCentralDirectory checks.
        /// </summary>
        internal static byte[] Zip64EndRecordSignature = new byte[] { 0x50, 0x4B, 0x06, 0x06 };
        /// <summary>
        /// Starts the 20-byte Zip64 locator that sits directly before the end record.
        /// </summary>
        internal static byte[] Zip64LocatorSignature = new byte[] { 0x50, 0x4B, 0x06, 0x07 };
        /// <summary>
        /// The end record has a 22-byte fixed part followed by a comment whose length is a 16-bit
        /// field, so it must start within the last 65535 + 22 = 65557 bytes.
        /// </summary>
        internal const int BackSearchVicinity = 0xffff + 22; // instead of 0x10000
        /// <summary>
        /// Fixed part of the end record: 4 signature bytes, four 2-byte counters, two 4-byte fields
        /// and a 2-byte comment length, 4 + 8 + 8 + 2 = 22; an archive with no entries and no
        /// comment is exactly this long.
        /// </summary>
        internal const int EndRecordMinSize = 22;
        internal const char DirectorySeparator = '/';

        // Error messages:
        internal const string SizeUncompressedTooLargeMessage = "Size is too large to be represented as an Int32, use SizeUncompressedLong instead.";
        internal const string SizeCompressedTooLargeMessage = "Size is too large to be represented as an Int32, use SizeCompressedLong instead.";
        internal const string LengthTooLargeMessage = "Length is too large to be represented as an Int32, use LengthLong instead.";
        internal const string PositionTooLargeMessage = "Position is too large to be represented as an Int32, use PositionLong instead.";

        /// <summary>
        /// Initializes a new instance of the <see cref="C1ZipFile"/> class.
        /// </summary>
        public C1ZipFile()
        {
            // Empty strings rather than null, so FileName, Comment and Password never return null;
            // Close restores the same values.
            ArchivePath = string.Empty;
            CommentText = string.Empty;
            EncryptionPassword = string.Empty;
            // The collection is handed this archive; ReadEntries fills it whenever a directory is
            // read.
            EntryCollection = new C1ZipEntryCollection(this);
            MemoryThreshold = 0x00080000; // 512KB = 0.5MB
            TempFileName = null;
            BatchStream = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1ZipFile"/> class and optionally opens specified Zip file.
        /// </summary>
        /// <param name="fileName">Zip file name.</param>
        /// <param name="create">true to create new Zip file; false to open existing.</param>
        public C1ZipFile(string fileName, bool create) : this()
            {
            // Open(string) itself creates the file when it doesn't exist, so create = false still
            // produces an archive for a missing path.
            if (create)
                Create(fileName);
            else Open(fileName);
            }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1ZipFile"/> class and optionally opens specified Zip file.
        /// </summary>
        /// <param name="fileName">Zip file name.</param>
        public C1ZipFile(string fileName) : this(fileName, false)
            {
            }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1ZipFile"/> class and opens specified stream of a Zip file or creates an empty Zip in the specified stream.
        /// </summary>
        /// <param name="stream">A stream for the Zip file.</param>
        /// <param name="create">true to create new Zip file; false to open existing.</param>
        public C1ZipFile(Stream stream, bool create) : this()
        {
            // Either way the stream becomes the batch stream, so disposing this object closes the
            // caller's stream.
            if (create)
                Create(stream);
            else Open(stream);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1ZipFile"/> class and opens specified stream of a Zip file.
        /// </summary>
        /// <param name="stream">A stream for the Zip file.</param>
        public C1ZipFile(Stream stream) : this(stream, false)
        {
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        void IDisposable.Dispose()
		    {
            // Only the batch stream holds a handle between calls; every other operation closes its
            // stream before returning.
            CloseBatch();
		    }

        /// <summary>
        /// Opens a Zip file by specified name.
        /// If the specified file doesn't exist, creates an empty Zip file with the specified file name.
        /// </summary>
        /// <param name="fileName">Zip file name.</param>
		    public void Open(string fileName)
            {
            // A missing file yields a new empty archive instead of an error; IsZipFile checks
            // existence first for this reason.
            if (!File.Exists(fileName))
                {
                Create(fileName);
                return;
                }

            Stream st = null;
            try
                {
                // Read mode with the directory: loads comment and entries and sets ArchivePath;
                // the finally block then closes the file unless a batch stream was returned.
                st = OpenFileStream(fileName, true, true);
                }
            finally
                {
                CloseStream(st);
                }
            }

        /// <summary>
        /// Creates a new Zip file with the specified name.
        /// </summary>
        /// <param name="fileName">Zip file name.</param>
        public void Create(string fileName)
            {
            // Close clears entries and comment, so the new file holds only the 22-byte end record
            // with offset 0, count 0 and no comment.
            Close();
            using (FileStream fs = new FileStream(fileName, System.IO.FileMode.Create))
                {
                WriteArchive(fs);
                }

            // Set only after the write succeeded, so a failed create leaves FileName empty.
            ArchivePath = fileName;
            }

        /// <summary>
        /// Opens the Zip file from the specified stream.
        /// </summary>
        /// <param name="stream">A stream for the Zip file.</param>
        public void Open(Stream stream)
            {
            Close();
            // Closes any earlier batch stream, including a stream a caller passed in before.
            CloseBatch();
            // The directory is read before the stream is adopted; if reading throws, BatchStream
            // stays null and the new stream is not closed.
            ReadCentralDirectory(stream, true);
            BatchStream = stream;
            }

        /// <summary>
        /// Creates an empty Zip file in the specified stream.
        /// </summary>
        /// <param name="stream">A stream for the Zip file.</param>
        public void Create(Stream stream)
            {
            Close();
            CloseBatch();
            // The empty end record is written at the stream's current position, which becomes the
            // directory offset.
            WriteArchive(stream);
            BatchStream = stream;
            }

        /// <summary>
        /// Closes the current Zip file.
        /// </summary>
        public void Close()
            {
            // Only in-memory state is reset; an open BatchStream stays open and later operations
            // keep using it.
            CentralDirectorySize = 0;
            CentralDirectoryOffset = 0;
            _baseOffs = 0;
            ArchivePath = string.Empty;
            CommentText = string.Empty;
            EncryptionPassword = string.Empty;
            EntryCollection.Clear();
            }

        /// <summary>
        /// Updates the entries/properties of the Zip file.
        /// </summary>
        /// <remarks>
        /// Call this function to update the properties and entry contents of a Zip file 
        /// that has been updated by another process. 
        /// In other words, use this function to update the Zip file about changes 
        /// made outside of C1ZipFile.
        /// Do not call this function to add, update, or extract Zip file entries.
        /// Instead, use one or more of the following:
        /// <see cref="C1ZipEntryCollection.Add(string)"/> method,
        /// <see cref="C1ZipEntryCollection.Add(string, string, DateTime)"/> method,
        /// <see cref="C1ZipEntryCollection.RemoveAt(int)"/> method,
        /// <see cref="C1ZipEntryCollection.RemoveAll()"/> method,
        /// <see cref="C1ZipEntryCollection.Remove(string)"/> method,
        /// <see cref="C1ZipEntryCollection.Remove(C1ZipEntry)"/> method,
        /// <see cref="C1ZipEntryCollection.Remove(C1ZipEntryCollection)"/> method.
        /// These methods and functions automatically update the Zip file.
        /// </remarks>
        public void Refresh()
            {
            // With a batch stream open (always so for an archive in a stream), that stream is
            // re-read rather than the named file.
            if (BatchStream != null) ReadCentralDirectory(BatchStream, true);
            else Open(this.ArchivePath);
            }

        /// <summary>
        /// Gets a Zip file name.
        /// </summary>
        /// <value>A Zip file name.</value>
        public string FileName { get { return ArchivePath; } }

        /// <summary>
        /// Gets or sets encryption password.
        /// </summary>
        /// <value>Returns the password used for encryption when the <see cref="C1ZipFile"/> object adds files to the archive. 
        /// Returns the password used for decryption when the <see cref="C1ZipFile"/> object reads the encrypted files from the archive.</value>
        /// <remarks>
        /// To extract or update entries:
        /// - Set the property to the correct value
        /// - Call the function.
        /// To extract, add, delete, or update entries, create a new C1ZipFile object or call the <see cref="Close"/> method to close the existing C1ZipFile object and the archive file. 
        /// Before making these function calls on encrypted Zip files, set the <b>Password</b> property.
        /// </remarks>
        public string Password
            {
            get { return EncryptionPassword; }
            // Null is stored as empty so OpenEntryReader can test Length without a null check.
            set { EncryptionPassword = (value == null) ? string.Empty : value; }
            }

        /// <summary>
        /// Gets or sets a Zip file comment.
        /// </summary>
        /// <value>The comment field of a Zip archive.</value>
        public string Comment
            {
            get { return CommentText; }
            set
                {
                Stream strm = null;
                try 
                    {
                    // Opening re-reads the directory, so the rewrite starts from the archive's
                    // current entries.
                    strm = OpenFileStream(this.FileName);
                    // Cuts off the old central directory and end record while keeping every entry
                    // body before them.
                    strm.SetLength(_baseOffs + CentralDirectoryOffset);

                    if (value == null) value = string.Empty;
                    // The new comment is stored only after the archive opened successfully.
                    CommentText = value;
                    
                    // The encoded comment and its byte length go into the end record written last.
                    WriteArchive(strm);
                    }
                finally 
                    {
                    CloseStream(strm);
                    }
                }
            }

        /// <summary>
        /// Gets or sets compression lever.
        /// </summary>
        /// <value>Compression level: one of <see cref="CompressionLevelEnum"/> values.</value>
        public CompressionLevelEnum CompressionLevel
            {
            get { return CompressionSetting; }
            set { CompressionSetting = value; }
            }

        /// <summary>
        /// Gets a <see cref="C1ZipEntryCollection"/> object containing entries in a Zip file.
        /// </summary>
        public C1ZipEntryCollection Entries 
            { 
            get { return EntryCollection; } 
            }

        /// <summary>
        /// Determines whether the specified file is a valid Zip archive.
        /// </summary>
        /// <param name="fileName">The path of the file to check.</param>
        /// <returns>true if the file is a valid Zip archive; otherwise false.</returns>
        public static bool IsZipFile(string fileName)
            {
            // Open would create a missing file and report success, so existence is checked first.
            if (!File.Exists(fileName)) return false;
            try
                {
                // A fresh object keeps the check from changing this or any other archive's state.
                var zip = new C1ZipFile();
                zip.Open(fileName); // if 'Open' fails, not a valid Zip file
                return true;
                }
            catch // throws if not a zip file
                {
                return false;
                }
            }

        /// <summary>
        /// Determines whether the specified stream contains a valid Zip archive.
        /// </summary>
        /// <param name="stream">The stream to check.</param>
        /// <remarks>The position within the current stream is advanced by the number of stream read.</remarks>
        /// <returns>true if the stream is a valid Zip archive; otherwise false.</returns>
        public static bool IsZipFile(Stream stream)
            {
            // Fewer than 22 bytes can't hold an end record, and seeking is needed because that
            // record is searched from the end.
            if (stream == null || !stream.CanSeek || stream.Length < EndRecordMinSize) return false;
            long pos = stream.Position;
            try
                {
                var zip = new C1ZipFile();
                // The temporary object adopts the stream as its batch stream but is never
                // disposed, so the caller's stream is not closed.
                zip.Open(stream);
                return true;
                }
            catch // throws if not a zip file
                {
                return false;
                }
            finally
                {
                // The caller's position is restored whether or not the stream held an archive.
                stream.Position = pos;
                }
            }

        /// <summary>
        /// Gets or sets a value indicating whether the files with read-only attribute can be overwritten.
        /// </summary>
        public bool OverwriteReadOnly
            {
            get { return AllowOverwriteReadOnly; }
            set { AllowOverwriteReadOnly = value; }
            }

        /// <summary>
        /// Gets or sets a value indicating whether the files with hidden attribute can be overwritten.
        /// </summary>
        public bool OverwriteHidden
            {
            get { return AllowOverwriteHidden; }
            set { AllowOverwriteHidden = value; }
            }

        /// <summary>
        /// Gets or sets a value indicating whether the files with system attribute can be overwritten.
        /// </summary>
        public bool OverwriteSystem
            {
            get { return AllowOverwriteSystem; }
            set { AllowOverwriteSystem = value; }
            }

        /// <summary>
        /// Gets or sets a value indicating whether file names and comments in the zip file should use UTF8 encoding.
        /// </summary>
        public bool UseUtf8Encoding
            {
            get { return _useUtf8Encoding; }
            set { _useUtf8Encoding = value; }
            }
        internal bool _useUtf8Encoding = false;

        /// <summary>
        /// Gets text encoding for the current <see cref="UseUtf8Encoding"/> setting.
        /// </summary>
        internal Encoding EntryEncoding
            {
            // When false, names and comments use the process-wide ZipEncoding.Encoding, which is
            // UTF-8 unless changed.
            get { return UseUtf8Encoding ? Encoding.UTF8 : ZipEncoding.Encoding; }
            }

        /// <summary>
        /// Opens the batch stream for adding, reading, or updating entries.
        /// </summary>
        /// <remarks>
        /// Call this method to open the zip file that you intend to modify with several operations (such as adding one or more files). 
        /// The call requires that none of the entries in the zipfile is encrypted.
        /// </remarks>
        public void OpenBatch()
            {
            // flush, if opened
            CloseBatch();

            // open batch stream
            BatchStream = OpenFileStream(this.FileName);
            }

        /// <summary>
        /// Closes the batch stream, if opened.
        /// Call this method to clean up the batch stream (when not using using(zip){} syntax).
        /// </summary>
        public void CloseBatch()
            {
            // Closes the stream even when it was supplied by the caller through Open(Stream) or
            // Create(Stream).
            if (BatchStream != null)
                {
                BatchStream.Close();
                // Clearing the field makes the next OpenFileStream open the named file again.
                BatchStream = null;
                }
            }

        /// <summary>
        /// Gets or sets the number of bytes a stream can grow to before it is backed by a file, default is 524288 (bytes).
        /// </summary>
        public int MemoryThreshold
            {
            get { return MemoryThresholdBytes; }
            set { MemoryThresholdBytes = value; }
            }

        /// <summary>
        /// Gets or sets temporary file name, when memory threshold is exceeded, default is null.
        /// </summary>
        public string TempFileName
            {
            get { return TempPath; }
            set { TempPath = value; }
            }

        #region ** implementation

        /// <summary>
        /// Matches BitConverter.ToString output, which renders bytes as uppercase hex pairs joined
        /// by hyphens.
        /// </summary>
        const string IS_ZIP = "50-4B-03-04";
        const int IS_ZIP_BYTES = 4;
        /// <summary>
        /// Checks only the first four bytes of the file; a missing file throws instead of returning
        /// false.
        /// </summary>
        internal static bool HasZipSignature(string fileName)
            {
            if (!File.Exists(fileName)) throw new FileNotFoundException("File not found.", fileName);
            using (FileStream fs = new FileStream(fileName,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite))
                {
                // Files shorter than the signature can't match.
                if (fs.Length < IS_ZIP_BYTES) return false;
                byte[] buf = new byte[IS_ZIP_BYTES];
                int cbRead = IS_ZIP_BYTES;
                int offs = 0;
                // Read may return fewer bytes than asked, so it repeats until all four are in.
                while (cbRead > 0)
                    {
                    int c = fs.Read(buf, offs, cbRead);
                    cbRead -= c;
                    offs += c;
                    }
                // convert to string, compare
                string s = BitConverter.ToString(buf);
                if (s == IS_ZIP)
                    return true;
                else return false;
                }
            }

        /// <summary>
        /// A file is streamed through AddStream under the given entry name, a folder becomes an
        /// entry with no data, and any other path throws.
        /// </summary>
        internal void AddFile(string fileName, string entryFileName, DateTime dt)
            {
            // validate
            if (File.Exists(fileName))
                {
                // ReadWrite sharing lets a file still open for writing in another process be
                // added.
                using (FileStream fs = new FileStream(fileName,
                            System.IO.FileMode.Open, System.IO.FileAccess.Read,
                            System.IO.FileShare.ReadWrite))
                    AddStream(fs, entryFileName, dt);
                }
            else if (System.IO.Directory.Exists(fileName))
                {
                // add just the folder
                Stream st = CreateEntryStream(fileName, entryFileName, dt, true);
                // Opened with useMemory true and closed without any data written, so nothing is
                // staged for a folder.
                st.Close();
                }
            else
                {
                throw new FileNotFoundException(String.Format(Localizer.Localize("File not found: '{0}'."), fileName));
                }
            }

        internal void AddStream(Stream ins, string entryFileName, DateTime dt)
            {
            // An archive counts as open when it has a file name or a batch stream; stream-based
            // archives have only the latter.
            if (false == (FileName != null && FileName.Length > 0))
                {
                if (false == (BatchStream is Stream))
                    throw new ArgumentException(Localizer.Localize("Zip file is not open."));
                }

            string fileName = null; // full
            if (ins is FileStream)
                {
                FileStream fs = (FileStream)ins;
                try
                    {
                    // Any exception from reading Name is ignored and fileName stays null, so the
                    // entry is added without a source path.
                    fileName = fs.Name;
                    }
                catch
                    {
                    }
                }

            // intermediate storage; use memory stream for smaller files
            bool useMemory = ins.Length < MemoryThresholdBytes;
            // The Length check needs a seekable input; the entry stream is disposed by using even
            // when the copy is cancelled.
            using (Stream outs = CreateEntryStream(fileName, entryFileName, dt, useMemory))
                {
                // Int64.MaxValue means copy until the input runs out; CopyWithProgress then
                // reports ins.Length - ins.Position as the length.
                long cbMax = Int64.MaxValue;

                // On cancel, Finish is called on the entry stream before disposal;
                // CreateEntryStream always returns an EntryWriteStream, so the cast holds.
                if (CopyWithProgress(outs, ins, cbMax, entryFileName) == false)
                    {
                    ((EntryWriteStream)outs).Finish();
                    }
                } // IDisposable
            }

        /// <summary>
        /// IndexOf returns -1 for an entry not in this archive, which RemoveEntryAt rejects as out
        /// of range.
        /// </summary>
        internal void RemoveEntry(C1ZipEntry entry)
            {
            this.RemoveEntryAt(this.EntryCollection.IndexOf(entry));
            }

        internal void RemoveEntryAt(int index)
            {
            if (false == (FileName != null && FileName.Length > 0))
                {
                if (false == (BatchStream is Stream))
                    throw new ArgumentException(Localizer.Localize("Zip file is not open."));
                }

            // The index is checked against the entries in memory before the file is opened.
            if (index < 0 || index >= Entries.Count)
                throw new IndexOutOfRangeException(Localizer.Localize("Invalid index or entry name."));

            Stream strm = null;
            try 
                {
                strm = OpenFileStream(this.FileName);
                // Drops the old directory and end record; DeleteRangeFromStream relies on the
                // stream ending exactly where entry bodies end.
                strm.SetLength(_baseOffs + CentralDirectoryOffset);

                // Copy remainder to fill hole
                long cbRemoved = DeleteRangeFromStream(strm, index);

                // The entry leaves the list only after its bytes are gone, since
                // DeleteRangeFromStream needs both its offset and the next entry's.
                this.EntryCollection.RemoveAt(index);

                // adjust locations of following entries
                for (int i = index; i < this.EntryCollection.Count; i++)
                    this.EntryCollection[i].LocalHeaderOffset -= cbRemoved;

                // Example: bodies at 0, 1000 and 2500 with the directory at 4000; removing index 1
                // moves 1500 bytes down to 1000, the last entry's offset drops to 1000 and
                // WriteBodies records the current position as the new directory offset.
                WriteArchive(strm);
                }
            finally 
                {
                // A batch stream stays open here; any other stream is closed.
                CloseStream(strm);
                }
            }

        /// <summary>
        /// Removes several entries with a single open and a single directory rewrite.
        /// </summary>
        internal void RemoveEntries(int[] indexArray)
            {
            // sort
            int[] ndx = (int[])indexArray.Clone();
            // Sorting lets removal run from the highest index down, so removing one entry never
            // shifts an index still waiting, and duplicates end up next to each other.
            Array.Sort(ndx);

            Stream strm = null;
            try 
                {
                strm = OpenFileStream(this.FileName);
                // Same truncation as in RemoveEntryAt: the stream must end where the entry bodies
                // end.
                strm.SetLength(_baseOffs + CentralDirectoryOffset);

                int indexLastProcessed = -1;
                for (int n = ndx.Length - 1; n >= 0; n--)
                {
                    int x = ndx[n];
                    // Out-of-range indexes are skipped here, whereas RemoveEntryAt throws for
                    // them.
                    if (x < 0 || x >= Entries.Count) continue;
                    // Example: [3, 1, 3] sorts to [1, 3, 3]; index 3 is removed once, the second 3
                    // is skipped, then index 1 is removed.
                    if (x == indexLastProcessed) continue; // duplicate entry

                    indexLastProcessed = x;
                    // Copy remainder to fill hole
                    long cbRemoved = DeleteRangeFromStream(strm, x);

                    this.EntryCollection.RemoveAt(x);

                    // adjust locations of following entries
                    for (int i = x; i < this.EntryCollection.Count; i++)
                        this.EntryCollection[i].LocalHeaderOffset -= cbRemoved;
                }

                // One directory is written after all removals.
                WriteArchive(strm);
                }
            finally 
                {
                CloseStream(strm);
                }
            }

        internal void ExtractEntry(int index, string fileName)
            {
            ExtractEntry(Entries[index], fileName);
            }

        /// <summary>
        /// Writes one entry to fileName, or creates a folder for a folder entry, after checking the
        /// destination and clearing permitted attributes on an existing file, then copies the
        /// entry's date and attributes onto the result.
        /// </summary>
        internal void ExtractEntry(C1ZipEntry entry, string fileName)
            {
            // validate
            string destFolder = Path.GetDirectoryName(fileName);
            // A bare file name has an empty folder part and is written relative to the current
            // directory.
            if (destFolder.Length > 0)
                {
                if (!System.IO.Directory.Exists(destFolder))
                    throw new DirectoryNotFoundException(Localizer.Localize("Invalid destination folder: ") + destFolder);
                }

            // A destination ending in a separator names only a folder, so the entry's own file
            // name is used: "C:\out\" with entry "docs/a.txt" becomes "C:\out\a.txt", since
            // GetFileName also splits on '/'.
            if (Path.GetFileName(fileName).Length == 0) 
                    fileName = Path.Combine(destFolder, Path.GetFileName(entry.FileName));


            if (File.Exists(fileName))
            {
                FileInfo fromInfo = new FileInfo(fileName);
                FileAttributes att = fromInfo.Attributes;

                bool isRD = (att & FileAttributes.ReadOnly) != 0;
                bool isH = (att & FileAttributes.Hidden) != 0;
                bool isS = (att & FileAttributes.System) != 0;

                // do not overwrite read-only files
                if (isRD && OverwriteReadOnly == false)
                    throw new UnauthorizedAccessException(Localizer.Localize("Cannot overwrite read-only file."));

                // do not overwrite hidden files
                if (isH && OverwriteHidden == false)
                    throw new UnauthorizedAccessException(Localizer.Localize("Cannot overwrite hidden file."));

                // do not overwrite system files
                if (isS && OverwriteSystem == false)
                    throw new UnauthorizedAccessException(Localizer.Localize("Cannot overwrite system file."));

                // Permitted attributes are cleared so FileMode.Create can replace the file; a
                // failure to change them is ignored.
                if (isRD)
                    att &= ~FileAttributes.ReadOnly;
                if (isH)
                    att &= ~FileAttributes.Hidden;
                if (isS)
                    att &= ~FileAttributes.System;

                // Attributes are written back only when something was cleared.
                if (fromInfo.Attributes != att)
                    {
                    try
                        {
                         fromInfo.Attributes = att;
                        }
                    catch
                        {
                        // suppress exception when user has no rights to change the attributes
                        }
                    }
                }

            // Folder entries create a folder and copy no data.
            if ((entry.Attributes & FileAttributes.Directory) != 0)
                {
                if (!System.IO.Directory.Exists(fileName))
                    System.IO.Directory.CreateDirectory(fileName);
                }
            else
                {
                Stream outs = null;
                Stream inStream = null;
                try
                    {
                    // FileMode.Create truncates an existing file or creates a new one.
                    outs = new FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    inStream = OpenEntryReader(entry);
                    // Copies at most the uncompressed size, and progress events carry the
                    // destination path as their name.
                    if (CopyWithProgress(outs, inStream, entry.SizeUncompressedLong, fileName) == false)
                        {
                        // user broke copy process, remove partial file
                        outs.Close();
                        File.Delete(fileName);
                        }

                    }
                finally
                    {
                    // Both streams are closed whether the copy finished, was cancelled or threw;
                    // the reader closes the archive only when it owns it.
                    if (inStream != null)
                        inStream.Close();
                    if (outs != null)
                        outs.Close();
                    }
                }

            // set File Attributes from the ZipEntry
            if (File.Exists(fileName))
            {
                // Only files get the date and attributes; File.Exists is false for a folder
                // created above.
                FileInfo fileInfo = new FileInfo(fileName);
                // Entries dated DateTime.MinValue keep the write time the copy produced.
                if (entry.Date != DateTime.MinValue)
                    {
                    try
                        {
                        fileInfo.LastWriteTime = entry.Date;
                        }
                    catch
                        {
                        }
                    }
                // Attributes are applied after the date, so a read-only attribute can't block
                // setting LastWriteTime; failures to set either are ignored.
                if (fileInfo.Attributes != entry.Attributes)
                    {
                    try
                        {
                        fileInfo.Attributes = entry.Attributes;
                        }
                    catch
                        {
                        }
                    }
                }
            }

        internal void SetEntryComment(string entryName, string comment)
            {
            if (comment == null) comment = string.Empty;
            Stream strm = null;
            try 
                {
                // Opening re-reads the directory, so the entry is looked up in the freshly loaded
                // list that WriteArchive will write.
                strm = OpenFileStream(this.FileName);
                C1ZipEntry entry = Entries[entryName];
                // A missing name throws before anything is truncated; the finally block still
                // closes the stream.
                if (entry == null)
                    throw new IndexOutOfRangeException(string.Format(Localizer.Localize("Cannot find entry '{0}'."), entryName));

                entry.CommentText = comment;
                // Removes the old directory and end record so the comment change goes into a
                // rewritten directory.
                strm.SetLength(_baseOffs + CentralDirectoryOffset);
                WriteArchive(strm);
                }
            finally 
                {
                CloseStream(strm);
                }
            }

        /// <summary>
        /// Overload for entries that have no source file path.
        /// </summary>
        internal Stream CreateEntryStream(string fileName, DateTime dt, bool useMemory)
            {
            return CreateEntryStream(null, fileName, dt, useMemory);
            }

        internal Stream CreateEntryStream(string fullPath, string entryPath, DateTime dt, bool useMemory)
            {
            // Every entry write goes through EntryWriteStream, which is given this archive.
            return new EntryWriteStream(this, fullPath, entryPath, dt, useMemory);
            }

        /// <summary>
        /// Compares all of b2 with b1 starting at index; callers make sure b1 holds b2.Length bytes
        /// from there.
        /// </summary>
        internal static bool MatchesSignature(byte[] b1, byte[] b2, int index)
            {
            for (int i = 0; i < b2.Length; i++)
                {
                if (b1[index + i] != b2[i])
                    return false;
                }
            return true;
            }

        internal Stream OpenFileStream(string zipFileName)
            {
            // Write access, with the entries reloaded.
            return OpenFileStream(zipFileName, false, true);
            }

        /// <summary>
        /// Returns a stream after loading the end record, and the entries when useCentralDir is
        /// true.
        /// </summary>
        internal Stream OpenFileStream(string zipFileName, bool read, bool useCentralDir)
            {
            // With a batch stream open it is returned as is: the name is ignored, the directory is
            // not re-read and ArchivePath stays unchanged.
            if (BatchStream != null) return BatchStream;

            Stream strm = null;
            if (read == false)
                {
                    try
                    {
                    // Exclusive read/write access; if this fails the method falls back to the
                    // read-only opens below.
                    strm = new FileStream(zipFileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                    }
                    catch
                    {
                    }
                }
            if (strm == null)
                {
                try
                    {
                    // Read access that lets other readers share the file.
                    strm = new FileStream(zipFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    }
                    catch
                    {
                    // Retried with ReadWrite sharing so a file another process holds open for
                    // writing can still be read.
                    strm = new FileStream(zipFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    }
                    }

            try
                {
                // On failure the new stream is closed before rethrowing, and ArchivePath keeps its
                // old value.
                ReadCentralDirectory(strm, useCentralDir);
                }
            catch
                {
                strm.Close();
                throw;
                }

            ArchivePath = zipFileName;

            return strm;
            }

        /// <summary>
        /// Locates the end record, loads directory size, offset and archive comment, follows the
        /// Zip64 records when the offset is 0xffffffff, then optionally reads the entries.
        /// </summary>
        internal Stream ReadCentralDirectory(Stream strm, bool useCentralDir)
            {
            // correct base
            long backOffsPre = SearchBackSignature(strm);
            // Absolute position of the end record's signature.
            strm.Position = backOffsPre;

            BinaryReader binReader = new BinaryReader(strm);

            byte[] sig = binReader.ReadBytes(EndRecordSignature.Length);
            if (sig.Length != EndRecordSignature.Length ||
                MatchesSignature(sig, EndRecordSignature, 0) == false)
                    throw new ZipFileException(Localizer.Localize("This is not a Zip file (wrong signature)."), FileName);

            // check split
            ushort disk1 = binReader.ReadUInt16();
            // After the signature come: disk number, directory start disk, entries on this disk,
            // total entries, directory size, directory offset and comment length.
            ushort disk2 = binReader.ReadUInt16();
            ushort ens1 = binReader.ReadUInt16();
            ushort ens2 = binReader.ReadUInt16();
            CentralDirectorySize = binReader.ReadUInt32();
            CentralDirectoryOffset = binReader.ReadUInt32();
            CommentText = string.Empty;
            ushort cbComment = binReader.ReadUInt16();
            if (cbComment > 0)
                {
                byte[] bytesComment = binReader.ReadBytes(cbComment);
                if (bytesComment.Length != cbComment)
                    throw new ZipFileException(Localizer.Localize("Zip file is corrupted (wrong comment size)."), FileName);
                // Decoded with the current EntryEncoding, so UseUtf8Encoding must be set before
                // opening to read a UTF-8 comment correctly.
                CommentText = EntryEncoding.GetString(bytesComment, 0, bytesComment.Length);
                }

            // validate split archive
            if (disk1 != 0 || disk2 != 0 || ens1 != ens2)
                throw new NotSupportedException(Localizer.Localize("Disk spanning not supported."));

            // validate extent of local headers
            if (ens2 != 0xffff && CentralDirectorySize < ens2 * C1ZipEntry.CentralHeaderSize)
                throw new ZipFileException(Localizer.Localize("Zip file is corrupted (wrong header size)."), FileName);

            // Offsets read from the directory are used as absolute stream positions.
            _baseOffs = 0;

            // Defer to the Zip64 end of central directory record
            if (CentralDirectoryOffset == 0xffffffff)
                {
                // The locator is 20 bytes (signature, 4-byte disk number, 8-byte record position,
                // 4-byte disk count, as WriteBackZip64 writes it) and ends where the end record
                // begins.
                strm.Position = backOffsPre - 20;
                sig = binReader.ReadBytes(Zip64LocatorSignature.Length);
                if (sig.Length != Zip64LocatorSignature.Length ||
                    MatchesSignature(sig, Zip64LocatorSignature, 0) == false)
                        throw new ZipFileException(Localizer.Localize("Central dir 64 not found."));

                // Skips the locator's disk number.
                binReader.ReadInt32();
                long backOffs64 = binReader.ReadInt64();
                // Absolute position of the Zip64 end record, taken from the locator.
                strm.Position = backOffs64;
                sig = binReader.ReadBytes(Zip64EndRecordSignature.Length);
                if (sig.Length != Zip64EndRecordSignature.Length ||
                    MatchesSignature(sig, Zip64EndRecordSignature, 0) == false)
                        throw new ZipFileException(Localizer.Localize("Central dir 64 not found."));
                // Skips 44 bytes after the signature: 8-byte record size, two 2-byte versions, two
                // 4-byte disk numbers and three 8-byte fields (two entry counts, directory size),
                // 8 + 4 + 8 + 24 = 44, leaving the 64-bit directory offset next.
                strm.Position += 44;

                // Only the offset is taken from the Zip64 record; CentralDirectorySize keeps the
                // end record's value.
                this.CentralDirectoryOffset = binReader.ReadInt64();
                }

            // OpenEntryReader and VerifyEntryPassword pass false, keeping the entries already
            // loaded.
            if (useCentralDir)
                ReadEntries(strm); // throws if invalid

            return strm;
            }

        internal void CloseStream(Stream strm)
            {
            // A batch stream is kept until CloseBatch; null is ignored so finally blocks can call
            // this after a failed open.
            if (this.BatchStream == null && strm != null)
                {
                strm.Close();
                }
            }

        // Add entry to end.  Create back dir.  Copy body.
        internal void WriteArchive(Stream strm)
            {
            // Order matters: central headers first, then the optional Zip64 record and locator,
            // and the end record last, since readers scan back from the end for that record and
            // expect the locator 20 bytes before it.
            WriteBodies(strm);

            if (RequiresZip64())
                WriteBackZip64(strm);
            WriteBackZip32(strm);
            }

        /// <summary>
        /// Zip64 records are added once the directory offset reaches int.MaxValue, the entry count
        /// reaches 65535, or any entry needs 64-bit fields.
        /// </summary>
        internal bool RequiresZip64()
            {
            bool bIsNeeded = (CentralDirectoryOffset >= int.MaxValue) ||
                (EntryCollection.Count >= 65535);
            if (bIsNeeded == false)
                {
                foreach (C1ZipEntry zipEntry in this.EntryCollection)
                    {
                    if (zipEntry.NeedsZip64())
                        {
                        bIsNeeded = true;
                        break;
                        }
                    }
                }
            return bIsNeeded;
            }

        /// <summary>
        /// Copies up to cbMax bytes in CopyBuffer-sized chunks and returns false only when a
        /// Progress handler cancels; events are raised only when fileName is given and a handler is
        /// attached.
        /// </summary>
        internal bool CopyWithProgress(Stream outs, Stream ins, long cbMax, string fileName)
            {
            ZipProgressEventArgs ev = null;
            if (fileName != null && this.Progress != null)
                {
                long len = cbMax;
                // Int64.MaxValue stands for "until the end", so the reported length is what
                // remains in the input.
                if (len == Int64.MaxValue) len = ins.Length - ins.Position;
                ev = new ZipProgressEventArgs(fileName, len);

                // The first event has BytesProcessed 0 and can cancel before anything is copied.
                this.Progress(this, ev);
                if (ev.Cancel)
                    return false;
                }

            while (cbMax > 0)
                {
                // Example: 600 KB with the 256 KB buffer copies 256, 256 and 88 KB, raising four
                // events in all.
                int cbChunk = (int)Math.Min(CopyBuffer.Length, cbMax);
                int cb = ins.Read(CopyBuffer, 0, cbChunk);
                // Input that ends early stops the copy without error; the result is still true.
                if (cb == 0) break;
                outs.Write(CopyBuffer, 0, cb);
                cbMax -= cb;

                // allow user cancel
                if (ev != null)
                    {
                    ev.BytesProcessed += cb;
                    this.Progress(this, ev);
                    if (ev.Cancel)
                        return false;
                    }
                }
            // Reached only when the copy was not cancelled.
            outs.Flush();
            return true;
            }

        /// <summary>
        /// Static counterpart without progress; having no instance, it allocates its own buffer on
        /// every call.
        /// </summary>
        internal static void CopyStream(Stream outs, Stream ins, long cbMax)
            {
            byte[] cpyBuf = new byte[DefaultBufferSize]; // 256KB
            while (cbMax > 0)
                {
                int cbChunk = (int)Math.Min(cpyBuf.Length, cbMax);
                int cb = ins.Read(cpyBuf, 0, cbChunk);
                if (cb == 0) break;
                outs.Write(cpyBuf, 0, cb);
                cbMax -= cb;
                }
            outs.Flush();
            }

        /// <summary>
        /// Opens the archive without reloading entries, reads the entry's local header from it and
        /// wraps the stream in a C1ZStreamReader, going through a ZipCryptoStream for encrypted
        /// entries.
        /// </summary>
        internal Stream OpenEntryReader(C1ZipEntry entry)
            {
            C1ZStreamReader zsr = null;
            Stream inStream = null;
            try
                {

                // Read access with useCentralDir false: the end record is read again, but the
                // in-memory entries, including this one, are kept.
                inStream = OpenFileStream(this.FileName, true, false);
                entry.ReadLocalHeader(inStream); // resume header info
                // With password we use our ZipCryptoStream + C1ZStreamReader.
                if (entry.IsEncrypted)
                    {
                    // Password is never null because the setter stores empty instead; an empty
                    // password is rejected.
                    if (Password == null || Password.Length == 0)
                        throw new ZipFileException(Localizer.Localize("Password not set: can't decrypt data."));

                    ZipCryptoStream decryptor = new ZipCryptoStream(entry, inStream);
                    if (false == decryptor.VerifyPassword())
                        {
                        throw new ZipFileException(Localizer.Localize("Invalid password: can't decrypt data."));
                        }

                    // Example: with SizeCompressedLong 1012 the reader is limited to 1000 bytes
                    // after the 12-byte header.
                    long cbMax = entry.SizeCompressedLong - ZipCryptoStream.EncryptionHeaderSize; // drop encryption header
                    zsr = new C1ZStreamReader(decryptor, true, cbMax, (int)entry.Method);
                    }
                else // without password we can back up to the original stream
                    {
                    zsr = new C1ZStreamReader(inStream, true, entry.SizeCompressedLong, (int)entry.Method);
                    }
                }
            catch (System.Exception e)
                {
                // Every failure, including a missing or wrong password, is rethrown wrapped with
                // the entry name, so callers find the specific message in the inner exception.
                CloseStream(inStream);
                if (zsr != null)
                    zsr.Close();
                throw new ZipFileException(Localizer.Localize("Error extracting entry from Zip file."), entry.FileName, e);
                }
            // Outside batch mode the reader owns the file stream, so closing the reader closes the
            // archive; in batch mode the shared stream stays open.
            if (zsr != null && BatchStream == null)
                zsr.OwnsBaseStream = true;
            return zsr;
            }

        /// <summary>
        /// Checks the password through ZipCryptoStream.VerifyPassword without reading any data;
        /// unencrypted entries always pass.
        /// </summary>
        internal bool VerifyEntryPassword(C1ZipEntry entry)
            {
            if (entry.IsEncrypted == false)
                return true;

            bool validPassword = true;
            Stream inStream = null;
            try 
                {
                inStream = OpenFileStream(this.FileName, true, false);
                entry.ReadLocalHeader(inStream); // resume header info
                // Only the encryption header is read, through a ZipCryptoStream.
                ZipCryptoStream decryptor = new ZipCryptoStream(entry, inStream);
                validPassword = decryptor.VerifyPassword();
                }
            finally
                {
                // The archive stream is closed here unless it is the batch stream.
                CloseStream(inStream);
                }
            return validPassword;
            }

        /// <summary>
        /// Replaces the entry list with one entry per central header, read from the directory
        /// offset until ReadCentralHeader returns false.
        /// </summary>
        private void ReadEntries(Stream strm)
            {
            EntryCollection.Clear();
            // The offset is used as an absolute position, which holds because ReadCentralDirectory
            // sets _baseOffs to zero.
            strm.Position = CentralDirectoryOffset;
            for (;;)
                {
                // Each header is read into a new entry, which is appended to the in-memory list
                // only.
                C1ZipEntry zipEntry = new C1ZipEntry(this);
                if (false == zipEntry.ReadCentralHeader(strm))
                    break;
            
                EntryCollection.Add(zipEntry);
                }
            }

        /// <summary>
        /// Writes the central header of every entry at the current position and records where the
        /// directory starts and how many bytes it takes; entry data is not touched.
        /// </summary>
        private void WriteBodies(Stream strm)
            {
            C1ZipEntryCollection entries = Entries;
            // The directory offset is wherever the stream currently stands.
            this.CentralDirectoryOffset = strm.Position - _baseOffs;
            // write central headers
            CentralDirectorySize = 0;

            for (int n = 0; n < entries.Count; n++)
                {
                // Each WriteCentralHeader returns the bytes it wrote, so the sum is the directory
                // size.
                CentralDirectorySize += entries[n].WriteCentralHeader(strm);
                }
            }

        private void WriteBackZip64(Stream strm)
            {
            // Remembered so the locator can point back at this record.
            long backDirPos64 = strm.Position;

            BinaryWriter binWriter = new BinaryWriter(strm);
            binWriter.Write(Zip64EndRecordSignature);

            // Size of the rest of the record after this field: 2 + 2 + 4 + 4 + 8 + 8 + 8 + 8 = 44
            // bytes.
            binWriter.Write((long)44);
            // version made by high/low - 45
            binWriter.Write((ushort)45);
            // version needed - 45
            binWriter.Write((ushort)45);
            // diskId, startDiskId
            binWriter.Write((uint)0);
            binWriter.Write((uint)0);
            // entries on this disk
            binWriter.Write((long)Entries.Count);
            //total entries
            binWriter.Write((long)Entries.Count);
            // directory size
            binWriter.Write((long)this.CentralDirectorySize);

            // directory pos
            binWriter.Write(this.CentralDirectoryOffset);
            // write zip64 locator
            binWriter.Write(Zip64LocatorSignature);
            // Locator fields: disk holding the Zip64 record, that record's absolute position, then
            // the disk count.
            binWriter.Write((uint)0);
            binWriter.Write(backDirPos64);
            // total disks
            binWriter.Write((uint)1);
            }

        private void WriteBackZip32(Stream strm)
            {
            // Count and offset are capped at their 16- and 32-bit maxima; a capped offset of
            // 0xffffffff sends ReadCentralDirectory to the Zip64 record, and a count of 65535
            // skips its header-size check.
            int centralDirCount = Math.Min(EntryCollection.Count, 65535);
            long dirPos = Math.Min(this.CentralDirectoryOffset, 0x00000000ffffffff);

            // The byte length of the comment goes into the record; with a multi-byte encoding it
            // can differ from the character count.
            byte[] bytesComment = EntryEncoding.GetBytes(this.CommentText);
            BinaryWriter binWriter = new BinaryWriter(strm);
            binWriter.Write(EndRecordSignature);
            // diskId, startDiskId
            binWriter.Write((ushort)0);
            binWriter.Write((ushort)0);
            // entries on this disk
            binWriter.Write((ushort)centralDirCount);
            //total entries
            binWriter.Write((ushort)centralDirCount);
            // directory size
            binWriter.Write(CentralDirectorySize);
            // directory pos
            binWriter.Write((uint)dirPos);
            // report size of comment
            binWriter.Write((ushort)bytesComment.Length);
            // LENVAR comment
            binWriter.Write(bytesComment);
            }

        /// <summary>
        /// Removes one entry's local header and data by moving everything after it down over the
        /// gap, then shortens the stream; returns the number of bytes removed so callers can lower
        /// the offsets that follow.
        /// </summary>
        private long DeleteRangeFromStream(Stream strm, int index)
            {
            C1ZipEntryCollection entries = this.Entries;
            // replace from the start of the entry being deleted to the next entry
            // or to the central directory, if none

            // if last, just make the stream smaller
            if (index == entries.Count - 1)
                {
                // For the last entry there is nothing to move: the stream is cut at its header and
                // 0 is returned.
                long posr = entries[index].LocalHeaderOffset + _baseOffs;
                strm.SetLength(posr);
                return 0;
                }

            long posw = entries[index].LocalHeaderOffset + _baseOffs;
            long postEntryNextIndex = entries[index + 1].LocalHeaderOffset + _baseOffs;
            // The stream was truncated at the directory, so this is exactly the data of all
            // following entries.
            long postEntry = strm.Length - postEntryNextIndex; // where which must be copied
            long cbCopyLeft = postEntry;

            long posCopyRem = 0;

            int cBuf;
            byte[] arb = this.CopyBuffer;
            // Chunks are at most the buffer size; each read offset lies cbRemoved bytes past the
            // write offset, so bytes are copied before they are overwritten.
            if (cbCopyLeft > arb.Length)
                cbCopyLeft = arb.Length;
            // Ends after the first short read; when the tail is an exact multiple of the chunk,
            // one extra read returns 0.
            do
                {
                strm.Position = postEntryNextIndex + posCopyRem;
                cBuf = strm.Read(arb, 0, (int)cbCopyLeft);
                if (cBuf > 0)
                    {
                    strm.Position = posw + posCopyRem;
                    strm.Write(arb, 0, cBuf);
                    }
                posCopyRem += cBuf;
                }
            while (cBuf == cbCopyLeft);

            // Every byte after the entry must have been moved, otherwise an IOException is thrown.
            if (postEntry != posCopyRem)
                throw new IOException(Localizer.Localize("Error writing data to Zip file (file may be corrupted)."));

            long cbRemoved = postEntryNextIndex - posw;

            // Cuts off the last cbRemoved bytes, which now duplicate data already moved down.
            strm.SetLength(strm.Length - cbRemoved);

            return cbRemoved;
            }

        /// <summary>
        /// Returns the absolute position of the end-record signature nearest the end, looking only
        /// within the last BackSearchVicinity bytes.
        /// </summary>
        private static long SearchBackSignature(Stream strm)
            {
            long cbBackMax = BackSearchVicinity;
            long cbStream = strm.Length;
            // Streams shorter than the window are scanned in full.
            if (cbBackMax > cbStream)
                cbBackMax = cbStream;

            long cbRead = 0;
            long cbScan = 0;
            const int bufScanSize = 0x40000;
            byte[] bufScan = new byte[bufScanSize];
            // A 256 KB scan buffer exceeds the 65557-byte window, so one pass covers it.
            while (cbScan < cbBackMax)
                {
                cbScan = cbRead + bufScanSize;
                if (cbScan > cbBackMax)
                    cbScan = cbBackMax;

                int cb = (int)(cbScan - cbRead);
                // Each pass reads the cb bytes that end cbRead bytes before the end of the stream.
                strm.Seek(-cbScan, SeekOrigin.End);
                if (strm.Read(bufScan, 0, cb) != cb)
                    throw new IOException(Localizer.Localize("Error reading data from Zip file (file may be corrupted)."));

                // Scans backward so the match nearest the end wins; example: a 1000-byte stream
                // whose end record has no comment matches at i = 978, giving 1000 - (1000 - 978) =
                // 978.
                for (int i = cb - 4; i >= 0; i--)
                    {
                    if (MatchesSignature(bufScan, EndRecordSignature, i))
                        return cbStream - (cbScan - i);
                    }

                // Passes overlap by three bytes so a signature split across two passes is still
                // found.
                cbRead += cb - (EndRecordSignature.Length - 1); // 3 byte overlap
                }
            // No signature in the window means the stream is not treated as a Zip archive.
            throw new ZipFileException(Localizer.Localize("Central dir not found."));
            }
        #endregion
    }
}

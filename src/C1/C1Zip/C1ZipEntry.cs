/*
 * Models one ZIP archive entry. It holds the fields of the entry's central directory record and
 * local header, reads them from a stream and writes them back in the fixed binary layout. When
 * sizes or offsets do not fit in 32 bits, it carries them in a ZIP64 extra field. Public members
 * mostly forward to the owning C1ZipFile, which does the opening, extraction, removal and comment
 * changes. ReadCentralHeader must run before ReadLocalHeader, because the local header is found
 * through the offset it fills in. SetFileInfo prepares a new entry's name, flags, DOS timestamp
 * and attributes before its headers are written.
 */
using System;
using System.IO;
using System.Text;

namespace C1.C1Zip
{
    /// <summary>
    /// Represents a C1Zip entry in a ZIP file.
    /// </summary>
    public class C1ZipEntry
    {
        /// <summary>
        /// Four-byte signatures that must open each central directory record and each local header;
        /// the read methods return false when they are absent.
        /// </summary>
        internal static byte[] CentralHeaderSignature = new byte[] { 0x50, 0x4B, 0x01, 0x02 };
        internal static byte[] LocalHeaderSignature   = new byte[] { 0x50, 0x4B, 0x03, 0x04 };
        /// <summary>
        /// Sizes in bytes of the fixed parts of the two headers, before the variable name, extra
        /// field and comment; the write methods add those lengths to these to report how much they
        /// wrote.
        /// </summary>
        internal const int CentralHeaderSize = 46;
        internal const int LocalHeaderSize = 30;

        /// <summary>
        /// Header ID of the ZIP64 block inside an extra field; blocks with any other ID are skipped
        /// when parsing.
        /// </summary>
        internal const ushort Zip64ExtraId = 0x0001;

        /// <summary>
        /// Specifies the minimum version needed to extract the zip entry (2.0)
        /// </summary>
        internal const ushort DefaultVersionNeeded = 20;
        /// <summary>
        /// Specifies the minimum version needed to extract the zip64 entry (4.5)
        /// </summary>
        internal const ushort Zip64Version = 45;

        /// <summary>
        /// Archive that owns this entry; it supplies the text encoding, password, compression level
        /// and base offset, and carries out the public operations.
        /// </summary>
        internal C1ZipFile Owner;
        /// <summary>
        /// General purpose bit flags: bit 0 marks encryption, bit 3 a data descriptor, bits 1 and 2
        /// the deflate option and bit 11 UTF-8 text, as set in SetZipHeaderFlag.
        /// </summary>
        internal short Flags; 
        internal short Method;
        internal short ModTime;
        internal short ModDate;
        internal int Crc;
        /// <summary>
        /// Held as long so ZIP64 values fit; the 32-bit header fields are read unsigned and
        /// widened, so the marker value UInt32.MaxValue stays positive and can be matched when the
        /// extra field is parsed.
        /// </summary>
        internal long CompressedSize;
        internal long UncompressedSize;
        internal short InternalAttributes;
        internal int ExternalAttributes;
        /// <summary>
        /// Offset of the local header relative to the owner's base offset; ReadLocalHeader seeks to
        /// their sum.
        /// </summary>
        internal long LocalHeaderOffset;
        internal string Name;
        internal string CommentText;
        // ctor
        internal C1ZipEntry(C1ZipFile file)
        {
            Owner = file;
        }

        // Properties

        /// <summary>Name of the file stored in the zip archive.</summary>
        public string FileName
        {
            get { return Name; }
        }

        /// <summary>Real size of the file stored in the zip archive (Int32).</summary>
        public int SizeUncompressed
        {
            get
            {
                // Values above Int32.MaxValue, possible for ZIP64 entries, throw here;
                // SizeUncompressedLong returns them in full.
                if (UncompressedSize > Int32.MaxValue)
                {
                    throw new ZipFileException(Localizer.Localize(C1ZipFile.SizeUncompressedTooLargeMessage), FileName);
                }

                return (Int32)UncompressedSize;
            }
        }

        /// <summary>Size of the file after compression (Int32).</summary>
        public int SizeCompressed
        {
            get
            {
                // Same limit as SizeUncompressed; SizeCompressedLong returns large values in full.
                if (CompressedSize > Int32.MaxValue) 
                {
                    throw new ZipFileException(Localizer.Localize(C1ZipFile.SizeCompressedTooLargeMessage), FileName);
                }
                
                return (Int32)CompressedSize;
            }
        }

        /// <summary>Real size of the file stored in the zip archive (Int64).</summary>
        public Int64 SizeUncompressedLong
        {
            get { return UncompressedSize; }
        }

        /// <summary>Size of the file after compression (Int64).</summary>
        public Int64 SizeCompressedLong
        {
            get { return CompressedSize; }
        }

        /// <summary>CRC-32 of the file.</summary>
        public int CRC32
        {
            get { return Crc; }
        }

        /// <summary>Date the entry was last written.</summary>
        public DateTime Date
        {
            // ModDate and ModTime hold packed MS-DOS fields; a zero day or month, or an impossible
            // part, gives DateTime.MinValue.
            get { return DosTimeToDateTime(ModDate,ModTime); }
        }

        /// <summary>Gets and sets the comment attached to the zip entry.</summary>
        public string Comment 
        {
            get { return CommentText; }
            // The owner is asked to change the comment, looked up by file name; this setter does
            // not assign CommentText itself.
            set { Owner.SetEntryComment(FileName, value); } 
        }

        /// <summary>The attributes set on the file.</summary>
        public FileAttributes Attributes
        {
            get { return (FileAttributes)ExternalAttributes; }
        }

        /// <summary>
        /// True when bit 0 of Flags is set.
        /// </summary>
        public bool IsEncrypted
        {
            get { return ((Flags & 1) != 0); }
        }

        /// <summary>Retrieves the compression ratio.</summary>
        public double CompressionRatio
        {
            get
            {
                // A zero or negative uncompressed size gives 0 instead of dividing by zero;
                // otherwise 250 compressed bytes out of 1000 give 1 - 0.25 = 0.75, and a
                // compressed size larger than the original gives a negative ratio.
                if (UncompressedSize <= 0) return 0;
                else return (1.0 - (double)CompressedSize / (double)UncompressedSize);
            }
        }

        /// <summary>
        /// Verifies the zip entry's CRC32 (checksum) and returns true or false to indicate whether or not the integrity of that entry is intact.
        /// </summary>
        public bool CheckCRC32()
        {
            // Decompresses the entry through OpenReader and feeds the bytes to Crc32, reading at
            // most UncompressedSize bytes in chunks of C1ZipFile.DefaultBufferSize; any exception
            // propagates after the stream is closed.
            long crc = 0;

            Stream stream = null;

            try
            {
                stream = OpenReader();

                Crc32 crc32 = new Crc32();

                long size = this.UncompressedSize;

                byte[] buffer = new byte[C1ZipFile.DefaultBufferSize];

                while (size > 0)
                {
                    // Caps each read at the bytes still expected, so data past the declared size
                    // is never hashed.
                    int length = (int)Math.Min(buffer.Length, size);

                    int nRead = stream.Read(buffer, 0, length);
                    // A stream that ends early stops the loop, and the CRC of the shorter data is
                    // compared as it is.
                    if (nRead == 0) 
                    {
                        break;
                    }

                    size -= nRead;

                    crc = crc32.Update(crc, buffer, 0, nRead);
                }
            }
            catch 
            {
                // force mismatch
                crc = Crc + 1;
                throw;
            }
            finally
            {
                if (stream != null) stream.Close();
            }

            // Only the low 32 bits of the running long value are compared with the stored Crc.
            return (int)crc == Crc;
        }

        /// <summary>
        /// Verifies that the password provided to decrypt the files stored in the zip archive is acceptable.
        /// </summary>
        public bool CheckPassword()
        {
            return Owner.VerifyEntryPassword(this);
        }

        /// <summary>
        /// Initializes a readable stream to access decompressed data for this zip entry.
        /// </summary>
        public Stream OpenReader()
        {
            return Owner.OpenEntryReader(this);
        }

        /// <summary>
        /// Extracts the contents of a zip entry into the specified file.
        /// </summary>
        /// <param name="destFileName">Path to the destination file.</param>
        public void Extract(string destFileName)
        {
            Owner.ExtractEntry(this, destFileName);
        }

        /// <summary>
        /// Removes this entry from the zip archive.
        /// </summary>
        public void Remove()
        {
            Owner.RemoveEntry(this);
        }

        #region internal implementation
        /// <summary>
        /// Walks the extra field as a sequence of blocks, each a 2-byte ID, a 2-byte data size and
        /// that many bytes. In the ZIP64 block, 8-byte values appear in the fixed order
        /// uncompressed size, compressed size, local header offset, but only for fields whose
        /// 32-bit header value was the UInt32.MaxValue marker. The header fields must therefore be
        /// read before this runs.
        /// </summary>
        private void ParseZip64ExtraField(byte[] extraField)
        {
            // A field of four bytes or fewer cannot hold a block header followed by any data.
            if (extraField == null || extraField.Length <= 4) return;

            using (MemoryStream ms = new MemoryStream(extraField))
            using (BinaryReader br = new BinaryReader(ms))
            {
                while (ms.Length - ms.Position >= 4)
                {
                    ushort headerId = br.ReadUInt16();
                    ushort dataSize = br.ReadUInt16();

                    if ( headerId == Zip64ExtraId )
                    {
                        // 28 bytes is the most the block can hold: three 8-byte values plus four
                        // more bytes.
                        if (dataSize > 28 /* maximum size */)
                        {
                            throw new ZipFileException(Localizer.Localize("Inconsistent datasize for ZIP64 extra field."), FileName);
                        }
                        
                        if (UncompressedSize == UInt32.MaxValue)
                        {
                            CheckDataSize(dataSize);
                            UncompressedSize = br.ReadInt64();
                            // Tracks the bytes left in the block; for a 16-byte block with both
                            // sizes marked, two reads leave 0 and nothing is skipped.
                            dataSize -= sizeof(Int64);
                        }
                        if (CompressedSize == UInt32.MaxValue)
                        {
                            CheckDataSize(dataSize);
                            CompressedSize = br.ReadInt64();
                            dataSize -= sizeof(Int64);
                        }
                        if (LocalHeaderOffset == UInt32.MaxValue)
                        {
                            CheckDataSize(dataSize);
                            LocalHeaderOffset = br.ReadInt64();
                            dataSize -= sizeof(Int64);
                        }
                    }

                    // Skips the rest of this block, or the whole of any non-ZIP64 block, so the
                    // next block header is read at the right place.
                    ms.Position += dataSize; // skip data in datasize.
                }
            }
        }

        private void CheckDataSize(int size)
        {
            // Each ZIP64 value needs 8 bytes left in the block; fewer means the block lacks a
            // value its header fields promised.
            if (size < 8) throw new ZipFileException(Localizer.Localize("Missing data for ZIP64 extra field"), FileName);
        }

        /// <summary>
        /// Builds the ZIP64 block to append to a header, or returns null when both sizes and the
        /// offset are below UInt32.MaxValue. Both sizes are written whenever either flag is set,
        /// and the offset only when useDescriptor is true, which WriteCentralHeader passes and
        /// WriteLocalHeader does not. For an entry at offset 5,000,000,000 with small sizes, the
        /// central block is 4 + 24 = 28 bytes and the local one is 4 + 16 = 20.
        /// </summary>
        internal byte[] BuildZip64Extra(bool useDescriptor, out bool addZIP64SizeFields, out bool addZIP64DiskFields)
        {
            // The threshold is inclusive, so a value equal to UInt32.MaxValue also moves to ZIP64,
            // and the marker written in its place is never mistaken for a real value.
            addZIP64DiskFields = (LocalHeaderOffset >= UInt32.MaxValue);

            addZIP64SizeFields = (addZIP64DiskFields ||
                                 (SizeUncompressedLong >= UInt32.MaxValue) ||
                                 (SizeCompressedLong >= UInt32.MaxValue));

            if (!(addZIP64SizeFields || addZIP64DiskFields)) return null;

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // ZIP64 marker.
                bw.Write(Zip64ExtraId);
                int size = 0;
                if (addZIP64SizeFields)
                {
                    size += 2 * sizeof(Int64); // Uncompressed and Compressed Size
                }
                if (addZIP64DiskFields && useDescriptor)
                {
                    size += sizeof(Int64); // Offset to local header
                }

                bw.Write((short)size);
                if (addZIP64SizeFields)
                {
                    bw.Write(UncompressedSize);
                    bw.Write(CompressedSize);
                }

                if (addZIP64DiskFields && useDescriptor)
                {
                    bw.Write(LocalHeaderOffset);
                }
                bw.Flush();

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Applies the same inclusive thresholds as BuildZip64Extra, so it is true exactly when
        /// that method would return a block.
        /// </summary>
        internal bool NeedsZip64()
        {
            if (SizeUncompressedLong >= UInt32.MaxValue || 
                SizeCompressedLong >= UInt32.MaxValue) 
            {
                return true;
            }
            if (LocalHeaderOffset >= UInt32.MaxValue)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Byte count in the owner's encoding, as written into the 16-bit length fields; null or
        /// empty gives 0.
        /// </summary>
        private ushort GetByteCount(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return (ushort)EntryEncoding.GetByteCount(value);
            }
            return 0;
        }

        // Central directory header -----------------------------

        internal bool ReadCentralHeader(Stream stream)
        {
            // Reads one central directory record from the current position. A missing or short
            // signature returns false without throwing, while a short name or comment throws.
            BinaryReader br = new BinaryReader(stream);

            // check signature
            byte[] sigBuffer = br.ReadBytes(CentralHeaderSignature.Length);
            if (sigBuffer.Length != CentralHeaderSignature.Length || !C1ZipFile.MatchesSignature(sigBuffer, CentralHeaderSignature, 0))
            {
                return false;
            }

            // Version made by and version needed are read only to advance the stream.
            br.ReadInt16();             // readVersion
            br.ReadInt16();             // needVersion
            Flags = br.ReadInt16();
            Method = br.ReadInt16();                 
            ModTime = br.ReadInt16();
            ModDate = br.ReadInt16();         
            Crc = br.ReadInt32();              
            // Convert ulong values to Int64....
            CompressedSize = br.ReadUInt32();          
            UncompressedSize = br.ReadUInt32();

            int nameLength = br.ReadInt16();            
            short extraLength = br.ReadInt16();            
            ushort commentLength = br.ReadUInt16();          
            // Disk number start, skipped.
            br.ReadInt16();
            InternalAttributes = br.ReadInt16();      
            ExternalAttributes = br.ReadInt32();
            // Convert ulong values to Int64....
            LocalHeaderOffset = br.ReadUInt32();

            // read name
            byte[] nameBytes = br.ReadBytes(nameLength);
            if (nameBytes.Length != nameLength)
            {
                throw new ZipFileException(Localizer.Localize("Zip file is corrupted (wrong entry name size)."), FileName);
            }

            // Name is set before the extra field is parsed, so ZIP64 errors can report it.
            this.Name = EntryEncoding.GetString(nameBytes, 0, nameBytes.Length);

            if (extraLength > 0) 
            {
                byte[] extraBytes = br.ReadBytes(extraLength);
                // Must follow the reads of both sizes and LocalHeaderOffset, since it replaces
                // only those that hold the marker.
                ParseZip64ExtraField(extraBytes);
            }

            // read comment
            CommentText = string.Empty;
            if (commentLength > 0)
            {
                byte[] commentBytes = br.ReadBytes(commentLength);
                if (commentBytes.Length != commentLength)
                {
                    throw new ZipFileException(Localizer.Localize("Zip file is corrupted (wrong entry comment size)."), FileName);
                }
                CommentText = EntryEncoding.GetString(commentBytes, 0, commentBytes.Length);
            }
            return true;
        }

        /// <summary>
        /// Writes the central directory record in the field order ReadCentralHeader expects and
        /// returns its total length: 46 bytes plus name, extra block and comment. An 8-byte name
        /// with a central ZIP64 block and no comment gives 46 + 8 + 28 = 82.
        /// </summary>
        internal UInt32 WriteCentralHeader(Stream stream)
        {
            long position = stream.Position;
            bool addZIP64SizeFields, addZIP64DiskFields;
            byte[] zip64extra = BuildZip64Extra(true, out addZIP64SizeFields, out addZIP64DiskFields);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(CentralHeaderSignature);
            // Version made by is always written as 4.5; only the version needed drops to 2.0 when
            // no ZIP64 block is present.
            bw.Write(Zip64Version);
            bw.Write(zip64extra != null ? Zip64Version : DefaultVersionNeeded);
            bw.Write(Flags);                 // bitFlag
            bw.Write(Method);                  // method
            bw.Write(ModTime);           // lastTime
            bw.Write(ModDate);           // lastDate
            bw.Write(Crc);
            // sizes too large for 32 bits are stored in the ZIP64 extra field
            bw.Write(UInt32FromInt64(CompressedSize, addZIP64SizeFields));
            bw.Write(UInt32FromInt64(UncompressedSize, addZIP64SizeFields));
            bw.Write(GetByteCount(FileName));     // nameLength
            bw.Write((short)(zip64extra != null ? zip64extra.Length : 0));  // extraLength
            bw.Write(GetByteCount(Comment));  // commentLength
            bw.Write((short)0);                // diskStart
            bw.Write(InternalAttributes);      // internalAtt
            bw.Write(ExternalAttributes);      // externalAtt
            // The offset is replaced by the marker only when it is itself too large, unlike the
            // sizes, which are replaced whenever either ZIP64 flag is set.
            bw.Write(UInt32FromInt64(LocalHeaderOffset, addZIP64DiskFields));

            if (!string.IsNullOrEmpty(FileName))
            {
                bw.Write(EntryEncoding.GetBytes(FileName));
            }
            if (zip64extra != null)
            {
                bw.Write(zip64extra);
            }
            if (!string.IsNullOrEmpty(Comment))
            {
                bw.Write(EntryEncoding.GetBytes(Comment));
            }
            int size = CentralHeaderSize +
                       GetByteCount(FileName) + 
                       GetByteCount(this.Comment);
            if (zip64extra != null)
            {
                size += zip64extra.Length;
            }
            return (uint)size;
        }

        /// <summary>
        /// Seeks to the entry's local header, so ReadCentralHeader must already have set
        /// LocalHeaderOffset. On success it leaves the stream at the first byte after the header,
        /// where the entry data starts.
        /// </summary>
        internal bool ReadLocalHeader(Stream stream)
        {
            stream.Position = Owner._baseOffs + LocalHeaderOffset;
            BinaryReader br = new BinaryReader(stream);
            
			// check signature
			byte[] sigBuffer = br.ReadBytes(LocalHeaderSignature.Length);
            if (sigBuffer.Length != LocalHeaderSignature.Length || !C1ZipFile.MatchesSignature(sigBuffer, LocalHeaderSignature, 0))
            {
                return false;
            }

            // The local header has a single version field, so its layout differs from the central
            // record from here on.
            br.ReadInt16();             // readVersion
            Flags = br.ReadInt16();
            Method = br.ReadInt16();                 
            ModTime = br.ReadInt16();
            ModDate = br.ReadInt16();         
            int localCrc32 = br.ReadInt32();              
            // Convert ulong values to Int64....
            uint localSizeCompressed = br.ReadUInt32();          
            uint localSizeUncompressed = br.ReadUInt32();

            short nameLength = br.ReadInt16();
            short extraLength = br.ReadInt16();

            // check data from central directory
            if (!IsDataDescriptor)
            {   // information is incorrect in descriptor, set before writing.
                // Without a data descriptor, the local values replace the central ones, except
                // that a zero CRC or a size holding the ZIP64 marker keeps the central value.
                if (localCrc32 != 0)
                {
                    Crc = localCrc32;
                }
                if (localSizeCompressed != UInt32.MaxValue)
                {
                    CompressedSize = localSizeCompressed;
                }
                if (localSizeUncompressed != UInt32.MaxValue)
                {
                    UncompressedSize = localSizeUncompressed;
                }
            }

            // The local name is skipped; the name from the central directory is kept.
            br.ReadBytes(nameLength);

            if (extraLength > 0) 
            {
                byte[] extraBytes = br.ReadBytes(extraLength);
                // Only fields still equal to the marker are replaced from a local ZIP64 block.
                ParseZip64ExtraField(extraBytes);
            }
            return true;
        }

        // return the size in bytes of the Local header
        internal int WriteLocalHeader(Stream stream)
        {
            // Writes the local header with a ZIP64 block that never holds the offset, and returns
            // 30 plus the name and extra lengths; unlike the central record, it has no comment and
            // no version-made-by field.
            bool addZIP64SizeFields, addZIP64DiskFields;
            byte[] zip64extra = this.BuildZip64Extra(false, out addZIP64SizeFields, out addZIP64DiskFields);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(LocalHeaderSignature);
            bw.Write(zip64extra != null ? Zip64Version : DefaultVersionNeeded);
            bw.Write(Flags);                 // bitFlag
            bw.Write(Method);                  // method
            bw.Write(ModTime);           // lastTime
            bw.Write(ModDate);           // lastDate
            bw.Write(Crc);                   // crc32
            // sizes too large for 32 bits are stored in the ZIP64 extra field
            bw.Write(UInt32FromInt64(CompressedSize, addZIP64SizeFields));
            bw.Write(UInt32FromInt64(UncompressedSize, addZIP64SizeFields));
            bw.Write(GetByteCount(FileName));
            bw.Write((short)(zip64extra != null ? zip64extra.Length : 0));  // extraLength

            if (!string.IsNullOrEmpty(FileName))
            {
                bw.Write(EntryEncoding.GetBytes(FileName));
            }
            if (zip64extra != null)
            {
                bw.Write(zip64extra);
            }
            int size = LocalHeaderSize + GetByteCount(FileName);

            if (zip64extra != null)
            {
                size += zip64extra.Length;
            }

            return size;
        }

        /// <summary>
        /// Returns the marker UInt32.MaxValue when the real value goes in the ZIP64 block;
        /// otherwise the cast keeps the value, which the callers' flags have already shown to be
        /// below UInt32.MaxValue.
        /// </summary>
        private static uint UInt32FromInt64(long value, bool addZIP64)
        {
            if (addZIP64) return UInt32.MaxValue;

            return (uint)value;
        }

        /// <summary>
        /// Prepares a new entry: the name with platform separators replaced, an empty comment,
        /// deflate as method 8, flags from the owner's settings and the DOS timestamp. Attributes
        /// default to Archive and are taken from the file system when file names an existing file
        /// or directory.
        /// </summary>
        internal void SetFileInfo(string file, string name, DateTime lastWriteDate)
        {
            name = SanitizeEntryName(name);
            Name = name;
            this.CommentText = string.Empty;

            Method = 8; // deflate only.
            // Resets Flags entirely, so any earlier flag bits are lost.
            SetZipHeaderFlag();

            DateTimeToDosTime(lastWriteDate, out ModTime, out ModDate);

            ExternalAttributes = (int)FileAttributes.Archive;

            if (file != null)
            {
                // FileExists or DirectoryExists.
                if (System.IO.File.Exists(file) || System.IO.Directory.Exists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    ExternalAttributes = (int)fi.Attributes;
                }
            }
        }

        /// <summary>
        /// Bit 3 of Flags; when it is set, ReadLocalHeader keeps the central CRC and sizes, and
        /// ZipCryptoStream checks passwords against the time instead of the CRC.
        /// </summary>
        internal bool IsDataDescriptor
        {
            get { return ((Flags & 8) != 0); }
        }

        private Encoding EntryEncoding
        {
            get { return Owner.EntryEncoding; }
        }

        /// <summary>
        /// Unpacks MS-DOS fields: time bits 0-4 hold seconds divided by two, bits 5-10 minutes and
        /// bits 11-15 hours; date bits 0-4 hold the day, 5-8 the month and 9-15 the years since
        /// 1980. Both are cast to ushort first, so the sign of the short fields does not spread
        /// into the shifts.
        /// </summary>
        private static DateTime DosTimeToDateTime(int sDate, int sTime)
        {
            // Convert MS-DOS time to DateTime.
            ushort time = (ushort)sTime;
            ushort date = (ushort)sDate;
            
            int sec_2 = (time & 0x001f) << 1;
            int min = (time >> 5) & 0x003f;
            int hours = (time >> 11) & 0x001f;
            int days = date & 0x001f;
            int month = (date >> 5) & 0x000f;
            int year = ((date >> 9) & 0x007f) + 1980;

            DateTime dateTime = DateTime.MinValue;
            if (month > 0 && days > 0)
            {
                // Impossible values, such as hour 31 or day 31 in a 30-day month, are swallowed
                // and leave DateTime.MinValue.
                try
                {
                    dateTime = new DateTime(year, month, days, hours, min, sec_2);
                }
                catch { }
            }

            return dateTime;
        }

        /// <summary>
        /// Packs a time the inverse way; 14:30:45 gives 22 + (30 &lt;&lt; 5) + (14 &lt;&lt; 11) =
        /// 29654, so odd seconds round down and read back as 44. Years before 1980 clamp to 0.
        /// </summary>
        private void DateTimeToDosTime(DateTime time, out short cTime, out short cDate)
        {
            int yr = time.Year - 1980;
            if (yr < 0) yr = 0;

            cDate = (short)(time.Day + (time.Month << 5) + (yr << 9));
            cTime = (short)((time.Second / 2) + (time.Minute << 5) + (time.Hour << 11));
        }

        /// <summary>
        /// Bits 1 and 2 carry the deflate option for the compression level; any other level leaves
        /// both clear.
        /// </summary>
        private void SetZipHeaderFlag()
        {
            Flags = 0;

            switch (Owner.CompressionLevel)
            {
                case CompressionLevelEnum.BestSpeed:
                    Flags |= (1 << 2);
                    break;
                case CompressionLevelEnum.NoCompression:
                    Flags |= (1 << 1) | (1 << 2);
                    break;
                case CompressionLevelEnum.BestCompression:
                    Flags |= (1 << 1);
                    break;
            }

            // With a password, bit 0 marks encryption and bit 3 a data descriptor, which makes
            // ZipCryptoStream compare the header's last byte with the time rather than the CRC.
            if (Owner.Password.Length > 0)
            {
                Flags |= (1 << 0) | (1 << 3);
            }

            // Reference comparison with the shared Encoding.UTF8 instance; when it matches, bit 11
            // marks names and comments as UTF-8.
            if (EntryEncoding == Encoding.UTF8)
            {
                Flags |= (1 << 11);
            }
        }

        /// <summary>
        /// Replaces both platform separators with the archive's own separator; a null name throws.
        /// </summary>
        private static string SanitizeEntryName(string name)
        {
            name = name.Replace(Path.DirectorySeparatorChar, C1ZipFile.DirectorySeparator);
            return name.Replace(Path.AltDirectorySeparatorChar, C1ZipFile.DirectorySeparator);
        }

        #endregion
    }
}

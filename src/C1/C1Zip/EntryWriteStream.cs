/*
 * Collects one entry's content as it is written, keeping the CRC-32 and byte count of the
 * uncompressed input while it deflates that input into a staging stream. The staging stream is
 * either a MemoryStream or a temporary file deleted on close. Nothing touches the archive until
 * Dispose. Dispose finishes the compressed data, cuts off the old central directory and appends
 * the local header, the data (encrypted when needed) and a data descriptor if the entry is flagged
 * for one. It then has the owner write a new directory that includes the entry. Finish ends the
 * stream in both cases, so a later Dispose writes nothing.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    /// <summary>
    /// Write-only stream that compresses what is written into memory or a temporary file and adds
    /// it to the archive as one entry when it is closed.
    /// </summary>
    internal class EntryWriteStream : Stream
    {
        private C1ZipFile _owner;
        private C1ZipEntry _entry;
        private Stream _staging;
        private Stream _deflater;
        private Crc32 _crc32 = new Crc32();
        private long _crc;
        private long _size;
        private bool _done;

        internal EntryWriteStream(C1ZipFile owner, string fullPath, string entryPath, DateTime date, bool useMemory)
        {
            _owner = owner;
            _entry = new C1ZipEntry(owner);
            _entry.SetFileInfo(fullPath, entryPath, date);

            // For file staging the owner's TempFileName is used when set, or else a fresh system
            // temporary name; DeleteOnClose removes the file when Finish closes the staging
            // stream.
            if (useMemory)
                _staging = new MemoryStream();
            else
                _staging = new FileStream(owner.TempFileName ?? Path.GetTempFileName(), FileMode.Create,
                    FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            // leaveOpen is true, so closing the deflater flushes its last block into staging but
            // keeps staging readable for WriteEntry.
            _deflater = new DeflateStream(_staging, GetLevel(owner.CompressionLevel), true);
        }

        private static CompressionLevel GetLevel(CompressionLevelEnum level)
        {
            switch (level)
            {
                case CompressionLevelEnum.NoCompression:
                    return CompressionLevel.NoCompression;
                case CompressionLevelEnum.BestSpeed:
                    return CompressionLevel.Fastest;
                case CompressionLevelEnum.BestCompression:
                    return CompressionLevel.SmallestSize;
                // Any other level value maps to Optimal.
                default:
                    return CompressionLevel.Optimal;
            }
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return !_done; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The CRC and the size follow the uncompressed bytes: writing "abc" adds 3 to _size
            // whatever the deflater produces.
            _crc = _crc32.Update(_crc, buffer, offset, count);
            _size += count;
            _deflater.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Drops the staged data: the entry is not added and the Dispose that follows writes
        /// nothing.
        /// </summary>
        internal void Finish()
        {
            if (_done) return;
            _done = true;
            _deflater.Close();
            _staging.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_done)
            {
                // The deflater is closed first so staging holds the complete compressed data
                // before its length is taken; Finish in the finally block closes staging even if
                // writing the entry throws.
                _deflater.Close();
                try
                {
                    WriteEntry();
                }
                finally
                {
                    Finish();
                }
            }
            base.Dispose(disposing);
        }

        private void WriteEntry()
        {
            C1ZipEntry entry = _entry;
            bool encrypted = entry.IsEncrypted;
            if (_staging.Length == 0)
                _staging.Write(new byte[] { 3, 0 }, 0, 2); // empty deflate data: one empty final block
            // The cast keeps the low 32 bits of the unsigned CRC held in the long.
            entry.Crc = (int)_crc;
            entry.UncompressedSize = _size;
            // Encrypted data is preceded by the encryption header, so that header counts toward
            // the compressed size.
            entry.CompressedSize = _staging.Length + (encrypted ? ZipCryptoStream.EncryptionHeaderSize : 0);

            Stream strm = null;
            try
            {
                strm = _owner.OpenFileStream(_owner.FileName);
                // the new entry takes the place of the old central directory
                strm.SetLength(_owner._baseOffs + _owner.CentralDirectoryOffset);
                strm.Position = strm.Length;
                // Offsets are stored relative to _baseOffs, where the archive begins in the
                // stream.
                entry.LocalHeaderOffset = strm.Position - _owner._baseOffs;
                entry.WriteLocalHeader(strm);

                Stream target = strm;
                if (encrypted)
                {
                    // not closed: its Close would close the archive stream
                    ZipCryptoStream encryptor = new ZipCryptoStream(entry, strm);
                    byte[] header = new byte[ZipCryptoStream.EncryptionHeaderSize];
                    // When a data descriptor follows, the header gets the entry's time in its
                    // upper 16 bits instead of the CRC.
                    encryptor.WriteHeader(entry.IsDataDescriptor ? (long)(entry.ModTime & 0xFFFF) << 16 : entry.Crc, header);
                    strm.Write(header, 0, header.Length);
                    target = encryptor;
                }
                _staging.Position = 0;
                // The staged bytes go through the encryptor when a password is set, while the
                // header above was written straight to the archive stream.
                C1ZipFile.CopyStream(target, _staging, _staging.Length);
                if (entry.IsDataDescriptor)
                {
                    // flag bit 3 promises a data descriptor behind the data
                    BinaryWriter bw = new BinaryWriter(strm);
                    bw.Write(0x08074b50);
                    bw.Write(entry.Crc);
                    // Zip64 entries carry 8-byte sizes in the descriptor; other entries have their
                    // sizes cut to 4 bytes.
                    if (entry.NeedsZip64())
                    {
                        bw.Write(entry.CompressedSize);
                        bw.Write(entry.UncompressedSize);
                    }
                    else
                    {
                        bw.Write((uint)entry.CompressedSize);
                        bw.Write((uint)entry.UncompressedSize);
                    }
                }

                _owner.EntryCollection.Add(entry);
                // The entry joins the collection before WriteArchive, so the rewritten central
                // directory lists it.
                _owner.WriteArchive(strm);
            }
            finally
            {
                _owner.CloseStream(strm);
            }
        }
    }
}

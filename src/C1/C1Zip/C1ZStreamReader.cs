/*
 * Reads one entry's data out of an archive stream without seeking and stops at the entry's
 * compressed size. For stored data it copies bytes straight through and counts down the compressed
 * bytes still left. For deflated data it stacks a decompressor on a second, stored-mode instance
 * of itself, so the decompressor sees exactly the entry's compressed bytes. Decompression errors
 * come out as ZStreamException, and closing releases the decompressor and also the archive stream,
 * but the archive stream only when OwnsBaseStream is set.
 */
using System;
using System.IO;
using System.IO.Compression;
using C1.C1Zip.ZLib;

namespace C1.C1Zip
{
    /// <summary>
    /// Read-only stream over the data of one entry: reads at most the compressed size from the
    /// base stream and gives the stored bytes (method 0) or inflates them (method 8).
    /// </summary>
    internal class C1ZStreamReader : Stream
    {
        private Stream _baseStream;
        private long _compressedLeft;
        private Stream _inflater;

        /// <summary>
        /// When set, Close also closes the base stream.
        /// </summary>
        internal bool OwnsBaseStream;

        internal C1ZStreamReader(Stream baseStream, bool zip, long sizeCompressed, int method)
        {
            _baseStream = baseStream;
            _compressedLeft = sizeCompressed;
            if (method == 8)
            {
                // the stored reader below bounds what the inflater can read ahead
                Stream raw = new C1ZStreamReader(baseStream, zip, sizeCompressed, 0);
                // The zip flag selects raw deflate data as stored in zip entries; otherwise the
                // data is expected with a zlib header and checksum.
                _inflater = zip
                    ? (Stream)new DeflateStream(raw, CompressionMode.Decompress)
                    : new ZLibStream(raw, CompressionMode.Decompress);
            }
            else if (method != 0)
            {
                // Any method other than 0 or 8 fails here at construction, before any byte is
                // read.
                throw new ZStreamException(string.Format(Localizer.Localize("Compression method {0} is not supported."), method));
            }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_inflater != null)
            {
                try
                {
                    return _inflater.Read(buffer, offset, count);
                }
                catch (InvalidDataException e)
                {
                    // Corrupt input is rethrown as ZStreamException, which callers such as
                    // CheckCRC32 let through.
                    throw new ZStreamException(Localizer.Localize("Compressed data is corrupted."), e);
                }
            }
            // Example: with 10 compressed bytes left and count 4096, at most 10 bytes are read;
            // once the count reaches 0 every read returns 0, which ends the stream.
            int cb = _baseStream.Read(buffer, offset, (int)Math.Min(count, _compressedLeft));
            _compressedLeft -= cb;
            return cb;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closing the decompressor also closes the inner stored reader, whose
                // OwnsBaseStream is false, so the archive stream stays open unless this outer
                // reader owns it.
                if (_inflater != null)
                    _inflater.Close();
                if (OwnsBaseStream)
                    _baseStream.Close();
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * Carries the progress of one copy in CopyWithProgress: the name passed for it (the entry name
 * when adding, the destination path when extracting), the total length, the bytes done so far and
 * a Cancel flag. The same instance is raised again after each chunk, so BytesProcessed grows from
 * event to event.
 */
using System;

namespace C1.C1Zip
{
    /// <summary>
    /// Provides data for the <see cref="C1ZipFile.Progress"/> event.
    /// </summary>
    public class ZipProgressEventArgs : EventArgs
        {
        /// <summary>
        /// The length arrives already resolved by CopyWithProgress, never as Int64.MaxValue.
        /// </summary>
        internal ZipProgressEventArgs(string fileName, long fileLength)
            {
            this._fileName = fileName;
            _fileLength = fileLength;
            }

        /// <summary>
        /// Gets the Zip file name.
        /// </summary>
        /// <value>The Zip file name.</value>
        public string FileName { get { return _fileName; } }

        /// <summary>
        /// Gets the "raw" file size (in bytes).
        /// </summary>
        /// <value>File length in bytes.</value>
        /// <remarks>
        /// This property throws an exception if the file is larger than Int32.MaxValue (2GB). 
        /// Use <see cref="FileLengthLong"/> instead.
        /// </remarks>
        public int FileLength
            {
            get
                {
                // Lengths above Int32.MaxValue, such as a 3 GB file, throw here; FileLengthLong
                // always works.
                if (_fileLength > Int32.MaxValue)
                    throw new ZipFileException(Localizer.Localize(C1ZipFile.LengthTooLargeMessage), FileName);
                return (int)_fileLength;
                }
            }

        /// <summary>
        /// Gets the "raw" file size (in bytes).
        /// </summary>
        /// <value>File length in bytes.</value>
        public long FileLengthLong
            {
            get { return _fileLength; }
            }

        /// <summary>
        /// Incremented by CopyWithProgress after each chunk; Position and PositionLong read it.
        /// </summary>
        internal long BytesProcessed = 0;

        /// <summary>
        /// Gets a value indicating If set to true, cancel ZIP operation.
        /// </summary>
        public bool Cancel
            {
            get { return _cancel; }
            set { _cancel = value; }
            }
        /// <summary>
        /// Starts false; the copy checks it after each event and returns false once it is set.
        /// </summary>
        private bool _cancel = false;

        /// <summary>
        /// Gets the current position the Zip file to the specified origin.
        /// </summary>
        public int Position
            {
            get
                {
                // Same 2 GB limit as FileLength; PositionLong has none.
                if (BytesProcessed > Int32.MaxValue)
                    throw new ZipFileException(Localizer.Localize(C1ZipFile.PositionTooLargeMessage), FileName);
                return (int)BytesProcessed;
                }
            }

        /// <summary>
        /// Gets the current position the Zip file to the specified origin.
        /// </summary>
        public long PositionLong
            {
            get { return BytesProcessed; }
            }

        internal string _fileName;
        private long _fileLength;
        }
    }

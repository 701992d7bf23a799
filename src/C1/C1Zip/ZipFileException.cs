using System;

namespace C1.C1Zip
{
    /// <summary>
    /// Exception thrown by <see cref="C1ZipFile"/> class methods.
    /// </summary>
    public class ZipFileException : System.IO.IOException
        {
        /// <summary>
        /// Initializes an instance of the <see cref="ZipFileException"/> class.
        /// </summary>
        /// <param name="msg">Error message.</param>
        public ZipFileException(string msg)
            : base(msg)
            {
            }

        /// <summary>
        /// Initializes an instance of the <see cref="ZipFileException"/> class.
        /// </summary>
        /// <param name="msg">Error message.</param>
        /// <param name="filename">Name of the file.</param>
        public ZipFileException(string msg, string filename)
            : base(msg)
            {
            }

        /// <summary>
        /// Initializes an instance of the <see cref="ZipFileException"/> class.
        /// </summary>
        /// <param name="msg">Error message.</param>
        /// <param name="filename">Name of the file.</param>
        /// <param name="innerException">InnerException instance.</param>
        public ZipFileException(string msg, string filename, Exception innerException)
            : base(msg, innerException)
            {
            }
        }
    }

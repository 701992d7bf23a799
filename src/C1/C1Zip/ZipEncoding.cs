/*
 * Holds one process-wide text encoding for entry names and comments, used by C1ZipFile whenever
 * UseUtf8Encoding is false; it starts as UTF-8.
 */
using System.Text;

namespace C1.C1Zip
{
    /// <summary>
    /// Encoding class for file names and comments in a ZIP archive.
    /// </summary>
    public class ZipEncoding
    {
        // ** members

        private static Encoding _encoding;

        // ** ctor
        private ZipEncoding()
        {
        }

        // ** object model
  
        /// <summary>
        /// Gets or sets text encoding used for file names and comments in a Zip archive.
        /// </summary>
        public static System.Text.Encoding Encoding
        {
            get
                {
                // Assigning null makes the next read fall back to UTF-8.
                if (_encoding == null) _encoding = System.Text.Encoding.UTF8;
                return _encoding;
                }
            set
                {
                _encoding = value;
                }
        }
    }
}

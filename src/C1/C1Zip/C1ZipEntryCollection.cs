using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace C1.C1Zip
{
    // Central Directory
    public class C1ZipEntryCollection : List<C1ZipEntry>
    {
        private C1ZipFile _file;
        // Ctor
        internal C1ZipEntryCollection(C1ZipFile file)
        {
            _file = file;
        }

        /// <summary>
        /// Gets the zip entry that has the specified name.
        /// </summary>
        public C1ZipEntry this[string name]
        {
            get
            {
                int index = IndexOf(name);
                if (index >= 0) return this[index];
                return null;
            }
        }

        /// <summary>
        /// Verifies if a zip file entry with the specified name exists in the collection.
        /// </summary>
        public bool Contains(string name)
        {
            return (IndexOf(name) >= 0);
        }

        /// <summary>
        /// Returns the index (in the collection) of a zip entry given its name.
        /// </summary>
        public int IndexOf(string name)
        {
            for (int i = 0; i < Count; ++i)
            {
                string curName = this[i].FileName;
                if (String.Equals(name, curName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary> Adds files from a stream.</summary>
        /// <param name="stream">Stream to write into the zip file.</param>
        /// <param name="entryName">Name of the entry to create.</param>
        /// <param name="dateTime">Last write date for the entry.</param>
        /// <exception cref="ArgumentNullException"><c>stream</c>, and <c>entryName</c> cannot be null.</exception>
        public void Add(Stream stream, string entryName, DateTime dateTime)
        {
            _file.AddStream(stream, entryName, dateTime);
        }

        /// <summary> Adds files from a stream.</summary>
        /// <param name="stream">Stream to write into the zip file.</param>
        /// <param name="entryName">Name of the entry to create.</param>
        /// <exception cref="ArgumentNullException"><c>stream</c>, and <c>entryName</c> cannot be null.</exception>
        public void Add(Stream stream, string entryName)
        {
            DateTime mod = DateTime.Now;

            FileStream fileStream = stream as FileStream;
            if (fileStream != null)
            {
                try
                {
                    string name = fileStream.Name;
                    if (name != null)
                    {
                        if (System.IO.File.Exists(name) || System.IO.Directory.Exists(name))
                        {
                            mod = File.GetLastWriteTime(name);
                        }
                    }
                }
                catch { }
            }
            Add(stream, entryName, mod);
        }

        // <summary>Adds a file to this zip.</summary>
        /// <param name="fileName">Name of the file to add.</param>
        /// <exception cref="FileNotFoundException">If the file cannot be found.</exception>
		/// <exception cref="ArgumentNullException"><c>fileName</c> cannot be null.</exception>
		/// <exception cref="ArgumentException"><c>fileName</c> cannot be the zip file itself.</exception>
        public void Add(string fileName)
        {
            Add(fileName, 0);
        }

        // <summary>Adds files to this zip.</summary>
        /// <param name="fileNames">Files to add.</param>
        /// <exception cref="FileNotFoundException">If a file cannot be found.</exception>
		/// <exception cref="ArgumentNullException"><c>fileNames</c> cannot be null.</exception>
		/// <exception cref="ArgumentException"><c>fileNames</c> cannot include the zip file itself.</exception>
        public void Add(string[] fileNames)
        {
            foreach (string fileName in fileNames)
            {
                Add(fileName, 0);
            }
        }

        /// <summary> Adds a file to this zip keeping a number of sub paths.</summary>
        /// <param name="fileName">Name of the file to add.</param>
        /// <param name="pathLevels">Number of sub paths to keep.</param>
        /// <exception cref="FileNotFoundException">If the file cannot be found.</exception>
		/// <exception cref="ArgumentNullException"><c>fileName</c> cannot be null.</exception>
		/// <exception cref="ArgumentException"><c>fileName</c> cannot be the zip file itself.</exception>
        public void Add(string fileName, int pathLevels)
        {
            string entryName = BuildEntryName(fileName, pathLevels);
            Add(fileName, entryName);
        }

        /// <summary>Adds a file to the Entry Collection</summary>
        /// <param name="fileName">Name of the file to add.</param>
        /// <param name="entryName">Name to be used for the file in the zip archive. If empty, the file
        /// name is used.</param>
		/// <exception cref="ArgumentNullException"><c>fileName</c> cannot be null.</exception>
		/// <exception cref="ArgumentException"><c>fileName</c> cannot be the zip file itself.</exception>
        /// <exception cref="FileNotFoundException">If the file cannot be found.</exception>
        public void Add(string fileName, string entryName)
        {
            DateTime lastWriteDate = ((fileName != null) && (System.IO.File.Exists(fileName) || System.IO.Directory.Exists(fileName))) ? System.IO.File.GetLastWriteTime(fileName) : DateTime.Now;
            Add(fileName, entryName, lastWriteDate);
        }

        /// <summary>Adds a file to the Entry Collection.</summary>
        /// <param name="fileName">Name of the file to add.</param>
        /// <param name="entryName">Name to be used for the file in the zip archive.</param>
        /// <param name="dateTime">Last write time for the file.</param>
        /// <exception cref="ArgumentNullException"><c>fileName</c> cannot be null.</exception>
        /// <exception cref="ArgumentException"><c>fileName</c> cannot be the zip file itself.</exception>
        public void Add(string fileName, string entryName, DateTime dateTime)
        {
            if (String.Equals(fileName, _file.FileName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(Localizer.Localize("Can't add a zip file to itself."));
            }

            bool fileExists = System.IO.File.Exists(fileName);
            bool directoryExists = !fileExists && System.IO.Directory.Exists(fileName);

            if (!fileExists && !directoryExists)
            {
                throw new FileNotFoundException(string.Format(Localizer.Localize("File not found: '{0}'."), fileName));
            }

            _file.AddFile(fileName, entryName, dateTime);
        }

        /// <summary>Adds a folder (including contents and sub folders) to the Entry 
        /// Collection.</summary>
        /// <param name="path">Path to the folder</param>
        public void AddFolder(string path)
        {
            AddFolder(path, "*.*", true, 0);
        }

        /// <summary>Adds a folder (including contents and sub folders) to the Entry 
        /// Collection with the specified pattern.</summary>
        /// <param name="path">Path to the folder</param>
        /// <param name="searchPattern">Wildcards pattern used to search inside folder</param>
        public void AddFolder(string path, string searchPattern)
        {
            AddFolder(path, searchPattern, true, 0);
        }

        /// <summary>Adds a folder (including contents and sub folders) to the Entry 
        /// Collection with the specified pattern.</summary>
        /// <param name="path">Path to the folder</param>
        /// <param name="searchPattern">Wildcards pattern used to search inside folder</param>
        /// <param name="includeSubfolders">Include Subfolders</param>
        public void AddFolder(string path, string searchPattern, bool includeSubfolders)
        {
            AddFolder(path, searchPattern, includeSubfolders, 0);
        }

        /// <summary>Used internally (recursive call)</summary>
        private void AddFolder(string path, string pattern, bool includeData, int level)
        {
            string[] fileNames = Directory.GetFiles(path, pattern);
            string[] directoryNames = Directory.GetDirectories(path);

            // if No file and no subdir, add the directory itself.
            if ((fileNames.Length == 0) && (directoryNames.Length == 0) && (level > 0))
            {
                Add(path, level - 1);
            }

            foreach (string fileName in fileNames)
            {
                Add(fileName, level);
            }

            if (includeData)
            {
                foreach (string directoryName in directoryNames)
                {
                    AddFolder(directoryName, pattern, true, level + 1);
                }
            }
        }

        /// <summary>Extracts all entries in this zip into a specified folder.</summary>
        public void ExtractFolder(string path)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            if (string.IsNullOrEmpty(path))
            {
                path = ".";
            }
            string rootPath = Path.GetFullPath(path);
            if (!rootPath.EndsWith(separator))
            {
                rootPath += separator;
            }

            foreach (C1ZipEntry ze in this)
            {
                string entryName = ze.FileName;

                string fullName = Path.Combine(path, Path.GetDirectoryName(entryName));
                string fileName = Path.GetFileName(entryName);

                string destDirectory = Path.GetFullPath(string.IsNullOrEmpty(fullName) ? "." : fullName);
                if (!destDirectory.EndsWith(separator))
                {
                    destDirectory += separator;
                }
                if (!destDirectory.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) ||
                    (fileName.Length > 0 && !Path.GetFullPath(Path.Combine(destDirectory, fileName)).StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ZipFileException(Localizer.Localize("Entry is outside of the target folder."), entryName);
                }

                if (!Directory.Exists(fullName))
                    Directory.CreateDirectory(fullName);

                // Extract the file
                Extract(ze.FileName, Path.Combine(fullName, fileName));
            }
        }

        // <summary>Removes a file from this zip based on the specified index.</summary>
        /// <param name="index">Index of the file to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException">If index is greater than count of the entries in this zip or if index is negative.</exception>
        public void Remove(int index)
        {
            _file.RemoveEntryAt(index);
        }

        /// <summary>Removes files from this zip based on the specified file name.</summary>
        /// <param name="fileName">Name of the file to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException">If index is greater than count of the entries in this zip or if index is negative.</exception>
        public void Remove(string fileName)
        {
            Remove(IndexOf(fileName));
        }

        /// <summary>Removes files from this zip based on the specified indices.</summary>
        /// <param name="indices">Indices of the files to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException"> 
        /// In cases: null array, if index is greater than count of entries in this zip or if index is negative.
        /// </exception>
        public void Remove(int[] indices)
        {
            _file.RemoveEntries(indices);
        }

        /// <summary>Removes files from this zip based on the specified file names.</summary>
        /// <param name="entryNames">Names of the files to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException"> 
        /// In cases: null array, if index is greater than count of the entries in this zip or if index is negative.
        /// </exception>
        public void Remove(string[] entryNames)
        {
            int[] indices = new int[entryNames.Length];
            for (int i = 0; i < entryNames.Length; ++i)
            {
                indices[i] = this.IndexOf(entryNames[i]);
            }

            this.Remove(indices);
        }



        /// <summary>
        /// Uncompresses the file in the zip archive that has the specified index and gives it the specified name.
        /// </summary>
        ///<param name="index">Index of the file.</param>
        ///<param name="destFileName">Name to be used for the uncompressed file.</param>
        ///<exception cref="IndexOutOfRangeException"> The file with the specified index couldnt be found in the
        /// zip archive.</exception>
		///<exception cref="ArgumentNullException"><c>destFileName</c> cannot be null.</exception>
		///<exception cref="ArgumentException"><c>destFileName</c> cannot be the zip file itself.</exception>
        public void Extract(int index, string destFileName)
        {
            if (String.Equals(destFileName, _file.FileName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(Localizer.Localize("Can't extract entry over parent zip file."), destFileName);
            }
            if ((index < 0) || (index >= this.Count))
            {
                throw new IndexOutOfRangeException(Localizer.Localize("Invalid index or entry name."));
            }

            _file.ExtractEntry(index, destFileName);

        }

        /// <summary>Uncompresses the file in the zip archive that has the specified name and gives it the specified name.</summary>
        /// <param name="entryName">Name of the entry.</param>
        /// <param name="destFileName">Name to be used for the uncompressed file.</param>
		///<exception cref="ArgumentNullException"><c>destFileName</c> cannot be null.</exception>
		///<exception cref="ArgumentException"><c>destFileName</c> cannot be the zip file itself.</exception>
        /// <exception cref="IndexOutOfRangeException"> The file with the specified name couldnt be found in the
        /// zip archive.</exception>
        public void Extract(string entryName, string destFileName)
        {
            int index = IndexOf(entryName);
            Extract(index, destFileName);
        }

        /// <summary>Uncompresses the file with the specified index (in same path as Zip File).</summary>
        /// <param name="index">Index of the entry.</param>
        ///<exception cref="ArgumentNullException"> <c>destFileName</c> could not be null.</exception>
        /// <exception cref="IndexOutOfRangeException"> The file with the specified index couldnt be found in the
        /// zip archive.</exception>
        public void Extract(int index)
        {
            if ((index < 0) || (index >= this.Count))
            {
                throw new IndexOutOfRangeException(Localizer.Localize("Invalid index or entry name."));
            }
            string path = _file.FileName.Length > 0 ? Path.GetDirectoryName(_file.FileName) : string.Empty;
            if (path.Length > 0)
            {
                path = path + Path.DirectorySeparatorChar;
            }
            path += Path.GetFileName(_file.Entries[index].FileName);
            this.Extract(index, path);
        }

        /// <summary>Uncompresses the file with the specified name (in same path as Zip File).</summary>
        /// <param name="entryName">Name of the entry in the zip file.</param>
        ///<exception cref="ArgumentNullException"><c>destFileName</c> cannot be null.</exception>
        /// <exception cref="IndexOutOfRangeException"> The file with the specified name couldnt be found in the
        /// zip archive.</exception>
        public void Extract(string entryName)
        {
            int index = IndexOf(entryName);
            this.Extract(index);
        }


        /// <summary>
        /// Compresses and adds a new file entry to this zip file.
        /// </summary>
        /// <param name="entryName">Name of the file to be compressed and added.</param>
        /// <param name="useMemory">When false use a temporary file to store compressed data. Used when zip ends to updated the central directory.<br/>If true use memory, faster for small files, slower for big files and generates an OutOfMemoryException</br></param>
        public Stream OpenWriter(string entryName, bool useMemory)
        {
            return OpenWriter(entryName, DateTime.Now, useMemory);
        }

        /// <summary>
        /// Compresses and adds a new file entry to this zip file.
        /// </summary>
        /// <param name="entryName">Name of the file to be compressed and added.</param>
        /// <param name="dateTime">Last Write Time for the file stored in the zip archive.<br>Used when modifying archives (AddUpdate ZipFileMode)</br></param>
        /// <param name="useMemory">When false use a temporary file to store compressed data. Used when zip ends to updated the central directory.<br/>If true use memory, faster for small files, slower for big files and generates an OutOfMemoryException</br></param>
        /// <returns>Stream to write compressed data.</returns>
        /// <exception cref="ArgumentNullException">The parameter <c>entryName</c> cannot be null.</exception>
        public Stream OpenWriter(string entryName, DateTime dateTime, bool useMemory)
        {
            return _file.CreateEntryStream(entryName, dateTime, useMemory);
        }

        #region internal implementation

        internal static string BuildEntryName(string fileName, int pathLevels)
        {
            string entryName = Path.GetFileName(fileName);
            DirectoryInfo dirInfo = new DirectoryInfo(fileName);

            for (int i = 0; i < pathLevels; ++i)
            {
                entryName = string.Format("{0}{1}{2}", dirInfo.Parent.Name, Path.DirectorySeparatorChar, entryName);
                dirInfo = dirInfo.Parent;
            }

            return entryName;
        }
        #endregion
    }
}

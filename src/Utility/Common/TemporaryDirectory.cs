using System;
using System.IO;

namespace TrackIt.Utility.Common
{
    /// <summary>
    /// A uniquely named folder under the system temp path that is deleted on dispose.
    /// </summary>
    public sealed class TemporaryDirectory : IDisposable
    {
        private TemporaryDirectory(DirectoryInfo directory)
        {
            Directory = directory;
        }

        /// <summary>
        /// Gets the folder.
        /// </summary>
        public DirectoryInfo Directory { get; private set; }

        /// <summary>
        /// Creates a new temporary directory.
        /// </summary>
        public static TemporaryDirectory Create()
        {
            return new TemporaryDirectory(System.IO.Directory.CreateTempSubdirectory());
        }

        /// <summary>
        /// Deletes the folder and everything in it.
        /// </summary>
        public void Dispose()
        {
            Directory.Refresh();

            if (Directory.Exists)
            {
                FileSystemUtility.DeleteDirectory(Directory);
            }
        }
    }
}

using System.IO;

namespace TrackIt.Utility.Common
{
    /// <summary>
    /// Helpers for folders and files.
    /// </summary>
    public static class FileSystemUtility
    {
        /// <summary>
        /// Deletes the directory and everything in it.
        /// </summary>
        public static void DeleteDirectory(DirectoryInfo directory)
        {
            directory.Delete(true);
        }

        /// <summary>
        /// Copies the source directory into the destination, creating folders and overwriting files.
        /// </summary>
        public static void CopyDirectory(DirectoryInfo source, DirectoryInfo destination)
        {
            destination.Create();

            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(destination.FullName, file.Name), true);
            }

            foreach (DirectoryInfo subdirectory in source.GetDirectories())
            {
                CopyDirectory(subdirectory, new DirectoryInfo(Path.Combine(destination.FullName, subdirectory.Name)));
            }
        }
    }
}

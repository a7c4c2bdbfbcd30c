using System;
using System.Collections.Generic;
using System.IO;

using TrackIt.Utility.Common;

namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// An extracted deployment catalog: the components and versions of one build.
    /// </summary>
    public class DeploymentCatalog : IDisposable
    {
        internal const string ComponentsFolderName = "Components";
        internal const string VersionInfoFolderName = "VersionInfo";
        internal const string CurrentVersionFileName = "CurrentVersion.txt";

        private readonly TemporaryDirectory catalogDirectory;
        private readonly List<ProductVersionInfo> versions = new List<ProductVersionInfo>();

        internal DeploymentCatalog(TemporaryDirectory catalogDirectory)
        {
            this.catalogDirectory = catalogDirectory;
            string catalogPath = catalogDirectory.Directory.FullName;

            foreach (FileInfo versionInfoFile in new DirectoryInfo(Path.Combine(catalogPath, VersionInfoFolderName)).GetFiles())
            {
                versions.Add(ReadVersionInfo(versionInfoFile));
            }

            CurrentVersionInfo = ReadVersionInfo(new FileInfo(Path.Combine(catalogPath, CurrentVersionFileName)));
            versions.Add(CurrentVersionInfo);
        }

        /// <summary>Gets the version the catalog deploys.</summary>
        public ProductVersionInfo CurrentVersionInfo { get; private set; }

        /// <summary>
        /// Reads the version number a version info file holds.
        /// </summary>
        internal static ProductVersionInfo ReadVersionInfo(FileInfo versionInfoFile)
        {
            return new ProductVersionInfo(File.ReadAllText(versionInfoFile.FullName).Trim());
        }

        /// <summary>
        /// Gets the catalog's version with the given number.
        /// </summary>
        public ProductVersionInfo GetVersionInfo(string versionNumber)
        {
            return versions.Find(version => version.VersionNameString == versionNumber);
        }

        /// <summary>
        /// Determines whether the catalog can update a system of the given version.
        /// </summary>
        public bool CanUpdateFromVersion(ProductVersionInfo productVersionInfo)
        {
            return versions.Contains(productVersionInfo);
        }

        /// <summary>
        /// Gets the catalog's folder of a component.
        /// </summary>
        public DirectoryInfo GetComponentDirectory(DeployableComponent component)
        {
            return new DirectoryInfo(Path.Combine(catalogDirectory.Directory.FullName, ComponentsFolderName, component.ToString()));
        }

        /// <summary>
        /// Deletes the extracted catalog.
        /// </summary>
        public void Dispose()
        {
            catalogDirectory.Dispose();
        }
    }
}

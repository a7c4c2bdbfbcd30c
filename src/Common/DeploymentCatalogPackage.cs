using System.IO;
using System.IO.Compression;

using TrackIt.Utility.Common;

namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// A zip file holding the components (Components/), the version info files (VersionInfo/)
    /// and the current version (CurrentVersion.txt) of one build.
    /// </summary>
    public class DeploymentCatalogPackage
    {
        private readonly FileInfo packageFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentCatalogPackage"/> class.
        /// </summary>
        public DeploymentCatalogPackage(FileInfo packageFile)
        {
            this.packageFile = packageFile;
        }

        /// <summary>
        /// Writes a package file, replacing an older one.
        /// </summary>
        public static void PackageDeploymentCatalog(DirectoryInfo deploymentCatalogSource, DirectoryInfo versionInfoSourceDirectory, FileInfo currentBuildVersionFile, FileInfo packageFile)
        {
            using (TemporaryDirectory stagingDirectory = TemporaryDirectory.Create())
            {
                string stagingPath = stagingDirectory.Directory.FullName;
                FileSystemUtility.CopyDirectory(deploymentCatalogSource, new DirectoryInfo(Path.Combine(stagingPath, DeploymentCatalog.ComponentsFolderName)));
                FileSystemUtility.CopyDirectory(versionInfoSourceDirectory, new DirectoryInfo(Path.Combine(stagingPath, DeploymentCatalog.VersionInfoFolderName)));
                currentBuildVersionFile.CopyTo(Path.Combine(stagingPath, DeploymentCatalog.CurrentVersionFileName));

                packageFile.Delete();
                ZipFile.CreateFromDirectory(stagingPath, packageFile.FullName);
            }
        }

        /// <summary>
        /// Unpacks the package into a temporary folder.
        /// </summary>
        public DeploymentCatalog ExtractDeploymentCatalog()
        {
            TemporaryDirectory catalogDirectory = TemporaryDirectory.Create();
            ZipFile.ExtractToDirectory(packageFile.FullName, catalogDirectory.Directory.FullName);

            return new DeploymentCatalog(catalogDirectory);
        }
    }
}

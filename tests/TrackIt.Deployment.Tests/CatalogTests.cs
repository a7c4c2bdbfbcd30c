/*
 * Packages the sample product's catalog folder, version files and current-version file into a zip,
 * then opens that zip to check which versions it accepts updates from and that component configs
 * still hold their $(...) tokens; a second call with absent folders must throw and leave no zip
 * behind.
 */
using System.IO;

using TrackIt.Deployment.Common;
using Xunit;

namespace TrackIt.Deployment.Tests
{
    public class CatalogTests : DeploymentTest
    {
        [Fact]
        public void PackageDeploymentCatalog_PackagesComponentsAndVersions()
        {
            FileInfo package = new FileInfo(Path.Combine(Root.Directory.FullName, "Catalog.zip"));
            // The arguments are, in order, the component folder, the folder of known-version
            // files, the current-version file and the zip to write.
            Deployment.PackageDeploymentCatalog(new DirectoryInfo(Path.Combine(Source.FullName, "Catalog")), new DirectoryInfo(Path.Combine(Source.FullName, "VersionInfo")), new FileInfo(Path.Combine(Source.FullName, "CurrentVersion.txt")), package);

            using (DeploymentCatalog catalog = new DeploymentCatalogPackage(package).ExtractDeploymentCatalog())
            {
                Assert.Equal("1.1.0", catalog.CurrentVersionInfo.VersionNameString);
                // Updates are accepted from an older known version and from the current version
                // itself, but not from a version newer than 1.1.0.
                Assert.True(catalog.CanUpdateFromVersion(new ProductVersionInfo("1.0.0")));
                Assert.True(catalog.CanUpdateFromVersion(catalog.GetVersionInfo("1.1.0")));
                Assert.False(catalog.CanUpdateFromVersion(new ProductVersionInfo("1.2.0")));
                // The packaged configs are templates: the $(...) tokens are still in place for
                // install to fill.
                Assert.Contains("$(DatabaseName)", Read(catalog.GetComponentDirectory(DeployableComponent.Server), "Server.config"));
                Assert.Contains("$(WebRoot)", Read(catalog.GetComponentDirectory(DeployableComponent.Web), "Web.config"));
            }

            FileInfo missingPackage = new FileInfo(Path.Combine(Root.Directory.FullName, "Missing.zip"));
            // These folders under Root were never created, so the directory lookup throws; the
            // earlier zip stands in the current-version slot.
            Assert.Throws<DirectoryNotFoundException>(() => Deployment.PackageDeploymentCatalog(Folder("NoCatalog"), Folder("NoVersionInfo"), package, missingPackage));
            // A failed packaging must not leave a partial zip at its target path.
            Assert.False(missingPackage.Exists);
        }
    }
}

/*
 * Drives the web and server component lifecycle on per-test folders and a per-test database:
 * install, update from an older catalog, full uninstall and a development reset. Each test builds
 * DeploymentValues through CreateValues, runs one SystemDeployment operation on them, and then
 * checks the config files written to disk and the component versions and deployed-component list
 * kept in those same values.
 */
using System.IO;

using TrackIt.Deployment.Common;
using Xunit;

namespace TrackIt.Deployment.Tests
{
    public class ComponentTests : DeploymentTest
    {
        [Fact]
        public void InstallWeb_DeploysWebWithItsValues()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.InstallWeb(values);

            string config = Read(values.WebRoot, "Web.config");
            // Install fills tokens it has a value for, such as SystemRoot, but leaves
            // $(IsDevelopmentEnvironment) untouched; ResetDevelopment below is what sets it to
            // True.
            Assert.Contains("value=\"" + values.SystemRoot.FullName + "\"", config);
            Assert.Contains("value=\"$(IsDevelopmentEnvironment)\"", config);
            Assert.Equal("1.1.0", values.GetComponentVersionNumber(DeployableComponent.Web));
            // Web is the only component listed because no server was installed in this test.
            Assert.Equal(new DeployableComponent[] { DeployableComponent.Web }, values.LocallyDeployedComponents);
        }

        [Fact]
        public void UpdateWeb_ReplacesOlderWeb()
        {
            DeploymentValues values = CreateValues("1.0.0");
            Deployment.InstallWeb(values);
            Assert.Equal("1.0.0", values.GetComponentVersionNumber(DeployableComponent.Web));
            // Overwriting the config with a marker lets the last check prove the update rewrote
            // the file.
            File.WriteAllText(Path.Combine(values.WebRoot.FullName, "Web.config"), "old");

            // A package built at 1.1.0 is what makes UpdateWeb move Web from 1.0.0 to 1.1.0.
            values.DeploymentCatalogPackageFile = PackageCatalog("1.1.0");
            Deployment.UpdateWeb(values);

            Assert.Equal("1.1.0", values.GetComponentVersionNumber(DeployableComponent.Web));
            Assert.Contains(values.WebRoot.FullName, Read(values.WebRoot, "Web.config"));
        }

        [Fact]
        public void Uninstall_RemovesWebBeforeServer()
        {
            DeploymentValues values = CreateValues("1.1.0");
            // Were Server removed first, it would take Web's folder with it and Web's removal would fail.
            values.WebRoot = new DirectoryInfo(Path.Combine(values.SystemRoot.FullName, "Web"));
            // ResetDevelopment installs both components, which gives Uninstall a nested Web folder
            // to remove.
            Deployment.ResetDevelopment(values);

            Deployment.Uninstall(values);

            // The whole SystemRoot is gone, and with it the Web folder nested inside.
            Assert.False(Directory.Exists(values.SystemRoot.FullName));
            Assert.Empty(values.LocallyDeployedComponents);
        }

        [Fact]
        public void ResetDevelopment_InstallsBothAndWritesTheValues()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.ResetDevelopment(values);

            Assert.Contains("value=\"True\"", Read(values.SystemRoot, "Server.config"));
            Assert.Contains("value=\"True\"", Read(values.WebRoot, "Web.config"));
            // The values file holds Name=value lines, so the unique database name shows up as
            // DatabaseName=test....
            Assert.Contains("DatabaseName=" + Name, File.ReadAllLines(Path.Combine(values.SystemRoot.FullName, "DevelopmentEnvironment.values")));
        }
    }
}

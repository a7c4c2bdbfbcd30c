using System.IO;
using System.Text.RegularExpressions;

using TrackIt.Deployment.Common;
using TrackIt.Utility.Common;

namespace TrackIt.Deployment.Component
{
    /// <summary>
    /// Installs or updates one component from a deployment catalog.
    /// </summary>
    public class ComponentDeployer
    {
        private readonly DeploymentValues deploymentValues;
        private readonly DeploymentCatalog deploymentCatalog;
        private readonly DeployableComponent component;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentDeployer"/> class.
        /// </summary>
        public ComponentDeployer(DeploymentValues deploymentValues, DeploymentCatalog deploymentCatalog, DeployableComponent component)
        {
            this.deploymentValues = deploymentValues;
            this.deploymentCatalog = deploymentCatalog;
            this.component = component;
        }

        /// <summary>
        /// Installs the component.
        /// </summary>
        public void Install(DirectoryInfo stagingDirectory)
        {
            Deploy(stagingDirectory);
        }

        /// <summary>
        /// Updates the component to the catalog's version.
        /// </summary>
        public void Update(DirectoryInfo stagingDirectory)
        {
            Deploy(stagingDirectory);
        }

        private void Deploy(DirectoryInfo stagingDirectory)
        {
            FileSystemUtility.CopyDirectory(deploymentCatalog.GetComponentDirectory(component), stagingDirectory);

            // Each $(Name) in a config file becomes the deployment value Name; unknown names stay.
            foreach (FileInfo configFile in stagingDirectory.GetFiles("*.config", SearchOption.AllDirectories))
            {
                string text = File.ReadAllText(configFile.FullName);
                text = Regex.Replace(text, @"\$\((\w+)\)", match => deploymentValues.Values[match.Groups[1].Value] ?? match.Value);
                File.WriteAllText(configFile.FullName, text);
            }

            FileSystemUtility.CopyDirectory(stagingDirectory, deploymentValues.GetComponentDirectory(component));
            deploymentValues.SetComponentVersionNumber(component, deploymentCatalog.CurrentVersionInfo.VersionNameString);
        }
    }
}

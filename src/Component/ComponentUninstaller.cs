using TrackIt.Deployment.Common;
using TrackIt.Utility.Common;

namespace TrackIt.Deployment.Component
{
    /// <summary>
    /// Removes one component from this machine.
    /// </summary>
    public class ComponentUninstaller
    {
        private readonly DeployableComponent component;
        private readonly DeploymentValues deploymentValues;

        private ComponentUninstaller(DeployableComponent component, DeploymentValues deploymentValues)
        {
            this.component = component;
            this.deploymentValues = deploymentValues;
        }

        /// <summary>
        /// Creates the uninstaller of a component.
        /// </summary>
        public static ComponentUninstaller Create(DeployableComponent component, DeploymentValues deploymentValues, DeploymentCatalog deploymentCatalog)
        {
            return new ComponentUninstaller(component, deploymentValues);
        }

        /// <summary>
        /// Deletes the component's folder and clears its version number.
        /// </summary>
        public void Uninstall()
        {
            FileSystemUtility.DeleteDirectory(deploymentValues.GetComponentDirectory(component));
            deploymentValues.SetComponentVersionNumber(component, null);
        }
    }
}

using System.IO;

using TrackIt.Deployment.Common;
using TrackIt.Utility.Common;

namespace TrackIt.Deployment.Component
{
    /// <summary>
    /// Copies one component's folder into a backup set and back.
    /// </summary>
    public class ComponentBackupRestore
    {
        private readonly DeploymentValues deploymentValues;
        private readonly DeployableComponent component;
        private readonly DirectoryInfo backupDirectory;

        internal ComponentBackupRestore(DeploymentValues deploymentValues, DeployableComponent component, BackupSet backupSet)
        {
            this.deploymentValues = deploymentValues;
            this.component = component;
            backupDirectory = new DirectoryInfo(Path.Combine(backupSet.ComponentsDirectory.FullName, component.ToString()));
        }

        /// <summary>
        /// Copies the component's folder into the backup set.
        /// </summary>
        public void Backup(ComponentBackupOptions componentBackupOptions, DeploymentCatalog deploymentCatalog)
        {
            FileSystemUtility.CopyDirectory(deploymentValues.GetComponentDirectory(component), backupDirectory);

            // The search index lies in the system root, so only the Server copy holds it.
            DirectoryInfo copiedSearchIndex = new DirectoryInfo(Path.Combine(backupDirectory.FullName, deploymentValues.SearchIndexDirectory.Name));

            if (componentBackupOptions.HasFlag(ComponentBackupOptions.ExcludeSearchIndex) && component == DeployableComponent.Server && copiedSearchIndex.Exists)
            {
                FileSystemUtility.DeleteDirectory(copiedSearchIndex);
            }
        }

        /// <summary>
        /// Copies the backed up folder back into the component's folder.
        /// </summary>
        public void Restore(DeploymentCatalog deploymentCatalog)
        {
            FileSystemUtility.CopyDirectory(backupDirectory, deploymentValues.GetComponentDirectory(component));
        }
    }
}

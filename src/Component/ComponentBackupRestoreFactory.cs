using TrackIt.Deployment.Common;

namespace TrackIt.Deployment.Component
{
    /// <summary>
    /// Creates the backup and restore handler of a component.
    /// </summary>
    public class ComponentBackupRestoreFactory
    {
        /// <summary>
        /// Creates the backup and restore handler of a component.
        /// </summary>
        public ComponentBackupRestore Create(DeploymentValues deploymentValues, DeployableComponent component, BackupSet backupSet)
        {
            return new ComponentBackupRestore(deploymentValues, component, backupSet);
        }
    }
}

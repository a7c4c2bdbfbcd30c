using System.Collections.Specialized;
using System.IO;

namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// A backup folder: the deployment values in BackupSet.properties, the database dump and the components.
    /// </summary>
    public class BackupSet
    {
        private const string PropertiesFileName = "BackupSet.properties";

        private readonly DirectoryInfo directory;

        private BackupSet(DirectoryInfo directory)
        {
            this.directory = directory;
            Properties = new NameValueCollection();
        }

        /// <summary>Gets the backed up deployment values; null for a missing name.</summary>
        public NameValueCollection Properties { get; private set; }

        /// <summary>Gets the folder holding one folder per backed up component.</summary>
        public DirectoryInfo ComponentsDirectory
        {
            get { return new DirectoryInfo(Path.Combine(directory.FullName, "Components")); }
        }

        /// <summary>Gets the database dump file.</summary>
        public FileInfo DatabaseBackupFile
        {
            get { return new FileInfo(Path.Combine(directory.FullName, "Database.backup")); }
        }

        /// <summary>Gets a value indicating whether the set holds a database dump.</summary>
        public bool ContainsDatabaseBackup
        {
            get { return DatabaseBackupFile.Exists; }
        }

        /// <summary>Gets a value indicating whether the set holds components.</summary>
        public bool ContainsComponentsBackup
        {
            get { return ComponentsDirectory.Exists; }
        }

        /// <summary>
        /// Creates the backup set folder and copies every deployment value into the properties.
        /// </summary>
        public static BackupSet Create(DirectoryInfo destination, DeploymentValues deploymentValues)
        {
            destination.Create();
            BackupSet backupSet = new BackupSet(destination);
            backupSet.Properties.Add(deploymentValues.Values);

            return backupSet;
        }

        /// <summary>
        /// Loads a saved backup set.
        /// </summary>
        public static BackupSet Load(DirectoryInfo location)
        {
            BackupSet backupSet = new BackupSet(location);

            foreach (string line in File.ReadAllLines(Path.Combine(location.FullName, PropertiesFileName)))
            {
                int separator = line.IndexOf('=');
                backupSet.Properties[line.Substring(0, separator)] = line.Substring(separator + 1);
            }

            return backupSet;
        }

        /// <summary>
        /// Writes the properties to BackupSet.properties.
        /// </summary>
        public void Save()
        {
            DeploymentValues.WriteValues(Properties, new FileInfo(Path.Combine(directory.FullName, PropertiesFileName)));
        }
    }
}

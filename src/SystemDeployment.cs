using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

using TrackIt.Deployment.Common;
using TrackIt.Deployment.Component;
using TrackIt.Deployment.Database.Execution;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using TrackIt.Utility.Encryption;

namespace TrackIt.Deployment
{
    /// <summary>
    /// The various modes for backing up a system.
    /// </summary>
    public enum BackupOption
    {
        /// <summary>Don't back up anything.</summary>
        Unknown,
        /// <summary>Back up just the database.</summary>
        Database,        
        /// <summary>Back up just the system components.</summary>
        Components,
        /// <summary>Back up both the database and the system components.</summary>
        Full
    }

    /// <summary>
    /// Implements the various actions that can be taken to install, update, remove, back up, and restore the system.
    /// </summary>
    public class SystemDeployment
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SystemDeployment"/> class.
        /// </summary>
        public SystemDeployment()
        {
        }

        /// <summary>
        /// Installs the server.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="administratorDatabaseCredentials">The administrator database credentials.</param>
        /// <param name="administratorUserName">Name of the administrator user.</param>
        /// <param name="administratorPassword">The administrator password.</param>
        /// <param name="administratorLicenseType">Type of the administrator license.</param>
        public void InstallServer(DeploymentValues deploymentValues, DatabaseCredentials administratorDatabaseCredentials, string administratorUserName, string administratorPassword, string administratorLicenseType)
        {
            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                InstallComponent(deploymentValues, DeployableComponent.Server, deploymentCatalog);
            }

            // The database is created and the administrator user added after the Server component
            // is installed, because the upgrade command reads its scripts from the Database folder
            // under SystemRoot. A failed upgrade throws; a failed administrator user is only logged.
            InstallDatabase(deploymentValues, administratorDatabaseCredentials, administratorUserName, administratorPassword, administratorLicenseType);
        }

        /// <summary>
        /// Installs the web.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        public void InstallWeb(DeploymentValues deploymentValues)
        {
            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                InstallComponent(deploymentValues, DeployableComponent.Web, deploymentCatalog);
            }
        }

        /// <summary>
        /// Installs to development.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="backupSetLocation">Location of the backup set.</param>
        /// <param name="restoreToDatabaseConnectionInfo">The database connection info to restore to.</param>
        public void InstallToDevelopment(DeploymentValues deploymentValues, DirectoryInfo backupSetLocation, DatabaseConnectionInfo restoreToDatabaseConnectionInfo)
        {
            deploymentValues.SetDevelopmentEnvironmentValues();

            DeployableComponentCollection componentsToInstall = new DeployableComponentCollection();
            componentsToInstall.Add(DeployableComponent.Server);
            componentsToInstall.Add(DeployableComponent.Web);

            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                InstallComponents(deploymentValues, componentsToInstall, deploymentCatalog);
            }

            // The components are installed before the backup set is loaded, so a missing or
            // unreadable backup set is found only after Server and Web are already in place.
            BackupSet backupSet = BackupSet.Load(backupSetLocation);

            // This restore passes false for validateVersion, so a backup set from any version is
            // accepted here. An older one is then brought up to date by the update step inside
            // Restore.
            Restore(deploymentValues, backupSet, restoreToDatabaseConnectionInfo, false);

            // The development values are written only after both the install and the restore
            // succeed. An exception in either step leaves them unwritten.
            deploymentValues.WriteDevelopmentEnvironmentValues();
        }

        /// <summary>
        /// Resets the development. Useful when your configuration changes an must repackage all files.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        public void ResetDevelopment(DeploymentValues deploymentValues)
        {
            deploymentValues.SetDevelopmentEnvironmentValues();

            DeployableComponentCollection componentsToInstall = new DeployableComponentCollection();
            componentsToInstall.Add(DeployableComponent.Server);
            componentsToInstall.Add(DeployableComponent.Web);

            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                InstallComponents(deploymentValues, componentsToInstall,  deploymentCatalog);
            }

            deploymentValues.WriteDevelopmentEnvironmentValues();
        }

        /// <summary>
        /// Updates the server.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="administratorDatabaseCredentials">The administrator database credentials.</param>
        public void UpdateServer(DeploymentValues deploymentValues, DatabaseCredentials administratorDatabaseCredentials)
        {
            // The server files are updated before the database upgrade, which UpdateSystem also
            // does. The upgrade command then reads its scripts from the Database folder under
            // SystemRoot.
            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                UpdateComponent(deploymentValues, DeployableComponent.Server, deploymentCatalog);
            }

            UpdateDatabase(deploymentValues, administratorDatabaseCredentials);
        }

        /// <summary>
        /// Updates the web.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        public void UpdateWeb(DeploymentValues deploymentValues)
        {
            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                UpdateComponent(deploymentValues, DeployableComponent.Web, deploymentCatalog);
            }
        }

        /// <summary>
        /// Uninstalls the system.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        public void Uninstall(DeploymentValues deploymentValues)
        {
            // Sort and Reverse below act on the collection this property returns. If that is the
            // stored instance rather than a copy, its order changes for every later reader.
            DeployableComponentCollection componentsToUninstall = deploymentValues.LocallyDeployedComponents;

            //Remove the components in reverse order.  For example uninstall Services first, then Web, then Server.
            componentsToUninstall.Sort();
            // The order is the enum's sort order reversed, so components that sort later are
            // removed first and Server goes last.
            componentsToUninstall.Reverse();

            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                foreach (DeployableComponent deployableComponent in componentsToUninstall)
                {
                    UninstallComponent(deploymentValues, deployableComponent, deploymentCatalog);
                }
            }
        }

        /// <summary>
        /// Deletes the database.
        /// </summary>
        /// <param name="administrativeDatabaseConnectioninfo">The administrative database connectioninfo.</param>
        public void DeleteDatabase(DatabaseConnectionInfo administrativeDatabaseConnectioninfo)
        {
            DatabaseAdministratorFactory databaseAdministratorFactory = new DatabaseAdministratorFactory();
            DatabaseAdministrator databaseAdministrator = databaseAdministratorFactory.GetDatabaseAdministrator(administrativeDatabaseConnectioninfo);
            databaseAdministrator.DeleteDatabase(); 
        }

        /// <summary>
        /// Backs up the specified destination.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="destination">The destination.</param>
        public void Backup(DeploymentValues deploymentValues, DirectoryInfo destination, BackupOption backupOption, ComponentBackupOptions componentBackupOptions, DatabaseBackupOption databaseBackupOption, DatabaseCredentials administratorDatabaseCredentials)
        {
            Log.Info("Begin Backup.");
            Log.Info(ValueUtility.GetValuesAsCSVString(backupOption));

            // The backup set is created in the destination before the option is checked. With
            // BackupOption.Unknown the NotSupportedException below is thrown after creation, and
            // Save is never reached.
            BackupSet backupSet = BackupSet.Create(destination, deploymentValues);

            switch (backupOption)
            {
                case BackupOption.Database:
                    BackupDatabase(deploymentValues, destination, databaseBackupOption, administratorDatabaseCredentials, backupSet);
                    break;

                case BackupOption.Components:
                    using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
                    {
                        BackupComponents(deploymentValues, destination, componentBackupOptions, backupSet, deploymentCatalog);
                    }
                    break;

                case BackupOption.Full:
                    // For a full backup the database is backed up before the components. Each part
                    // writes into the same backup set, which is saved once at the end.
                    BackupDatabase(deploymentValues, destination, databaseBackupOption, administratorDatabaseCredentials, backupSet);

                    using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
                    {
                        BackupComponents(deploymentValues, destination, componentBackupOptions, backupSet, deploymentCatalog);
                    }
                    break;

                default:
                    throw new NotSupportedException("Unknown BackupOption: " + backupOption);
            }

            backupSet.Save();

            Log.Info("End Backup.");
        }

        /// <summary>
        /// Restores the specified backup set.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="backupSet">The backup set.</param>
        /// <param name="databaseConnectionInfo">The database connection info.</param>
        /// <param name="validateVersion">if set to <c>true</c> [validate version].</param>
        public void Restore(DeploymentValues deploymentValues, BackupSet backupSet, DatabaseConnectionInfo databaseConnectionInfo, bool validateVersion)
        {
            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                // Get system versions
                string preRestoreServerVersionNumber = deploymentValues.GetComponentVersionNumber(DeployableComponent.Server);
                string preRestoreServerVersionNumberKey = deploymentValues.GetComponentVersionNumberKey(DeployableComponent.Server);
                // The backup set stores the server version under the same key that
                // deploymentValues uses, so the two versions below are compared under one name.
                // This lookup happens before any restore step, because the restore may overwrite
                // deploymentValues.
                string backupSetServerVersionNumber = backupSet.Properties[preRestoreServerVersionNumberKey];
                ProductVersionInfo preRestoreServerVersionInfo = deploymentCatalog.GetVersionInfo(preRestoreServerVersionNumber);
                ProductVersionInfo backupSetServerVersionInfo = deploymentCatalog.GetVersionInfo(backupSetServerVersionNumber);

                if (validateVersion)
                {
                    // Check to ensure the backup set version matches the target(server) version installed.
                    ValidateVersionForRestore(deploymentValues, backupSet, backupSetServerVersionInfo, preRestoreServerVersionInfo);
                }

                if (backupSet.ContainsDatabaseBackup)
                {
                    // Restore database backup if found
                    Log.Info("Backup set contains a database backup. Attempting to restore database.");
                    RestoreDatabase(deploymentValues, backupSet, databaseConnectionInfo);
                }
                else
                {
                    // Database was not backed up
                    SetDatabaseDeploymentValues(deploymentValues, backupSet);
                }

                if (backupSet.ContainsComponentsBackup)
                {
                    // Restore any components backed up
                    Log.Info("Backup set contains one or more components. Attempting to restore the component(s).");
                    // Only backed-up components that are deployed on this machine are restored.
                    // Any others are skipped without a message.
                    RestoreComponents(deploymentValues, backupSet, deploymentCatalog);
                }

                // Version for comparison;
                string message = "preRestoreServerVersionNumber={0}, postRestoreServerVersionNumber={1}";
                Log.Info(message, preRestoreServerVersionNumber, backupSetServerVersionNumber);
                // CompareTo greater than zero means the installed server version is newer than the
                // version in the backup set. Only then does the system update run, and it runs
                // after the database and components are restored so that it upgrades the restored
                // data and files. With equal versions, or a newer backup set, nothing is updated.
                bool doUpdateSystem = preRestoreServerVersionInfo.CompareTo(backupSetServerVersionInfo) > 0;
                // Update system once all files are restored (server, web, and services)
                if (doUpdateSystem)
                {
                    Log.Info("BackupSet is from an earlier version than the target version.  System update starting.");
                    UpdateSystem(deploymentValues, databaseConnectionInfo);
                }
                else
                {
                    Log.Info("BackupSet is not from an earlier version than the target version.  System update not necessary.");
                }
            }

            // This runs after the catalog is disposed and only when the restore got this far. An
            // exception earlier leaves the search index in place.
            DeleteSearchIndex(deploymentValues);
        }

        /// <summary>
        /// Packages the SQL scripts.
        /// </summary>
        /// <param name="sourceScriptDirectory">The source script directory.</param>
        /// <param name="deploymentLibraryDirectory">The deployment library directory.</param>
        /// <param name="productVersionInfoDirectory">The product version info directory.</param>
        /// <param name="currentVersionString">The current version string.</param>
        public void PackageSqlScripts(DirectoryInfo sourceScriptDirectory, DirectoryInfo deploymentLibraryDirectory, DirectoryInfo productVersionInfoDirectory, string currentVersionString)
        {
            Collection<string> cmdLineArgs = new Collection<string>();
            cmdLineArgs.Add("-Command");
            cmdLineArgs.Add("PackageSqlScripts");
            cmdLineArgs.Add("-SourceScriptDirectory");
            // Paths are wrapped in quotes so that directories containing spaces reach the
            // installer as a single argument.
            cmdLineArgs.Add("\"" + sourceScriptDirectory.FullName + "\"");
            cmdLineArgs.Add("-DeploymentLibraryDirectory");
            cmdLineArgs.Add("\"" + deploymentLibraryDirectory.FullName + "\"");
            cmdLineArgs.Add("-ProductVersionInfoDirectory");
            cmdLineArgs.Add("\"" + productVersionInfoDirectory.FullName + "\"");
            cmdLineArgs.Add("-CurrentVersionString");
            cmdLineArgs.Add("\"" + currentVersionString + "\"");

            string[] args = new string[cmdLineArgs.Count];
            cmdLineArgs.CopyTo(args, 0);

            Installer installer = new Installer();
            int runResult = installer.RunCommand(args);

            if (runResult != 0)
            {
                throw new DeploymentException(DeploymentErrorCode.DatabaseCommandFailed, "PackageSqlScripts");
            }
        }

        /// <summary>
        /// Packages the deployment catalog.
        /// </summary>
        /// <param name="deploymentCatalogSource">The deployment catalog source.</param>
        /// <param name="versionInfoSourceDirectory">Version info source DirectoryInfo.</param>
        /// <param name="currentBuildVersionFile">Current build version File.</param>
        /// <param name="packageFile">The package file.</param>
        public void PackageDeploymentCatalog(DirectoryInfo deploymentCatalogSource, DirectoryInfo versionInfoSourceDirectory, FileInfo currentBuildVersionFile, FileInfo packageFile)
        {
            DeploymentCatalogPackage.PackageDeploymentCatalog(deploymentCatalogSource, versionInfoSourceDirectory, currentBuildVersionFile, packageFile);
        }

        /// <summary>
        /// Determines whether this instance is valid for update given the location.
        /// </summary>
        /// <param name="deploymentValues">Used database information and deployment catalog location.</param>
        /// <returns>True if incoming small system is valid for an update of the database.</returns>
        public bool IsValidForUpdate(DeploymentValues deploymentValues)
        {
            // This check needs the schema-owner connection and a readable version from the
            // database. It returns true only when the catalog can update from the version found.
            ValueUtility.AssertNotNullObject("deploymentValues", deploymentValues);

            bool isValid = false;

            DatabaseAdministrator databaseAdministrator = GetDatabaseAdministrator(deploymentValues);

            // The database is opened as the schema owner, using the password decrypted from
            // deploymentValues.
            ProductVersionInfo databaseVersionInfo = databaseAdministrator.ReadProductVersionInfo(false);

            DeploymentCatalogPackage deploymentCatalogPackage = new DeploymentCatalogPackage(deploymentValues.DeploymentCatalogPackageFile);

            using (DeploymentCatalog deploymentCatalog = deploymentCatalogPackage.ExtractDeploymentCatalog())
            {
                isValid = deploymentCatalog.CanUpdateFromVersion(databaseVersionInfo);

                if (!isValid)
                {
                    Log.Error(DeploymentConstants.UserMessageLoggingCategory, "System is invalid for applying update.  Unrecognized database version {0}", databaseVersionInfo.VersionNameString);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Queries the metadata.
        /// </summary>
        /// <typeparam name="T">Type of result expected from the metadata query.</typeparam>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="metadataQuery">The metadata query.</param>
        /// <returns>
        /// The result of the metadata query.
        /// </returns>
        public T QueryMetadata<T>(DeploymentValues deploymentValues, MetadataQuery metadataQuery) where T : class
        {
            ValueUtility.AssertNotNullObject("deploymentValues", deploymentValues);
            ValueUtility.AssertNotNullObject("metadataQuery", metadataQuery);

            DatabaseAdministrator databaseAdministrator = GetDatabaseAdministrator(deploymentValues);

            T result = databaseAdministrator.QueryMetadata<T>(metadataQuery);

            return result;
        }

        /// <summary>
        /// Maintains the database indexes.
        /// </summary>
        public void MaintainDatabaseIndexes(DeploymentValues deploymentValues)
        {
            ValueUtility.AssertNotNullObject("deploymentValues", deploymentValues);

            DatabaseAdministrator databaseAdministrator = GetDatabaseAdministrator(deploymentValues);

            databaseAdministrator.MaintainIndexes();
        }
                
        /// <summary>
        /// Installs the components.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="componentsToInstall">The components to install.</param>
        /// <param name="deploymentCatalog">The deployment catalog.</param>
        private void InstallComponents(DeploymentValues deploymentValues, DeployableComponentCollection componentsToInstall, DeploymentCatalog deploymentCatalog)
        {
            foreach (DeployableComponent deployableComponent in componentsToInstall)
            {
                InstallComponent(deploymentValues, deployableComponent, deploymentCatalog);
            }
        }

        /// <summary>
        /// Installs the component.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="componentToInstall">The component to install.</param>
        /// <param name="deploymentCatalog">The deployment catalog.</param>
        private void InstallComponent(DeploymentValues deploymentValues, DeployableComponent componentToInstall, DeploymentCatalog deploymentCatalog)
        {
            // Each component gets its own temporary directory, and the directory is removed when
            // the using block ends, even if the install throws.
            using (TemporaryDirectory tempDirectory = TemporaryDirectory.Create())
            {
                ComponentDeployer componentDeployer = new ComponentDeployer(deploymentValues, deploymentCatalog, componentToInstall);
                componentDeployer.Install(tempDirectory.Directory);
            }
        }

        /// <summary>
        /// Updates the system.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="administratorDatabaseConnectionInfo">The administrator database connection info.</param>
        private void UpdateSystem(DeploymentValues deploymentValues, DatabaseConnectionInfo administratorDatabaseConnectionInfo)
        {
            using (DeploymentCatalog deploymentCatalog = ExtractDeploymentCatalog(deploymentValues.DeploymentCatalogPackageFile))
            {
                foreach (DeployableComponent deployableComponent in deploymentValues.LocallyDeployedComponents)
                {
                    UpdateComponent(deploymentValues, deployableComponent, deploymentCatalog);
                }
            }

            // The update uses only the credentials part of the connection info. The server and
            // database name come from deploymentValues, not from the connection info.
            UpdateDatabase(deploymentValues, administratorDatabaseConnectionInfo.DatabaseCredentials);
        }

        /// <summary>
        /// Restores the components from a backupset.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="backupSet">The backup set.</param>
        /// <param name="deploymentCatalog">The deployment catalog.</param>
        private void RestoreComponents(DeploymentValues deploymentValues, BackupSet backupSet, DeploymentCatalog deploymentCatalog)
        {
            DirectoryInfo[] componentsDirectoriesBackedUp = backupSet.ComponentsDirectory.GetDirectories();

            // Restore available deployable components
            foreach (DirectoryInfo directoryInfo in componentsDirectoriesBackedUp)
            {
                string dirName = directoryInfo.Name;
                // Each subfolder name must be the exact name of a DeployableComponent value.
                // Enum.Parse throws on any other folder name, which stops the whole restore
                // partway through.
                DeployableComponent componentToRestore = (DeployableComponent)Enum.Parse(typeof(DeployableComponent), dirName);

                if (deploymentValues.IsLocallyDeployed(componentToRestore))
                {
                    RestoreComponent(deploymentValues, backupSet, componentToRestore, deploymentCatalog);
                }
            }
        }

        /// <summary>
        /// Restores the specified deployable component.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="backupSet">The backup set.</param>
        /// <param name="deployableComponent">The deployable component.</param>
        /// <param name="deploymentCatalog">The deployment catalog.</param>
        private void RestoreComponent(DeploymentValues deploymentValues, BackupSet backupSet, DeployableComponent deployableComponent, DeploymentCatalog deploymentCatalog)
        {
            ComponentBackupRestoreFactory backupRestoreFactory = new ComponentBackupRestoreFactory();
            ComponentBackupRestore backupRestore = backupRestoreFactory.Create(deploymentValues, deployableComponent, backupSet);
            backupRestore.Restore(deploymentCatalog);
        }

        /// <summary>
        /// Restores the database.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="backupSet">The backup set.</param>
        private void RestoreDatabase(DeploymentValues deploymentValues, BackupSet backupSet, DatabaseConnectionInfo restoreToDatabaseConnectionInfo)
        {
            DatabaseBackupRestore databaseBackupRestore = DatabaseBackupRestore.Create(restoreToDatabaseConnectionInfo);
            databaseBackupRestore.Restore(deploymentValues, backupSet);
        }

        /// <summary>
        /// Uninstalls the component.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="componentToUninstall">The component to uninstall.</param>
        /// <param name="deploymentCatalog">The deployment catalog.</param>
        private void UninstallComponent(DeploymentValues deploymentValues, DeployableComponent componentToUninstall, DeploymentCatalog deploymentCatalog)
        {
            ComponentUninstaller componentUninstaller = ComponentUninstaller.Create(componentToUninstall, deploymentValues, deploymentCatalog);
            componentUninstaller.Uninstall();
        }

        /// <summary>
        /// Installs the database.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="administratorDatabaseCredentials">The administrator database credentials.</param>
        /// <param name="administratorUserName">Name of the administrator user.</param>
        /// <param name="administratorPassword">The administrator password.</param>
        /// <param name="administratorLicenseType">Type of the administrator license.</param>
        private void InstallDatabase(DeploymentValues deploymentValues, DatabaseCredentials administratorDatabaseCredentials, string administratorUserName, string administratorPassword, string administratorLicenseType)
        {
            UpdateDatabase(deploymentValues, administratorDatabaseCredentials);

            CreateAdministratorUser(deploymentValues, administratorDatabaseCredentials, administratorUserName, administratorPassword, administratorLicenseType);
        }

        /// <summary>
        /// Creates the administrator technician.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="administratorDatabaseCredentials">The administrator database credentials.</param>
        /// <param name="administratorUserName">Name of the administrator user.</param>
        /// <param name="administratorPassword">The administrator password.</param>
        /// <param name="administratorLicenseType">Type of the administrator license.</param>
        private void CreateAdministratorUser(DeploymentValues deploymentValues, DatabaseCredentials administratorDatabaseCredentials, string administratorUserName, string administratorPassword, string administratorLicenseType)
        {
            Collection<string> cmdLineArgs = new Collection<string>();
            cmdLineArgs.Add("-Command");
            cmdLineArgs.Add("CreateTrackItAdministratorUser");
            cmdLineArgs.Add("-DBMS");
            cmdLineArgs.Add("\"" + deploymentValues.DatabaseType.ToString() + "\"");
            cmdLineArgs.Add("-Server");
            cmdLineArgs.Add("\"" + deploymentValues.DatabaseServerName + "\"");
            cmdLineArgs.Add("-Database");
            cmdLineArgs.Add("\"" + deploymentValues.DatabaseName + "\"");

            // With integrated security no user name or password is passed. Otherwise both are
            // quoted as single arguments, so values that contain spaces stay intact.
            if (administratorDatabaseCredentials.UseIntegratedSecurity)
            {
                cmdLineArgs.Add("-UseIntegratedSecurity");
                cmdLineArgs.Add("\"" + administratorDatabaseCredentials.UseIntegratedSecurity.ToString() + "\"");
            }
            else
            {
                cmdLineArgs.Add("-User");
                cmdLineArgs.Add("\"" + administratorDatabaseCredentials.UserName + "\"");
                cmdLineArgs.Add("-Password");
                cmdLineArgs.Add("\"" + administratorDatabaseCredentials.Password + "\"");
            }

            cmdLineArgs.Add("-DatabaseEnvironmentSuffix");
            cmdLineArgs.Add("\"" + deploymentValues.EnvironmentSuffix + "\"");
            cmdLineArgs.Add("-SystemCulture");
            cmdLineArgs.Add("\"" + deploymentValues.SystemCultureName + "\"");
            cmdLineArgs.Add("-DeploymentLibraryDirectory");
            cmdLineArgs.Add("\"" + Path.Combine(deploymentValues.SystemRoot.FullName, "Database") + "\"");
            cmdLineArgs.Add("-EncryptedDatabaseEnvironmentUserPassword");
            // The encrypted password, the admin user id, the admin password and the license type
            // are passed without quotes. A value containing a space would therefore be split into
            // separate arguments.
            cmdLineArgs.Add(deploymentValues.EncryptedSystemDatabasePassword);

            cmdLineArgs.Add("-CreateAdminUserId");
            cmdLineArgs.Add(administratorUserName);
            cmdLineArgs.Add("-CreateAdminUserPassword");
            cmdLineArgs.Add(administratorPassword);
            cmdLineArgs.Add("-CreateAdminUserLicenseType_CNB");
            cmdLineArgs.Add(administratorLicenseType);

            string[] args = new string[cmdLineArgs.Count];
            cmdLineArgs.CopyTo(args, 0);

            Installer installer = new Installer();
            int runResult = installer.RunCommand(args);

            // A nonzero exit code is only logged as a user message. The caller is not told, so
            // installation continues without the administrator user.
            if (runResult != 0)
            {
                Log.Error(DeploymentConstants.UserMessageLoggingCategory, "A problem occured while creating the Administrator technician.");
            }
        }

        /// <summary>
        /// Updates the database.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="administratorDatabaseCredentials">The administrator database credentials.</param>
        private void UpdateDatabase(DeploymentValues deploymentValues, DatabaseCredentials administratorDatabaseCredentials)
        {
            Collection<string> cmdLineArgs = new Collection<string>();
            cmdLineArgs.Add("-Command");
            cmdLineArgs.Add("UpgradeDatabase");
            cmdLineArgs.Add("-DBMS");
            cmdLineArgs.Add("\"" + deploymentValues.DatabaseType.ToString() + "\"");
            cmdLineArgs.Add("-Server");
            cmdLineArgs.Add("\"" + deploymentValues.DatabaseServerName + "\"");
            cmdLineArgs.Add("-Database");
            cmdLineArgs.Add("\"" + deploymentValues.DatabaseName + "\"");
            
            if (administratorDatabaseCredentials.UseIntegratedSecurity)
            {
                cmdLineArgs.Add("-UseIntegratedSecurity");
                cmdLineArgs.Add("\"" + administratorDatabaseCredentials.UseIntegratedSecurity.ToString() + "\"");
            }
            else
            {
                cmdLineArgs.Add("-User");
                cmdLineArgs.Add("\"" + administratorDatabaseCredentials.UserName + "\"");
                cmdLineArgs.Add("-Password");
                cmdLineArgs.Add("\"" + administratorDatabaseCredentials.Password + "\"");
            }

            cmdLineArgs.Add("-DatabaseEnvironmentSuffix");
            cmdLineArgs.Add("\"" + deploymentValues.EnvironmentSuffix + "\"");
            
            // The culture argument is left out when the culture name is null or empty, and the
            // installer then uses its own default. CreateAdministratorUser always passes it.
            if (ValueUtility.IsNotEmptyOrNullString(deploymentValues.SystemCultureName))
            {
                cmdLineArgs.Add("-SystemCulture");
                cmdLineArgs.Add("\"" + deploymentValues.SystemCultureName + "\"");
            }
            
            cmdLineArgs.Add("-DeploymentLibraryDirectory");
            cmdLineArgs.Add("\"" + Path.Combine(deploymentValues.SystemRoot.FullName, "Database") + "\"");
            cmdLineArgs.Add("-EncryptedDatabaseEnvironmentUserPassword");
            cmdLineArgs.Add(deploymentValues.EncryptedSystemDatabasePassword);

            string[] args = new string[cmdLineArgs.Count];
            cmdLineArgs.CopyTo(args, 0);

            Installer installer = new Installer();
            // Unlike the administrator user, a failed upgrade is thrown, so that install, update
            // and restore stop rather than finish with a database that was not upgraded.
            int runResult = installer.RunCommand(args);

            if (runResult != 0)
            {
                Log.Error(DeploymentConstants.UserMessageLoggingCategory, "A problem occured while updating the database.");
                throw new DeploymentException(DeploymentErrorCode.DatabaseCommandFailed, "UpgradeDatabase");
            }
        }

        /// <summary>
        /// Updates the component.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="componentToUpdate">The component to update.</param>
        /// <param name="deploymentCatalog">The deployment catalog.</param>
        private void UpdateComponent(DeploymentValues deploymentValues, DeployableComponent componentToUpdate, DeploymentCatalog deploymentCatalog)
        {
            using (TemporaryDirectory tempDirectory = TemporaryDirectory.Create())
            {
                ComponentDeployer componentDeployer = new ComponentDeployer(deploymentValues, deploymentCatalog, componentToUpdate);
                componentDeployer.Update(tempDirectory.Directory);
            }
        }

        /// <summary>
        /// Backs up the database.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="databaseBackupOption">The database backup option.</param>
        /// <param name="administratorDatabaseCredentials">The administrator database credentials.</param>
        /// <param name="backupSet">The backup set.</param>
        private void BackupDatabase(DeploymentValues deploymentValues, DirectoryInfo destination, DatabaseBackupOption databaseBackupOption, DatabaseCredentials administratorDatabaseCredentials, BackupSet backupSet)
        {
            DatabaseBackupRestore databaseBackupRestore = DatabaseBackupRestore.Create(deploymentValues.DatabaseInfo, administratorDatabaseCredentials);
            databaseBackupRestore.Backup(deploymentValues, databaseBackupOption, backupSet);
        }

        /// <summary>
        /// Backups the components.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="componentBackupOptions">The component backup options.</param>
        /// <param name="backupSet">The backup set.</param>
        /// <param name="deploymentCatalog">The deployment catalog.</param>
        private void BackupComponents(DeploymentValues deploymentValues, DirectoryInfo destination, ComponentBackupOptions componentBackupOptions, BackupSet backupSet, DeploymentCatalog deploymentCatalog)
        {
            foreach (DeployableComponent deployableComponent in deploymentValues.LocallyDeployedComponents)
            {
                // A backup/restore handler is created for each locally deployed component. Every
                // component is backed up with the same options and into the same backup set.
                ComponentBackupRestoreFactory backupRestoreFactory = new ComponentBackupRestoreFactory();
                ComponentBackupRestore backupRestore = backupRestoreFactory.Create(deploymentValues, deployableComponent, backupSet);
                backupRestore.Backup(componentBackupOptions, deploymentCatalog);
            }
        }

        /// <summary>
        /// Extracts the deployment catalog.
        /// </summary>
        /// <param name="deploymentCatalogFile">The deployment catalog file.</param>
        /// <returns>An extracted deployment catalog from a package file.</returns>
        private DeploymentCatalog ExtractDeploymentCatalog(FileInfo deploymentCatalogFile)
        {
            // The caller owns the returned catalog and must dispose it. Every public caller does
            // so with a using block.
            DeploymentCatalogPackage deploymentCatalogPackage = new DeploymentCatalogPackage(deploymentCatalogFile);

            DeploymentCatalog deploymentCatalog = deploymentCatalogPackage.ExtractDeploymentCatalog();

            return deploymentCatalog;
        }

        /// <summary>
        /// Validates the version for backup/restore.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="backupSet">The backup set.</param>
        /// <param name="backupSetServerVersionInfo">The backup set server version info.</param>
        /// <param name="preRestoreServerVersionInfo">The pre restore server version info.</param>
        private void ValidateVersionForRestore(DeploymentValues deploymentValues, BackupSet backupSet, ProductVersionInfo backupSetServerVersionInfo, ProductVersionInfo preRestoreServerVersionInfo)
        {
            ValueUtility.AssertNotNullObject("deploymentValues", deploymentValues);
            // The checks run before any logging, so a version missing from the catalog fails here
            // rather than as a null dereference.
            ValueUtility.AssertNotNullObject("backupSetVersionInfo", backupSetServerVersionInfo);
            ValueUtility.AssertNotNullObject("preRestoreServerVersionNumber", preRestoreServerVersionInfo);
               
            Log.Info("Validating BackupSet version {0} against Target version {1}.", backupSetServerVersionInfo.VersionNameString, preRestoreServerVersionInfo.VersionNameString);
            
            // The two versions must be equal, not just compatible, so a newer or older backup set
            // is rejected when validation is on.
            if (preRestoreServerVersionInfo.Equals(backupSetServerVersionInfo))
            {
                Log.Info("Backup set version number and target version number match.");

                // Only this one version name gets the extra patch check, and every other matching
                // version returns at once. For this version, equal version names are not enough:
                // the backup set's "Update946551" property must also equal
                // deploymentValues.Update946551, or the restore stops.
                if (preRestoreServerVersionInfo.VersionNameString == DeploymentValues.ThurstonVersionNumber)
                {
                   Log.Info("Begin checking Thurston security patch level (TL946551).");

                    // int.Parse throws if the backup set has no "Update946551" property or its
                    // value is not an integer, so a backup set of this version that lacks the
                    // property cannot be restored while validation is on.
                    int backupSetBackupPatchValue = int.Parse(backupSet.Properties["Update946551"]);
                    Log.Info("BackupSet patch value={0} Target patch value={1}", backupSetBackupPatchValue, deploymentValues.Update946551);

                    if (backupSetBackupPatchValue == deploymentValues.Update946551)
                    {
                        Log.Info("BackupSet patch level matches target patch level.");
                        return;
                    }

                    Log.Info("BackupSet patch level does not match target patch level.");

                    string backupSetVersion = null;
                    string targetVersion = null;

                    // Any patch value other than 1 is reported as "not applied" for the backup
                    // set. For example, a backup set value of 0 against a target value of 1 reads
                    // as "not applied" in the backup and "applied" on the target.
                    if (backupSetBackupPatchValue == 1)
                    {
                        backupSetVersion = backupSetServerVersionInfo.VersionNameString + " with update TL946551 applied.";
                        targetVersion = preRestoreServerVersionInfo.VersionNameString + "  with update TL946551 not applied.";
                    }
                    else
                    {
                        backupSetVersion = backupSetServerVersionInfo.VersionNameString + " update from TL946551 not applied.";
                        targetVersion = preRestoreServerVersionInfo.VersionNameString + " update from TL946551 applied.";
                    }

                    throw new DeploymentException(DeploymentErrorCode.BackupSetVersionDoesNotMatchTargetVersion, backupSetVersion, targetVersion);
                }

                Log.Info("BackupSet version matches the target version.");
                return;
            }

            Log.Error("BackupSet version does not match the target version.");
            throw new DeploymentException(DeploymentErrorCode.BackupSetVersionDoesNotMatchTargetVersion, backupSetServerVersionInfo.VersionNameString, preRestoreServerVersionInfo.VersionNameString);
        }

        /// <summary>
        /// Deletes the search index.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        private void DeleteSearchIndex(DeploymentValues deploymentValues)
        {
            // A failed delete is logged and swallowed, so the restore is still reported as
            // successful even if the search index remains.
            try
            {
                // Delete Search Index
                if (Directory.Exists(deploymentValues.SearchIndexDirectory.FullName))
                {
                    FileSystemUtility.DeleteDirectory(deploymentValues.SearchIndexDirectory);
                }
            }
            catch (Exception exception)
            {
                Log.Error(DeploymentConstants.UserMessageLoggingCategory, exception, "The search index directory could not be deleted. Directory located at {0}", deploymentValues.SearchIndexDirectory);
            }
        }

        /// <summary>
        /// Sets the database deployment values.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <param name="backupSet">The backup set.</param>
        private void SetDatabaseDeploymentValues(DeploymentValues deploymentValues, BackupSet backupSet)
        {
            deploymentValues.DatabaseName = backupSet.Properties["DatabaseName"];
            deploymentValues.DatabaseServerName = backupSet.Properties["DatabaseServerName"];
            deploymentValues.EnvironmentSuffix = backupSet.Properties["EnvironmentSuffix"];
            deploymentValues.EncryptedSystemDatabasePassword = backupSet.Properties["EncryptedSystemDatabasePassword"];
        }

        /// <summary>
        /// Gets the database administrator.
        /// </summary>
        /// <param name="deploymentValues">The deployment values.</param>
        /// <returns>A database administrator connected as the schema owner.</returns>
        private DatabaseAdministrator GetDatabaseAdministrator(DeploymentValues deploymentValues)
        {
            // The password is decrypted at each call and connects as the schema owner user, not as
            // the administrator credentials the other operations take.
            string systemDatabasePassword = ComponentEncryption.DecryptData(deploymentValues.EncryptedSystemDatabasePassword);
            DatabaseCredentials databaseCredentials = new DatabaseCredentials(deploymentValues.SchemaOwnerDatabaseUser, systemDatabasePassword);

            DatabaseConnectionInfo databaseConnectionInfo = new DatabaseConnectionInfo(deploymentValues.DatabaseInfo, databaseCredentials);

            DatabaseAdministratorFactory databaseAdministratorFactory = new DatabaseAdministratorFactory();
            DatabaseAdministrator databaseAdministrator = databaseAdministratorFactory.GetDatabaseAdministrator(databaseConnectionInfo);

            return databaseAdministrator;
        }
    }
}

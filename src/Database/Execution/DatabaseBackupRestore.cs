/*
 * Runs pg_dump and pg_restore as child processes against the server and database held by one
 * DatabaseConnectionInfo. Backup writes the dump to the backup set's database file. Restore first
 * has a DatabaseAdministrator prepare the target under the instance's credentials, then runs
 * pg_restore as the schema owner named in the backup set's properties, and only then copies
 * server, database, suffix and password into the deployment values. Both go through RunTool, which
 * throws a DeploymentException on a nonzero exit code.
 */
using System.Collections.Generic;
using System.Diagnostics;

using TrackIt.Deployment.Common;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Encryption;

namespace TrackIt.Deployment.Database.Execution
{
    /// <summary>
    /// Backs up and restores a database with PostgreSQL's pg_dump and pg_restore.
    /// </summary>
    public class DatabaseBackupRestore
    {
        private readonly DatabaseConnectionInfo databaseConnectionInfo;

        private DatabaseBackupRestore(DatabaseConnectionInfo databaseConnectionInfo)
        {
            this.databaseConnectionInfo = databaseConnectionInfo;
        }

        /// <summary>
        /// Creates the backup and restore of a database.
        /// </summary>
        public static DatabaseBackupRestore Create(DatabaseInfo databaseInfo, DatabaseCredentials databaseCredentials)
        {
            return Create(new DatabaseConnectionInfo(databaseInfo, databaseCredentials));
        }

        /// <summary>
        /// Creates the backup and restore of a database.
        /// </summary>
        public static DatabaseBackupRestore Create(DatabaseConnectionInfo databaseConnectionInfo)
        {
            return new DatabaseBackupRestore(databaseConnectionInfo);
        }

        /// <summary>
        /// Dumps the database into the backup set.
        /// </summary>
        public void Backup(DeploymentValues deploymentValues, DatabaseBackupOption databaseBackupOption, BackupSet backupSet)
        {
            // -Fc asks pg_dump for its custom archive format, which pg_restore reads and which
            // compresses by default.
            List<string> arguments = new List<string> { "-Fc", "-f", backupSet.DatabaseBackupFile.FullName };

            if (databaseBackupOption == DatabaseBackupOption.Uncompressed)
            {
                // Compression level 0 keeps the custom format but stores the data uncompressed.
                arguments.AddRange(new string[] { "-Z", "0" });
            }

            RunTool("pg_dump", databaseConnectionInfo.DatabaseCredentials, arguments);
        }

        /// <summary>
        /// Restores the backup set's dump into the database as the backup set's schema owner,
        /// creating role and database where they are missing, and points the deployment values at it.
        /// </summary>
        public void Restore(DeploymentValues deploymentValues, BackupSet backupSet)
        {
            string environmentSuffix = backupSet.Properties["EnvironmentSuffix"];
            string encryptedSystemDatabasePassword = backupSet.Properties["EncryptedSystemDatabasePassword"];
            // The owner name is the schema owner prefix plus the suffix stored in the set, so the
            // restore runs as the set's owner whatever suffix the current deployment values hold.
            DatabaseCredentials schemaOwnerCredentials = new DatabaseCredentials(DeploymentConstants.SchemaOwnerDatabaseUserPrefix + environmentSuffix, ComponentEncryption.DecryptData(encryptedSystemDatabasePassword));

            DatabaseAdministratorFactory databaseAdministratorFactory = new DatabaseAdministratorFactory();
            databaseAdministratorFactory.GetDatabaseAdministrator(databaseConnectionInfo).CreateDatabase(schemaOwnerCredentials.UserName, schemaOwnerCredentials.Password);

            // --clean with --if-exists drops existing objects before recreating them without
            // failing on absent ones, and --no-owner skips ownership commands so restored objects
            // belong to the connecting schema owner.
            RunTool("pg_restore", schemaOwnerCredentials, new List<string> { "--clean", "--if-exists", "--no-owner", backupSet.DatabaseBackupFile.FullName });

            // Reached only when pg_restore exited with 0; on failure RunTool throws and the
            // deployment values stay as they were.
            deploymentValues.DatabaseServerName = databaseConnectionInfo.DatabaseInfo.ServerName;
            deploymentValues.DatabaseName = databaseConnectionInfo.DatabaseInfo.DatabaseName;
            deploymentValues.EnvironmentSuffix = environmentSuffix;
            deploymentValues.EncryptedSystemDatabasePassword = encryptedSystemDatabasePassword;
        }

        private void RunTool(string toolName, DatabaseCredentials databaseCredentials, List<string> arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(toolName);
            startInfo.ArgumentList.Add("-h");
            startInfo.ArgumentList.Add(databaseConnectionInfo.DatabaseInfo.ServerName);
            startInfo.ArgumentList.Add("-d");
            startInfo.ArgumentList.Add(databaseConnectionInfo.DatabaseInfo.DatabaseName);

            // With integrated security neither -U nor PGPASSWORD is set, leaving authentication to
            // the tool's own defaults.
            if (!databaseCredentials.UseIntegratedSecurity)
            {
                startInfo.ArgumentList.Add("-U");
                startInfo.ArgumentList.Add(databaseCredentials.UserName);
                // The password goes into the child's environment rather than onto its command
                // line.
                startInfo.Environment["PGPASSWORD"] = databaseCredentials.Password;
            }

            arguments.ForEach(startInfo.ArgumentList.Add);
            startInfo.RedirectStandardError = true;

            using (Process process = Process.Start(startInfo))
            {
                // Standard error is read to the end before WaitForExit so a full pipe buffer
                // cannot stall the tool; the text becomes part of the exception message.
                string errorOutput = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new DeploymentException(DeploymentErrorCode.DatabaseCommandFailed, toolName, errorOutput);
                }
            }
        }
    }
}

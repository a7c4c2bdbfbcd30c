/*
 * Parses -Name value pairs into a dictionary that the command methods read, and runs the one
 * command named by -Command, returning 0 on success and 1 after logging any exception.
 * PackageSqlScripts merges each known version's .sql files into one file per version and writes
 * the current version to ProductVersion.txt. UpgradeDatabase reads that library folder, creates
 * the database with administrator credentials, and runs as the schema owner every packaged version
 * newer than the database's. CreateTrackItAdministratorUser inserts a Technician row into a table
 * UpgradeDatabase creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using TrackIt.Deployment.Common;
using TrackIt.Utility.Common.Logging;
using TrackIt.Utility.Encryption;

namespace TrackIt.Deployment.Database.Execution
{
    /// <summary>
    /// Runs the database installer's commands, given as -Name value pairs.
    /// </summary>
    public class Installer
    {
        private const string ProductVersionFileName = "ProductVersion.txt";

        /// <summary>
        /// IF NOT EXISTS lets UpgradeDatabase run this on every upgrade, including against a
        /// database that already has the tables.
        /// </summary>
        private const string CreateTablesScript =
            "CREATE TABLE IF NOT EXISTS DatabaseProperty (Name varchar(64) primary key, Value varchar(256));" +
            "CREATE TABLE IF NOT EXISTS Technician (UserId varchar(64) primary key, PasswordHash varchar(64) not null, LicenseType varchar(16) not null, IsAdministrator boolean not null);";

        /// <summary>
        /// Upsert keyed on Name, with $1 the property name and $2 its value, so writing
        /// ProductVersion twice leaves one row holding the latest value.
        /// </summary>
        private const string WritePropertyStatement =
            "INSERT INTO DatabaseProperty (Name, Value) VALUES ($1, $2) ON CONFLICT (Name) DO UPDATE SET Value = EXCLUDED.Value";

        /// <summary>
        /// Filled by RunCommand before any command runs; GetArgument and GetArgumentOrNull depend
        /// on it.
        /// </summary>
        private Dictionary<string, string> arguments;

        /// <summary>
        /// Runs the command named by -Command.
        /// </summary>
        public int RunCommand(string[] args)
        {
            try
            {
                arguments = new Dictionary<string, string>();

                // Pairs are read two at a time: for -Server "db1" -Database main, Server maps to
                // db1. With an odd count the last name maps to null, which GetArgument reports as
                // missing; a repeated name keeps its last value.
                for (int index = 0; index < args.Length; index += 2)
                {
                    string value = index + 1 < args.Length ? args[index + 1] : null;

                    // The length check keeps a lone quote character as it is.
                    if (value != null && value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"'))
                    {
                        value = value.Substring(1, value.Length - 2);
                    }

                    // Every leading dash is removed, so -Server and --Server land on the same key.
                    arguments[args[index].TrimStart('-')] = value;
                }

                string command = GetArgument("Command");

                switch (command)
                {
                    case "PackageSqlScripts":
                        PackageSqlScripts();
                        break;

                    case "UpgradeDatabase":
                        UpgradeDatabase();
                        break;

                    case "CreateTrackItAdministratorUser":
                        CreateAdministratorUser();
                        break;

                    default:
                        throw new NotSupportedException("Unknown command: " + command);
                }

                return 0;
            }
            catch (Exception exception)
            {
                // Unknown commands, missing arguments and failed scripts all end here as exit code
                // 1.
                Log.Error("Installer", exception, "The installer command failed.");
                return 1;
            }
        }

        private void PackageSqlScripts()
        {
            DirectoryInfo sourceScriptDirectory = new DirectoryInfo(GetArgument("SourceScriptDirectory"));
            DirectoryInfo deploymentLibraryDirectory = new DirectoryInfo(GetArgument("DeploymentLibraryDirectory"));
            DirectoryInfo productVersionInfoDirectory = new DirectoryInfo(GetArgument("ProductVersionInfoDirectory"));
            string currentVersionString = GetArgument("CurrentVersionString");

            // Known versions are those in the version info files plus the current one; a script
            // folder named after no such version is skipped.
            List<string> knownVersionNumbers = productVersionInfoDirectory.GetFiles().Select(file => DeploymentCatalog.ReadVersionInfo(file).VersionNameString).ToList();
            knownVersionNumbers.Add(currentVersionString);
            deploymentLibraryDirectory.Create();

            foreach (DirectoryInfo versionDirectory in sourceScriptDirectory.GetDirectories().Where(directory => knownVersionNumbers.Contains(directory.Name)))
            {
                // Ordinal order compares character codes, so 10_data.sql sorts before
                // 2_tables.sql; the scripts are joined with newlines into one file named after the
                // folder, such as 1.1.0.sql.
                IEnumerable<string> scripts = versionDirectory.GetFiles("*.sql").OrderBy(file => file.Name, StringComparer.Ordinal).Select(file => File.ReadAllText(file.FullName));
                File.WriteAllText(Path.Combine(deploymentLibraryDirectory.FullName, versionDirectory.Name + ".sql"), string.Join(Environment.NewLine, scripts));
            }

            File.WriteAllText(Path.Combine(deploymentLibraryDirectory.FullName, ProductVersionFileName), currentVersionString);
        }

        private void UpgradeDatabase()
        {
            DatabaseInfo databaseInfo = GetDatabaseInfo();
            // Only the exact text True selects integrated security; true or yes falls through to
            // -User and -Password.
            DatabaseCredentials administratorCredentials = GetArgumentOrNull("UseIntegratedSecurity") == bool.TrueString ? new DatabaseCredentials() : new DatabaseCredentials(GetArgument("User"), GetArgument("Password"));
            DatabaseCredentials schemaOwnerCredentials = GetSchemaOwnerCredentials();
            string systemCulture = GetArgumentOrNull("SystemCulture") ?? "en-US";
            DirectoryInfo deploymentLibraryDirectory = new DirectoryInfo(GetArgument("DeploymentLibraryDirectory"));
            ProductVersionInfo libraryVersionInfo = DeploymentCatalog.ReadVersionInfo(new FileInfo(Path.Combine(deploymentLibraryDirectory.FullName, ProductVersionFileName)));

            DatabaseAdministratorFactory databaseAdministratorFactory = new DatabaseAdministratorFactory();
            databaseAdministratorFactory.GetDatabaseAdministrator(new DatabaseConnectionInfo(databaseInfo, administratorCredentials)).CreateDatabase(schemaOwnerCredentials.UserName, schemaOwnerCredentials.Password);

            DatabaseAdministrator databaseAdministrator = databaseAdministratorFactory.GetDatabaseAdministrator(new DatabaseConnectionInfo(databaseInfo, schemaOwnerCredentials));
            // Runs before the version is read, so even a new database has DatabaseProperty for the
            // writes below.
            databaseAdministrator.ExecuteScript(CreateTablesScript);
            ProductVersionInfo databaseVersionInfo = databaseAdministrator.ReadProductVersionInfo(true);

            // Keeps versions above the database's and up to the library's, ascending: with the
            // database at 1.0.0, the library at 1.1.0 and files 1.0.0, 1.0.5, 1.1.0 and 1.2.0, it
            // runs 1.0.5 then 1.1.0.
            IEnumerable<ProductVersionInfo> versionsToRun = deploymentLibraryDirectory.GetFiles("*.sql")
                .Select(file => new ProductVersionInfo(Path.GetFileNameWithoutExtension(file.Name)))
                .Where(version => version.CompareTo(databaseVersionInfo) > 0 && version.CompareTo(libraryVersionInfo) <= 0)
                .OrderBy(version => version);

            foreach (ProductVersionInfo version in versionsToRun)
            {
                Log.Info("Running the database scripts of version {0}.", version.VersionNameString);
                databaseAdministrator.ExecuteScript(File.ReadAllText(Path.Combine(deploymentLibraryDirectory.FullName, version.VersionNameString + ".sql")));
                // Recording each version right after its script means a failure in a later script
                // leaves ProductVersion at the last one that finished.
                databaseAdministrator.ExecuteScript(WritePropertyStatement, "ProductVersion", version.VersionNameString);
            }

            // Runs even when no script ran, so every successful upgrade ends with ProductVersion
            // equal to the library's version.
            databaseAdministrator.ExecuteScript(WritePropertyStatement, "ProductVersion", libraryVersionInfo.VersionNameString);
            databaseAdministrator.ExecuteScript(WritePropertyStatement, "SystemCulture", systemCulture);
        }

        private void CreateAdministratorUser()
        {
            DatabaseInfo databaseInfo = GetDatabaseInfo();
            DatabaseCredentials schemaOwnerCredentials = GetSchemaOwnerCredentials();
            string userId = GetArgument("CreateAdminUserId");
            // Base64 of the SHA-256 of the UTF-8 password: 32 bytes become 44 characters, within
            // the column's 64.
            string passwordHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(GetArgument("CreateAdminUserPassword"))));
            string licenseType = GetArgument("CreateAdminUserLicenseType_CNB");

            DatabaseAdministratorFactory databaseAdministratorFactory = new DatabaseAdministratorFactory();
            DatabaseAdministrator databaseAdministrator = databaseAdministratorFactory.GetDatabaseAdministrator(new DatabaseConnectionInfo(databaseInfo, schemaOwnerCredentials));
            // Without a conflict clause an existing UserId violates the primary key, and
            // RunCommand turns that into exit code 1.
            databaseAdministrator.ExecuteScript("INSERT INTO Technician (UserId, PasswordHash, LicenseType, IsAdministrator) VALUES ($1, $2, $3, true)", userId, passwordHash, licenseType);
        }

        private DatabaseInfo GetDatabaseInfo()
        {
            // Enum.Parse here is case-sensitive and throws on a name that is not a DatabaseType
            // member.
            return new DatabaseInfo(Enum.Parse<DatabaseType>(GetArgument("DBMS")), GetArgument("Server"), GetArgument("Database"));
        }

        private DatabaseCredentials GetSchemaOwnerCredentials()
        {
            string schemaOwnerUserName = DeploymentConstants.SchemaOwnerDatabaseUserPrefix + GetArgument("DatabaseEnvironmentSuffix");

            return new DatabaseCredentials(schemaOwnerUserName, ComponentEncryption.DecryptData(GetArgument("EncryptedDatabaseEnvironmentUserPassword")));
        }

        private string GetArgument(string name)
        {
            string value = GetArgumentOrNull(name);

            if (value == null)
            {
                throw new ArgumentException("The argument -" + name + " is missing.");
            }

            return value;
        }

        private string GetArgumentOrNull(string name)
        {
            string value;

            // An empty value counts as absent, so -Server "" behaves like leaving -Server out.
            return arguments.TryGetValue(name, out value) && value != "" ? value : null;
        }
    }
}

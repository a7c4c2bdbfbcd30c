/*
 * Base class for the deployment tests: each instance gets its own temporary root, a random
 * database name and a SystemDeployment, with the PostgreSQL server and administrator login taken
 * from environment variables. Its helpers package the sample product under example/Source into a
 * catalog zip at any version, and build DeploymentValues that point at that zip and at folders
 * under the root. Dispose, which xUnit calls after each test, drops the test's database, its copy
 * and its schema-owner role through the postgres maintenance database, then deletes the temporary
 * root.
 */
using System;
using System.IO;

using TrackIt.Deployment.Common;
using TrackIt.Deployment.Database.Execution;
using TrackIt.Utility.Common;
using TrackIt.Utility.Encryption;

namespace TrackIt.Deployment.Tests
{
    /// <summary>
    /// A test's own folders, database name and deployment values, over catalogs packaged from example/Source.
    /// </summary>
    public abstract class DeploymentTest : IDisposable
    {
        /// <summary>
        /// Without the variables set, the tests use a local server with postgres/postgres.
        /// </summary>
        protected static readonly string ServerName = Environment.GetEnvironmentVariable("DEPLOYMENT_DB_SERVER") ?? "localhost";
        protected static readonly DatabaseCredentials Administrator = new DatabaseCredentials(
            Environment.GetEnvironmentVariable("DEPLOYMENT_DB_USER") ?? "postgres",
            Environment.GetEnvironmentVariable("DEPLOYMENT_DB_PASSWORD") ?? "postgres");

        protected readonly SystemDeployment Deployment = new SystemDeployment();
        protected readonly TemporaryDirectory Root = TemporaryDirectory.Create();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own 16-character name:
        /// "test" plus 12 lowercase hex digits, which is a valid unquoted PostgreSQL identifier.
        /// </summary>
        protected readonly string Name = "test" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>Gets the sample product's source folder.</summary>
        protected static DirectoryInfo Source
        {
            get
            {
                // Walks up from the test binaries' folder to the first ancestor that holds
                // example/Source; if no ancestor has it, Parent becomes null and the loop throws.
                DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory);

                while (!Directory.Exists(Path.Combine(directory.FullName, "example", "Source")))
                {
                    directory = directory.Parent;
                }

                return new DirectoryInfo(Path.Combine(directory.FullName, "example", "Source"));
            }
        }

        protected DirectoryInfo Folder(string name)
        {
            // Only builds a path under the test's root; the folder itself is not created.
            return new DirectoryInfo(Path.Combine(Root.Directory.FullName, name));
        }

        protected static string Read(DirectoryInfo directory, string fileName)
        {
            return File.ReadAllText(Path.Combine(directory.FullName, fileName));
        }

        protected DatabaseConnectionInfo Target(string databaseName)
        {
            // Every connection uses the administrator login; Dispose passes "postgres" to reach
            // the maintenance database.
            return new DatabaseConnectionInfo(new DatabaseInfo(DatabaseType.PostgreSql, ServerName, databaseName), Administrator);
        }

        /// <summary>
        /// Packages the sample product as of a version: its older versions known, its scripts in Server/Database.
        /// </summary>
        protected FileInfo PackageCatalog(string currentVersion)
        {
            DirectoryInfo work = Folder("Catalog" + currentVersion);
            DirectoryInfo components = new DirectoryInfo(Path.Combine(work.FullName, "Components"));
            DirectoryInfo versionInfo = new DirectoryInfo(Path.Combine(work.FullName, "VersionInfo"));
            FileSystemUtility.CopyDirectory(new DirectoryInfo(Path.Combine(Source.FullName, "Catalog")), components);
            versionInfo.Create();

            // Only versions strictly older than the target get a version file, so a 1.1.0 catalog
            // knows 1.0.0 and a 1.0.0 catalog knows none.
            foreach (string olderVersion in new string[] { "1.0.0", "1.1.0" })
            {
                if (new ProductVersionInfo(olderVersion).CompareTo(new ProductVersionInfo(currentVersion)) < 0)
                {
                    File.WriteAllText(Path.Combine(versionInfo.FullName, olderVersion + ".txt"), olderVersion);
                }
            }

            FileInfo currentVersionFile = new FileInfo(Path.Combine(work.FullName, "CurrentVersion.txt"));
            File.WriteAllText(currentVersionFile.FullName, currentVersion);
            // The joined SQL goes inside the Server component, so it travels with the server files
            // in the zip.
            DirectoryInfo library = new DirectoryInfo(Path.Combine(components.FullName, "Server", "Database"));
            Deployment.PackageSqlScripts(new DirectoryInfo(Path.Combine(Source.FullName, "Scripts")), library, versionInfo, currentVersion);

            FileInfo package = new FileInfo(Path.Combine(work.FullName, "Catalog.zip"));
            // Packaging has to follow the script step so that the zip includes the library.
            Deployment.PackageDeploymentCatalog(components, versionInfo, currentVersionFile, package);

            return package;
        }

        protected DeploymentValues CreateValues(string currentVersion)
        {
            DeploymentValues values = new DeploymentValues();
            values.DeploymentCatalogPackageFile = PackageCatalog(currentVersion);
            values.SystemRoot = Folder("System");
            values.WebRoot = Folder("Web");
            values.DatabaseType = DatabaseType.PostgreSql;
            values.DatabaseServerName = ServerName;
            values.DatabaseName = Name;
            values.EnvironmentSuffix = Name;
            values.SystemCultureName = "en-GB";
            // The owner password is kept only in encrypted form; building it from Name makes it
            // differ between tests.
            values.EncryptedSystemDatabasePassword = ComponentEncryption.EncryptData("owner " + Name);

            return values;
        }

        protected void InstallSystem(DeploymentValues values)
        {
            Deployment.InstallServer(values, Administrator, "admin", "secret", "Named");
            Deployment.InstallWeb(values);
        }

        protected string Query(DeploymentValues values, string commandText, params object[] parameterValues)
        {
            // Every query is read back as a string, so SQL that returns other types has to cast
            // with ::text.
            return Deployment.QueryMetadata<string>(values, new MetadataQuery(commandText, parameterValues));
        }

        public void Dispose()
        {
            // Connects to the maintenance database, since a database can't be dropped while it is
            // the one connected to.
            DatabaseAdministrator server = new DatabaseAdministratorFactory().GetDatabaseAdministrator(Target("postgres"));

            // WITH (FORCE) ends other sessions first, and IF EXISTS lets cleanup run even when the
            // test never created these; the role is dropped last because PostgreSQL won't drop a
            // role that still owns a database.
            foreach (string statement in new string[] { "DROP DATABASE IF EXISTS {0} WITH (FORCE)", "DROP DATABASE IF EXISTS {0}copy WITH (FORCE)", "DROP ROLE IF EXISTS \"SchemaOwner{0}\"" })
            {
                server.ExecuteScript(string.Format(statement, Name));
            }

            // The temporary folders are removed only after the databases are gone.
            Root.Dispose();
        }
    }
}

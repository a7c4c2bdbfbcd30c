/*
 * Builds and deploys the sample product end to end, then prints what each step wrote. It copies
 * the shipped catalog into the target folder and packages SQL scripts into that copy. It zips the
 * copy into Catalog.zip and installs Server and Web from the values that point at it. It reads the
 * version stored in the database and writes a full backup. The same DeploymentValues object
 * carries paths and database settings from the install through to the backup.
 */
using System;
using System.IO;

using TrackIt.Deployment.Common;
using TrackIt.Deployment.Component;
using TrackIt.Deployment.Database.Execution;
using TrackIt.Utility.Common;
using TrackIt.Utility.Encryption;

namespace TrackIt.Deployment.Example
{
    /// <summary>
    /// Packages the sample product, installs Server and Web under a folder with a database, and backs the system up.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example: dotnet run --project example -- folder database.
        /// </summary>
        public static int Main(string[] args)
        {
            // Exactly two arguments are needed, the target folder and the database name; any other
            // count prints usage and exits with 1.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <folder> <database>");
                return 1;
            }

            // Source is resolved against the running binary's folder, not the current directory,
            // so it must ship beside the build output.
            DirectoryInfo source = new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "Source"));
            // A relative folder argument is made absolute against the current directory, so every
            // path derived below is absolute.
            DirectoryInfo folder = new DirectoryInfo(Path.GetFullPath(args[0]));
            DirectoryInfo catalogSource = new DirectoryInfo(Path.Combine(folder.FullName, "Catalog"));
            DirectoryInfo versionInfo = new DirectoryInfo(Path.Combine(source.FullName, "VersionInfo"));
            FileInfo currentVersionFile = new FileInfo(Path.Combine(source.FullName, "CurrentVersion.txt"));
            DirectoryInfo scriptLibrary = new DirectoryInfo(Path.Combine(catalogSource.FullName, "Server", "Database"));
            SystemDeployment deployment = new SystemDeployment();

            FileSystemUtility.CopyDirectory(new DirectoryInfo(Path.Combine(source.FullName, "Catalog")), catalogSource);
            // The script library lies inside catalogSource, so packaging the scripts before the
            // catalog is zipped puts them in Catalog.zip.
            deployment.PackageSqlScripts(new DirectoryInfo(Path.Combine(source.FullName, "Scripts")), scriptLibrary, versionInfo, File.ReadAllText(currentVersionFile.FullName).Trim());
            Print("SQL scripts packaged", scriptLibrary);

            DeploymentValues values = new DeploymentValues();
            values.DeploymentCatalogPackageFile = new FileInfo(Path.Combine(folder.FullName, "Catalog.zip"));
            deployment.PackageDeploymentCatalog(catalogSource, versionInfo, currentVersionFile, values.DeploymentCatalogPackageFile);
            Console.WriteLine("Deployment catalog packaged: " + values.DeploymentCatalogPackageFile.FullName);

            values.SystemRoot = new DirectoryInfo(Path.Combine(folder.FullName, "System"));
            values.WebRoot = new DirectoryInfo(Path.Combine(folder.FullName, "Web"));
            values.DatabaseType = DatabaseType.PostgreSql;
            values.DatabaseServerName = Environment.GetEnvironmentVariable("DEPLOYMENT_DB_SERVER") ?? "localhost";
            values.DatabaseName = args[1];
            // The database name doubles as the environment suffix: for database "demo" the schema
            // owner user becomes "SchemaOwnerdemo".
            values.EnvironmentSuffix = args[1];
            values.SystemCultureName = "en-US";
            // A fresh GUID serves as the schema owner's password and is kept only in encrypted
            // form.
            values.EncryptedSystemDatabasePassword = ComponentEncryption.EncryptData(Guid.NewGuid().ToString());
            DatabaseCredentials administrator = new DatabaseCredentials(Environment.GetEnvironmentVariable("DEPLOYMENT_DB_USER") ?? "postgres", Environment.GetEnvironmentVariable("DEPLOYMENT_DB_PASSWORD") ?? "postgres");

            deployment.InstallServer(values, administrator, "admin", "admin", "Named");
            deployment.InstallWeb(values);
            Print("Server installed", values.SystemRoot);
            Print("Web installed", values.WebRoot);
            // $1 is a positional parameter bound to "ProductVersion".
            MetadataQuery versionQuery = new MetadataQuery("SELECT Value FROM DatabaseProperty WHERE Name = $1", "ProductVersion");
            Console.WriteLine("Database " + values.DatabaseName + " on " + values.DatabaseServerName + " is at version " + deployment.QueryMetadata<string>(values, versionQuery));

            DirectoryInfo backupSet = new DirectoryInfo(Path.Combine(folder.FullName, "Backup"));
            // ComponentBackupOptions.None keeps the search index in the Server copy.
            deployment.Backup(values, backupSet, BackupOption.Full, ComponentBackupOptions.None, DatabaseBackupOption.Compressed, administrator);
            Print("Full backup made", backupSet);

            return 0;
        }

        private static void Print(string step, DirectoryInfo directory)
        {
            Console.WriteLine(step + ": " + directory.FullName);

            // Files are listed recursively with paths relative to the directory; GetFiles throws
            // if the directory does not exist.
            foreach (FileInfo file in directory.GetFiles("*", SearchOption.AllDirectories))
            {
                Console.WriteLine("  " + Path.GetRelativePath(directory.FullName, file.FullName));
            }
        }
    }
}

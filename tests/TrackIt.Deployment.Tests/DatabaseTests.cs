/*
 * Runs the database side of deployment against a live PostgreSQL server reached through the
 * DEPLOYMENT_DB_* settings, each test on its own freshly named database that DeploymentTest drops
 * afterwards. Scripts are first joined per version into a library folder; InstallServer then
 * creates the database and brings it up to the catalog's version, and UpdateServer applies only
 * the scripts newer than the stored ProductVersion. The remaining tests cover dropping a database,
 * update eligibility, typed metadata queries, index maintenance and the command-line installer.
 * Every result is read back as a string through QueryMetadata.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Npgsql;

using TrackIt.Deployment.Common;
using TrackIt.Deployment.Database.Execution;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;
using Xunit;

namespace TrackIt.Deployment.Tests
{
    public class DatabaseTests : DeploymentTest
    {
        /// <summary>
        /// This is the version the database records for itself, which each version check compares
        /// with the catalog's version.
        /// </summary>
        private const string ProductVersionQuery = "SELECT Value FROM DatabaseProperty WHERE Name = 'ProductVersion'";

        [Fact]
        public void PackageSqlScripts_JoinsTheScriptsOfEachKnownVersion()
        {
            DirectoryInfo scripts = Folder("Scripts");
            FileSystemUtility.CopyDirectory(new DirectoryInfo(Path.Combine(Source.FullName, "Scripts")), scripts);
            // A 2.0.0 folder newer than the 1.1.0 target must be left out of the library.
            Directory.CreateDirectory(Path.Combine(scripts.FullName, "2.0.0"));
            File.WriteAllText(Path.Combine(scripts.FullName, "2.0.0", "01_Unreleased.sql"), "SELECT 1;");
            DirectoryInfo library = Folder("Library");

            // The last argument caps which version folders are joined; later ones are skipped.
            Deployment.PackageSqlScripts(scripts, library, new DirectoryInfo(Path.Combine(Source.FullName, "VersionInfo")), "1.1.0");

            // Only 1.0.0 and 1.1.0 yield a file and ProductVersion.txt records the target; the
            // ordinal sort keeps the expected order independent of culture.
            Assert.Equal(new string[] { "1.0.0.sql", "1.1.0.sql", "ProductVersion.txt" }, library.GetFiles().Select(file => file.Name).OrderBy(name => name, StringComparer.Ordinal));
            DirectoryInfo version110 = new DirectoryInfo(Path.Combine(scripts.FullName, "1.1.0"));
            // A version's file is its scripts joined by a newline, 01_ before 02_, so the prefixes
            // set the run order.
            Assert.Equal(Read(version110, "01_TicketPriority.sql") + Environment.NewLine + Read(version110, "02_TicketTitleIndex.sql"), Read(library, "1.1.0.sql"));
            Assert.Equal("1.1.0", Read(library, "ProductVersion.txt"));
            // A missing scripts folder comes out as a DeploymentException, not a raw IO error.
            Assert.Throws<DeploymentException>(() => Deployment.PackageSqlScripts(Folder("Missing"), library, new DirectoryInfo(Path.Combine(Source.FullName, "VersionInfo")), "1.1.0"));
        }

        [Fact]
        public void InstallServer_CreatesDatabaseAdministratorAndServerFiles()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.InstallServer(values, Administrator, "admin", "secret", "Named");

            Assert.Equal("1.1.0", Query(values, ProductVersionQuery));
            Assert.Equal("0", Query(values, "SELECT count(Priority)::text FROM Ticket"));
            // The stored hash is the Base64 of SHA-256 over the password's UTF-8 bytes; the query
            // below finds the row only if both name and hash match.
            string passwordHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("secret")));
            // $1 and $2 are positional parameters filled from the trailing arguments in order.
            Assert.Equal("Named", Query(values, "SELECT LicenseType FROM Technician WHERE UserId = $1 AND PasswordHash = $2 AND IsAdministrator", "admin", passwordHash));
            // Server.config carries this test's unique database name.
            Assert.Contains("value=\"" + Name + "\"", Read(values.SystemRoot, "Server.config"));
        }

        [Fact]
        public void InstallServer_WithoutAdministratorName_StillInstalls()
        {
            DeploymentValues values = CreateValues("1.1.0");
            // An empty administrator name still completes the install at 1.1.0, but no technician
            // row is created.
            Deployment.InstallServer(values, Administrator, "", "secret", "Named");

            Assert.Equal("1.1.0", values.GetComponentVersionNumber(DeployableComponent.Server));
            Assert.Equal("1.1.0", Query(values, ProductVersionQuery));
            Assert.Equal("0", Query(values, "SELECT count(*)::text FROM Technician"));
        }

        [Fact]
        public void InstallServer_WhenTheUpgradeFails_Throws()
        {
            DeploymentValues values = CreateValues("1.1.0");

            // A wrong administrator password makes the database work fail, and it surfaces as a
            // DeploymentException.
            Assert.Throws<DeploymentException>(() => Deployment.InstallServer(values, new DatabaseCredentials(Administrator.UserName, "wrong"), "admin", "secret", "Named"));
        }

        [Fact]
        public void UpdateServer_RunsOnlyTheNewerScripts()
        {
            DeploymentValues values = CreateValues("1.0.0");
            Deployment.InstallServer(values, Administrator, "admin", "secret", "Named");
            Assert.Equal("1.0.0", Query(values, ProductVersionQuery));

            values.DeploymentCatalogPackageFile = PackageCatalog("1.1.0");
            // The database is at 1.0.0, while the new package's library holds both 1.0.0.sql and
            // 1.1.0.sql.
            Deployment.UpdateServer(values, Administrator);

            // Running the 1.0.0 script again would fail on its existing table and keep the version at 1.0.0.
            Assert.Equal("1.1.0", Query(values, ProductVersionQuery));
            // Exactly one ix_ticket_title index shows that the 1.1.0 step ran once.
            Assert.Equal("1", Query(values, "SELECT count(*)::text FROM pg_indexes WHERE indexname = 'ix_ticket_title'"));
            // The server's copy of the script library is replaced by the 1.1.0 one as well.
            Assert.Equal("1.1.0", Read(new DirectoryInfo(Path.Combine(values.SystemRoot.FullName, "Database")), "ProductVersion.txt"));
        }

        [Fact]
        public void DeleteDatabase_DropsTheDatabase()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.InstallServer(values, Administrator, "admin", "secret", "Named");

            Deployment.DeleteDatabase(Target(Name));

            // Dropping it a second time raises a PostgresException, which proves the first call
            // removed it.
            Assert.Throws<PostgresException>(() => Deployment.DeleteDatabase(Target(Name)));
        }

        [Fact]
        public void IsValidForUpdate_KnowsOnlyTheCatalogsVersions()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.InstallServer(values, Administrator, "admin", "secret", "Named");
            Assert.True(Deployment.IsValidForUpdate(values));

            values.DeploymentCatalogPackageFile = PackageCatalog("1.0.0");
            // A 1.0.0 catalog doesn't know the installed 1.1.0, so the database is not valid for
            // its update.
            Assert.False(Deployment.IsValidForUpdate(values));
        }

        [Fact]
        public void QueryMetadata_ReturnsTheValueAsTheAskedType()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.InstallServer(values, Administrator, "admin", "secret", "Named");

            Assert.Equal("en-GB", Query(values, "SELECT Value FROM DatabaseProperty WHERE Name = $1", "SystemCulture"));
            // count(*) without a cast is a bigint, and asking for a string gives null; this is why
            // the other queries cast with ::text.
            Assert.Null(Query(values, "SELECT count(*) FROM Technician"));
        }

        [Fact]
        public void MaintainDatabaseIndexes_RebuildsIndexesAndAnalyses()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.InstallServer(values, Administrator, "admin", "secret", "Named");
            // PostgreSQL gives an index a new relfilenode when it is rebuilt, so comparing the
            // value before and after detects a reindex.
            string indexFileQuery = "SELECT relfilenode::text FROM pg_class WHERE relname = 'ix_ticket_title'";
            string indexFile = Query(values, indexFileQuery);

            Deployment.MaintainDatabaseIndexes(values);

            Assert.NotEqual(indexFile, Query(values, indexFileQuery));
            // pg_stats only has rows once the table is analysed; the name is lower case because
            // unquoted identifiers fold to lower case.
            Assert.NotEqual("0", Query(values, "SELECT count(*)::text FROM pg_stats WHERE tablename = 'technician'"));
        }

        [Fact]
        public void Installer_RefusesAMissingArgument()
        {
            DirectoryInfo library = Folder("Library");
            // The library is built from the real scripts, so only the argument check can stop the
            // run.
            Deployment.PackageSqlScripts(new DirectoryInfo(Path.Combine(Source.FullName, "Scripts")), library, new DirectoryInfo(Path.Combine(Source.FullName, "VersionInfo")), "1.1.0");

            int result = new Installer().RunCommand(new string[] { "-Command", "UpgradeDatabase", "-DBMS", "\"PostgreSql\"", "-Server", ServerName, "-Database", Name, "-User", Administrator.UserName, "-Password", Administrator.Password, "-DatabaseEnvironmentSuffix", Name, "-DeploymentLibraryDirectory", "\"" + library.FullName + "\"" });

            // An exit code of 1 marks the refusal.
            Assert.Equal(1, result);
            // The database can't be dropped, which shows the command stopped before creating it.
            Assert.Throws<PostgresException>(() => Deployment.DeleteDatabase(Target(Name)));
        }
    }
}

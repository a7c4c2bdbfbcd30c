/*
 * Exercises backup and restore end to end through the Deployment helpers of DeploymentTest: each
 * test builds values for a version, installs or resets a system, backs up into a named folder,
 * changes the live system, and checks what a restore or development install brings back. Database
 * content is checked with SQL through Query, files through Read and File.Exists. Folders come from
 * Folder and restore targets from Target, with Name as the expected database name and environment
 * suffix.
 */
using System;
using System.IO;

using TrackIt.Deployment.Common;
using TrackIt.Deployment.Component;
using TrackIt.Deployment.Database.Execution;
using TrackIt.Framework.ErrorHandling;
using Xunit;

namespace TrackIt.Deployment.Tests
{
    public class BackupRestoreTests : DeploymentTest
    {
        /// <summary>
        /// string_agg joins every title with commas, so a result of exactly before shows the ticket
        /// added after the backup is gone.
        /// </summary>
        private const string TitlesQuery = "SELECT string_agg(Title, ',') FROM Ticket";

        private void Backup(DeploymentValues values, DirectoryInfo destination, BackupOption backupOption)
        {
            Deployment.Backup(values, destination, backupOption, ComponentBackupOptions.None, DatabaseBackupOption.Compressed, Administrator);
        }

        private void AddTicket(DeploymentValues values, string title)
        {
            // RETURNING makes the insert produce a row, so it can go through the same Query helper
            // as the reads.
            Query(values, "INSERT INTO Ticket (Title) VALUES ($1) RETURNING Title", title);
        }

        [Fact]
        public void Backup_WritesTheChosenParts()
        {
            DeploymentValues values = CreateValues("1.1.0");
            InstallSystem(values);
            values.SearchIndexDirectory.Create();
            // A file in the search index lets the assertions tell an excluded index from a copied
            // one.
            File.WriteAllText(Path.Combine(values.SearchIndexDirectory.FullName, "index"), "index");

            Backup(values, Folder("Database"), BackupOption.Database);
            // ExcludeSearchIndex must leave out Server/SearchIndex, which the full set below
            // keeps.
            Deployment.Backup(values, Folder("Components"), BackupOption.Components, ComponentBackupOptions.ExcludeSearchIndex, DatabaseBackupOption.Compressed, Administrator);
            Deployment.Backup(values, Folder("Full"), BackupOption.Full, ComponentBackupOptions.None, DatabaseBackupOption.Uncompressed, Administrator);

            BackupSet databaseSet = BackupSet.Load(Folder("Database"));
            Assert.True(databaseSet.ContainsDatabaseBackup);
            Assert.False(databaseSet.ContainsComponentsBackup);
            Assert.Equal(Name, databaseSet.Properties["DatabaseName"]);

            BackupSet componentsSet = BackupSet.Load(Folder("Components"));
            Assert.False(componentsSet.ContainsDatabaseBackup);
            Assert.True(File.Exists(Path.Combine(componentsSet.ComponentsDirectory.FullName, "Server", "Server.config")));
            Assert.True(File.Exists(Path.Combine(componentsSet.ComponentsDirectory.FullName, "Web", "Web.config")));
            Assert.False(Directory.Exists(Path.Combine(componentsSet.ComponentsDirectory.FullName, "Server", "SearchIndex")));

            BackupSet fullSet = BackupSet.Load(Folder("Full"));
            Assert.True(fullSet.ContainsDatabaseBackup);
            Assert.True(File.Exists(Path.Combine(fullSet.ComponentsDirectory.FullName, "Server", "SearchIndex", "index")));

            // BackupOption.Unknown is rejected with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Backup(values, Folder("Unknown"), BackupOption.Unknown));
        }

        [Fact]
        public void Restore_BringsBackDatabaseComponentsAndValues()
        {
            DeploymentValues values = CreateValues("1.1.0");
            InstallSystem(values);
            // Only this ticket exists at backup time; every change after the backup must be undone
            // by the restore.
            AddTicket(values, "before");
            Backup(values, Folder("Set"), BackupOption.Full);
            AddTicket(values, "after");
            File.WriteAllText(Path.Combine(values.SystemRoot.FullName, "Server.config"), "changed");
            values.SearchIndexDirectory.Create();
            // Restore takes the suffix from the backup set's properties, so this changed value
            // must revert to Name.
            values.EnvironmentSuffix = "Changed";

            Deployment.Restore(values, BackupSet.Load(Folder("Set")), Target(Name), true);

            Assert.Equal(Name, values.EnvironmentSuffix);
            Assert.Equal("before", Query(values, TitlesQuery));
            Assert.Contains("value=\"" + Name + "\"", Read(values.SystemRoot, "Server.config"));
            // The search index created after the backup does not survive the restore.
            Assert.False(values.SearchIndexDirectory.Exists);
        }

        [Fact]
        public void Restore_RefusesAnotherVersionOrPatchLevel()
        {
            DeploymentValues values = CreateValues("1.0.0");
            Deployment.ResetDevelopment(values);
            Backup(values, Folder("Older"), BackupOption.Components);
            values.DeploymentCatalogPackageFile = PackageCatalog("1.1.0");
            Deployment.ResetDevelopment(values);

            // A components set taken at 1.0.0 is refused by a system reset to 1.1.0.
            DeploymentException exception = Assert.Throws<DeploymentException>(() => Deployment.Restore(values, BackupSet.Load(Folder("Older")), Target(Name), true));
            Assert.Equal(DeploymentErrorCode.BackupSetVersionDoesNotMatchTargetVersion, exception.ErrorCode);

            values.DeploymentCatalogPackageFile = PackageCatalog(DeploymentValues.ThurstonVersionNumber);
            Deployment.ResetDevelopment(values);
            // The same version with a different Update946551 value is also refused; with the value
            // matching again, the restore goes through and rewrites Web.config with the WebRoot
            // path.
            values.Update946551 = 0;
            Backup(values, Folder("Thurston"), BackupOption.Components);
            values.Update946551 = 1;
            Assert.Throws<DeploymentException>(() => Deployment.Restore(values, BackupSet.Load(Folder("Thurston")), Target(Name), true));

            values.Update946551 = 0;
            File.WriteAllText(Path.Combine(values.WebRoot.FullName, "Web.config"), "changed");
            Deployment.Restore(values, BackupSet.Load(Folder("Thurston")), Target(Name), true);
            Assert.Contains(values.WebRoot.FullName, Read(values.WebRoot, "Web.config"));
        }

        [Fact]
        public void Restore_UpdatesAnOlderBackupToTheTargetVersion()
        {
            DeploymentValues values = CreateValues("1.0.0");
            InstallSystem(values);
            Backup(values, Folder("Set"), BackupOption.Full);
            values.DeploymentCatalogPackageFile = PackageCatalog("1.1.0");
            Deployment.UpdateServer(values, Administrator);
            Deployment.UpdateWeb(values);

            // Here false is passed, and the 1.0.0 set ends at 1.1.0 both in the library's
            // ProductVersion.txt and in the database property.
            Deployment.Restore(values, BackupSet.Load(Folder("Set")), Target(Name), false);

            Assert.Equal("1.1.0", Read(new DirectoryInfo(Path.Combine(values.SystemRoot.FullName, "Database")), "ProductVersion.txt"));
            Assert.Equal("1.1.0", Query(values, "SELECT Value FROM DatabaseProperty WHERE Name = 'ProductVersion'"));
            // count(Priority) is 0 when no row has a Priority value, and the query would fail
            // without the column, so the restored Ticket table has it.
            Assert.Equal("0", Query(values, "SELECT count(Priority)::text FROM Ticket"));
        }

        [Fact]
        public void Restore_RestoresOnlyLocallyDeployedComponents()
        {
            DeploymentValues values = CreateValues("1.1.0");
            Deployment.ResetDevelopment(values);
            Backup(values, Folder("Set"), BackupOption.Components);
            File.WriteAllText(Path.Combine(values.SystemRoot.FullName, "Server.config"), "changed");
            values.WebRoot.Delete(true);
            // The Web component is removed and its version cleared, so only Server counts as
            // deployed.
            values.SetComponentVersionNumber(DeployableComponent.Web, null);

            Deployment.Restore(values, BackupSet.Load(Folder("Set")), Target(Name), true);

            Assert.Contains("value=\"True\"", Read(values.SystemRoot, "Server.config"));
            // Server.config came back but the Web folder was not recreated.
            Assert.False(Directory.Exists(values.WebRoot.FullName));
        }

        [Fact]
        public void InstallToDevelopment_InstallsAndRestoresIntoTheGivenDatabase()
        {
            DeploymentValues values = CreateValues("1.1.0");
            InstallSystem(values);
            AddTicket(values, "kept");
            Backup(values, Folder("Set"), BackupOption.Full);
            DeploymentValues development = CreateValues("1.1.0");
            development.SystemRoot = Folder("DevelopmentSystem");
            development.WebRoot = Folder("DevelopmentWeb");

            // The copy goes to a database named Name plus copy, and the development values file
            // must point at it.
            Deployment.InstallToDevelopment(development, Folder("Set"), Target(Name + "copy"));

            Assert.Contains("DatabaseName=" + Name + "copy", File.ReadAllLines(Path.Combine(development.SystemRoot.FullName, "DevelopmentEnvironment.values")));
            Assert.Equal("kept", Query(development, TitlesQuery));
            Assert.True(File.Exists(Path.Combine(development.WebRoot.FullName, "Web.config")));
        }
    }
}

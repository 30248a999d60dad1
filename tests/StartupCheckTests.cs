/*
 * Exercises the start-up checks: the guard that ties a catalogue to the Windows account that
 * installed it, the adoption of a catalogue left in the older ApplicationData folder, and the .NET
 * 10 SDK probe. The adoption test works on the real AppPaths locations and the static
 * CatalogOptions.EmptyOnCreate flag. It therefore sets the user's own key file aside first and
 * restores everything in its finally block.
 */
using Microsoft.Data.Sqlite;
using RdpMAN.Database;
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

public class StartupCheckTests
{
    [Fact]
    public void InstallGuardRecordsTheOwnerAndRefusesAnotherAccountsMark()
    {
        var database = new AppDatabase(TestHome.NewDatabasePath());
        database.Migrate();
        // The second call must succeed, because the stored owner now matches the current account.
        InstallGuard.Ensure(database);
        InstallGuard.Ensure(database);
        var settings = new SettingsRepository(database);
        Assert.Equal(Environment.UserDomainName + "\\" + Environment.UserName, settings.GetValue("install_owner"));

        // Storing any other account name makes the next Ensure refuse to start.
        settings.SetValue("install_owner", "BASKA\\biri");
        Assert.Throws<InstallMismatchException>(() => InstallGuard.Ensure(database));
    }

    [Fact]
    public void EarlierCatalogueIsAdoptedOnFirstStartButNotUnderEmptyOnCreate()
    {
        var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RdpMAN");
        var aside = AppPaths.DatabaseKey + ".aside";
        // Any existing key is moved aside so this test can create and delete its own without
        // losing it.
        if (File.Exists(AppPaths.DatabaseKey)) File.Move(AppPaths.DatabaseKey, aside);
        try
        {
            // An earlier catalogue with its own key, moved to the old location.
            CatalogOptions.EmptyOnCreate = true;
            var earlier = new AppDatabase(AppPaths.Database);
            earlier.Migrate();
            new SettingsRepository(earlier).SetValue("probe", "eski");
            // Pooled SQLite connections are closed before the files are moved, so no open handle
            // remains on the database file.
            SqliteConnection.ClearAllPools();
            Directory.CreateDirectory(old);
            // The old location is ApplicationData\RdpMAN with the file names rdpman.db and db.key.
            File.Move(AppPaths.Database, Path.Combine(old, "rdpman.db"));
            File.Move(AppPaths.DatabaseKey, Path.Combine(old, "db.key"));

            // With EmptyOnCreate set, the earlier catalogue is ignored. The database counts as
            // new, and no database file is put in the current location.
            Assert.True(new AppDatabase(AppPaths.Database).CreatedNew);
            Assert.False(File.Exists(AppPaths.Database));
            // Removes any key at the current location so the next open finds neither file there.
            File.Delete(AppPaths.DatabaseKey);

            CatalogOptions.EmptyOnCreate = false;
            // With the flag cleared, opening the same path picks up the earlier catalogue. The
            // value written before the move can then be read back.
            var adopted = new AppDatabase(AppPaths.Database);
            Assert.False(adopted.CreatedNew);
            adopted.Migrate();
            Assert.Equal("eski", new SettingsRepository(adopted).GetValue("probe"));
        }
        finally
        {
            // The flag is static, so it is reset here as well; otherwise a failed assertion would
            // leave it set for later tests.
            CatalogOptions.EmptyOnCreate = false;
            SqliteConnection.ClearAllPools();
            File.Delete(AppPaths.Database);
            File.Delete(AppPaths.DatabaseKey);
            if (Directory.Exists(old)) Directory.Delete(old, true);
            if (File.Exists(aside)) File.Move(aside, AppPaths.DatabaseKey);
        }
    }

    [Fact]
    public void SdkCheckFindsTheDotNet10Install() => Assert.True(SdkCheck.HasDotNet10Sdk());
}

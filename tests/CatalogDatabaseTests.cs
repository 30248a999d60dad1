using Microsoft.Data.Sqlite;
using RdpMAN.Database;
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

public class CatalogDatabaseTests
{
    [Fact]
    public void NewCatalogueIsEncryptedPassesPolicyAndReopensWithRows()
    {
        var path = TestHome.NewDatabasePath();
        var database = new AppDatabase(path);
        Assert.True(database.CreatedNew);
        database.Migrate();
        new SettingsRepository(database).SetValue("probe", "kept");
        SqliteConnection.ClearAllPools();

        var head = File.ReadAllBytes(path).AsSpan(0, 15).ToArray();
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(head));

        var again = new AppDatabase(path);
        Assert.False(again.CreatedNew);
        again.Migrate();
        Assert.Equal("kept", new SettingsRepository(again).GetValue("probe"));
    }
}

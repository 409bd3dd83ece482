/*
 * Checks the SQLite context's migrations and the settings kept through UserSettingsHelper. Each
 * test opens several contexts over one test database, so what it reads comes from stored data and
 * not from objects one context still tracks.
 */
using Microsoft.EntityFrameworkCore;
using ServiceCredentials.Models;
using ServiceCredentials.Utils;

namespace ServiceCredentials.Tests;

public class DatabaseTests
{
    [Fact]
    public void MigrateCreatesTheTablesOnceAndKeepsTheirRows()
    {
        // The database starts without migrations applied, so the first Migrate below must create
        // the tables.
        using var database = new TestDatabase(migrate: false);
        using (var db = database.NewContext())
        {
            db.Database.Migrate();
            db.Computers.Add(new TargetComputer { Name = "SRV01" });
            db.SaveChanges();
        }

        using (var db = database.NewContext())
        {
            // After the first run nothing is pending, so a second Migrate must apply nothing and
            // keep the row added earlier while the other tables stay empty.
            Assert.Empty(db.Database.GetPendingMigrations());
            db.Database.Migrate();
            Assert.Equal("SRV01", db.Computers.Single().Name);
            Assert.Empty(db.Services);
            Assert.Empty(db.UserSettings);
        }
    }

    [Fact]
    public void UserSettingsSurviveANewContext()
    {
        using var database = new TestDatabase();
        using (var db = database.NewContext())
        {
            var defaults = new UserSettingsHelper(db);
            // A fresh database gives the defaults: both flags on and no debug path.
            Assert.True(defaults.AutoUpdateCheck);
            Assert.True(defaults.StoreCredentialsInDatabase);
            Assert.Null(defaults.DebugPath);

            defaults.AutoUpdateCheck = false;
            defaults.StoreCredentialsInDatabase = false;
            defaults.DebugPath = "/var/log/servicecreds";
            // The UserID row as MainViewModel.UserID writes it; its option is the first, 0.
            db.UserSettings.Add(new UserSetting { Id = UserSetting.Option.UserID, Value = "a1b2c3" });
            db.SaveChanges();
        }

        using (var db = database.NewContext())
        {
            var settings = new UserSettingsHelper(db);
            Assert.False(settings.AutoUpdateCheck);
            Assert.False(settings.StoreCredentialsInDatabase);
            Assert.Equal("/var/log/servicecreds", settings.DebugPath);
            Assert.Equal("a1b2c3", db.UserSettings.Single(x => x.Id == UserSetting.Option.UserID).Value);

            // This block calls no SaveChanges, yet the next context must see null and true, so the
            // helper's setters have to store the values themselves.
            settings.DebugPath = null;
            settings.AutoUpdateCheck = true;
        }

        using (var db = database.NewContext())
        {
            Assert.Null(new UserSettingsHelper(db).DebugPath);
            Assert.True(new UserSettingsHelper(db).AutoUpdateCheck);
        }
    }
}

/*
 * Checks that starting the database on a new file creates the schema and seed rows, that every
 * column SQLite reports for each mapped table is one the EF model maps, and that a second
 * InitializeDatabase through a fresh service provider on the same file leaves every seeded table's
 * row count as it was.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Data;

namespace POS.Tests;

public class DatabaseStartTests
{
    [Fact]
    public void InitializeDatabase_CreatesSchemaAndSeed_AndASecondStartAddsNothing()
    {
        using var shop = new TestShop();
        // Each count opens and disposes its own context from shop.Db(), so the counts closure can
        // be run again after the second start and reads the rows then on disk.
        int Count(Func<PosDbContext, int> count) { using var db = shop.Db(); return count(db); }
        var counts = () => new[]
        {
            Count(d => d.Roles.Count()), Count(d => d.Permissions.Count()), Count(d => d.Units.Count()),
            Count(d => d.Companies.Count()), Count(d => d.Configurations.Count()), Count(d => d.Printers.Count()),
            Count(d => d.Counters.Count()), Count(d => d.TailorCategories.Count()), Count(d => d.TailorFields.Count()),
            Count(d => d.UserMenuAccess.Count()),
        };
        var first = counts();
        // Picks Roles, Companies, Configurations, Printers and Counters out of the counts array:
        // four roles and exactly one row of each of the others.
        Assert.Equal(new[] { 4, 1, 1, 1, 1 }, new[] { first[0], first[3], first[4], first[5], first[6] });
        // Index 2 is Units, which the seed fills with four rows.
        Assert.Equal(4, first[2]);
        Assert.True(first[1] > 4);
        Assert.True(first[7] > 0 && first[8] > 0);
        using (var db = shop.Db())
        {
            // The nested Single throws unless exactly one role is named Admin, so this also checks
            // that the seed adds only one Admin role.
            Assert.Equal(12, db.Permissions.Count(p => p.RoleId == db.Roles.Single(r => r.RoleName == "Admin").RoleId));
            var cfg = db.Configurations.First();
            Assert.Equal((5050, "MAIN", 3, "Bangladesh", 15, true), (cfg.ApiPort, cfg.LicenseLocationCode, cfg.LicenseMaxCounters, cfg.Country, cfg.CloudAutoUploadIntervalMinutes, cfg.EinvoiceSandbox));
            Assert.Equal("C1", db.Counters.Single().InvoiceCode);

            // The columns the start-up SQL patches in are the ones the model maps, so a patched file and a new one agree.
            var conn = db.Database.GetDbConnection();
            conn.Open();
            foreach (var entity in db.Model.GetEntityTypes())
            {
                var table = entity.GetTableName()!;
                var mapped = entity.GetProperties().Select(p => p.GetColumnName()).ToHashSet();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    Assert.True(mapped.Contains(reader.GetString(0)), $"{table}.{reader.GetString(0)} is not in the model");
            }
        }

        // A second start on the same file: the app builds a new provider over the same database.
        using (var again = new ServiceCollection().AddPosData($"Data Source={shop.DbFile};Pooling=False").BuildServiceProvider())
            again.InitializeDatabase();
        // Comparing the whole array catches any seed row that a second start adds again, in any of
        // the ten tables.
        Assert.Equal(first, counts());
    }
}

/*
 * Builds an isolated shop database in its own temp folder through the app's own registration and
 * startup steps, so tests see the seeded data the app would.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Data;

namespace POS.Tests;

/// <summary>A shop database in a fresh temp folder, joined the way the app joins it: AddPosData + InitializeDatabase.</summary>
public sealed class TestShop : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("pos-test-").FullName;
    public string DbFile => Path.Combine(Folder, "pos.db");
    public ServiceProvider Provider { get; }

    public TestShop()
    {
        // Pooling is off so no connection keeps the file open after the provider is disposed.
        Provider = new ServiceCollection().AddPosData($"Data Source={DbFile};Pooling=False").BuildServiceProvider();
        Provider.InitializeDatabase();
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public PosDbContext Db() => Get<IDbContextFactory<PosDbContext>>().CreateDbContext();

    public void Dispose()
    {
        Provider.Dispose();
        // A folder that still cannot be deleted is left behind instead of failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

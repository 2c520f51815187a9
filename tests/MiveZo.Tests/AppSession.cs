/*
 * Starts the headless app in a new temporary data folder, runs the bootstrap's InitializeAsync on
 * the UI thread and waits for idle before handing the session to a test. Tests then resolve
 * services through Get, run work on the UI thread through RunOnUiAsync, and read or write the
 * database with Query and Scalar. Query and Scalar open their own unpooled SQLite connection each
 * time, separate from the app's own. Dispose stops the host, clears SQLite pools and removes the
 * folder, so a session is meant to be used in a using block.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MiveZo.Host;
using MiveZo.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiveZo.Tests;

/// <summary>
/// Starts the program as the host does (the host stand-in's part, MauiProgram.CreateMauiApp, the
/// App's window, Loaded, the bootstrap) in a fresh data folder, so each test starts from the
/// bundled database.
/// </summary>
public sealed class AppSession : IDisposable
{
    private readonly HostSession host;
    private readonly string root;

    private AppSession(HostSession host, string root)
    {
        this.host = host;
        this.root = root;
    }

    public static async Task<AppSession> StartAsync()
    {
        // The GUID in "N" form is 32 hex digits with no dashes, so each session gets a folder, and
        // a database, that no other test touches.
        string root = Path.Combine(Path.GetTempPath(), "mivezo-test-" + Guid.NewGuid().ToString("N"));
        var host = HeadlessHost.Start(new HostOptions { DataDirectory = root, Output = TextWriter.Null });
        var session = new AppSession(host, root);
        await session.RunOnUiAsync(() => session.Get<IAppBootstrapService>().InitializeAsync());
        // Lets work queued during initialization finish, so the first assertion sees a settled app
        // rather than one still loading.
        HeadlessHost.WaitForIdle();
        return session;
    }

    public IServiceProvider Services => host.Services;

    public HostSession Host => host;

    public T Get<T>() where T : notnull => host.Services.GetRequiredService<T>();

    public string DataDirectory => Get<IDatabaseService>().DataDirectory;

    public string DatabasePath => Get<IDatabaseService>().DatabasePath;

    public Task RunOnUiAsync(Func<Task> action) => HeadlessHost.RunOnUiAsync(action);

    public Task<T> RunOnUiAsync<T>(Func<Task<T>> action) => HeadlessHost.RunOnUiAsync(action);

    public DataTable Query(string sql, params (string Name, object? Value)[] parameters)
    {
        // Pooling is off so that disposing the connection really closes the file; a pooled handle
        // could keep it open and stop the folder delete in Dispose.
        using var connection = new SqliteConnection("Data Source=" + DatabasePath + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var table = new DataTable();
        using (var reader = command.ExecuteReader())
            table.Load(reader);
        return table;
    }

    public object? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        DataTable table = Query(sql, parameters);
        // Returns the first column of the first row, or null for no rows; SQLite integers arrive
        // as Int64, which is why tests compare COUNT(*) with 0L or 1L.
        return table.Rows.Count == 0 ? null : table.Rows[0][0];
    }

    public void Dispose()
    {
        host.Dispose();
        // Pools are cleared after the host stops so no cached SQLite handle holds the database
        // file; delete failures from IO or access errors are swallowed so cleanup never fails a
        // test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

using System.Collections.Concurrent;
using AndroidStandIn;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.Sqlite;

// The app's statics (Application.Current, the dispatcher, Essentials) are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetaMaxx.Tests;

/// <summary>
/// MetaMaxx booted on the phone stand-in as the device program boots it, over a fresh device
/// folder that holds the catalogue below.
/// </summary>
public sealed class BootedPhone : IDisposable
{
    public const string BookGuid = "0f8fad5b-d9cb-469f-a165-70867728950e.mmzip";

    private readonly ConcurrentQueue<string> _events = new();

    public BootedPhone()
    {
        Folder = Directory.CreateTempSubdirectory("metamaxx-").FullName;
        Directory.CreateDirectory(Path.Combine(Folder, "data"));
        WriteCatalogue(Path.Combine(Folder, "data", "maxhran.db"),
            [(1, null, "Books"), (2, null, "Documents"), (3, 1, "Novels")],
            [
                (1, 0, "https://max.example/c/1", "Книга.pdf", BookGuid, "s3cret"),
                (2, 1, "https://max.example/c/2", "notes.txt", "notes.txt", null),
                (3, 1, "not a link", "broken.txt", "broken.txt", null),
                (4, 2, "https://max.example/c/4", "wrong.pdf", "wrong-key.mmzip", "not-the-key"),
                (5, 2, "https://max.example/c/5", "../escape.pdf", "escape.mmzip", "s3cret"),
            ]);
        Phone = new Phone(Folder, _events.Enqueue);
        Phone.Start<MainApplication, MainActivity>();
    }

    public string Folder { get; }

    public Phone Phone { get; }

    public Screen Screen => Phone.Screen;

    /// <summary>What the phone showed beside the screen since the last call.</summary>
    public List<string> TakeEvents()
    {
        var events = new List<string>();
        while (_events.TryDequeue(out var line))
        {
            events.Add(line);
        }
        return events;
    }

    /// <summary>A file outside the app, as a messenger keeps it, holding the test archive.</summary>
    public string Received(string name)
    {
        var path = Path.Combine(Folder, "received", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "book.mmzip"), path, true);
        return path;
    }

    /// <summary>A catalogue file; with no files given it has no Files table at all.</summary>
    public static string WriteCatalogue(string path, (int Id, int? Parent, string Name)[] folders,
        (int Id, int? Folder, string? Url, string Name, string Guid, string? Key)[]? files)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        Execute(connection, "CREATE TABLE Folders (id INTEGER PRIMARY KEY, parent_id INTEGER, name TEXT)");
        foreach (var folder in folders)
        {
            Execute(connection, "INSERT INTO Folders VALUES (@p0, @p1, @p2)", folder.Id, folder.Parent, folder.Name);
        }
        if (files != null)
        {
            Execute(connection, "CREATE TABLE Files (id INTEGER PRIMARY KEY, folder_id INTEGER, messenger_url TEXT, OriginalFName TEXT, GUIDFName TEXT, AESKey TEXT)");
            foreach (var file in files)
            {
                Execute(connection, "INSERT INTO Files VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", file.Id, file.Folder, file.Url, file.Name, file.Guid, file.Key);
            }
        }
        return path;
    }

    private static void Execute(SqliteConnection connection, string sql, params object?[] values)
    {
        using var command = new SqliteCommand(sql, connection);
        for (int i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue($"@p{i}", values[i] ?? DBNull.Value);
        }
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // The phone's process ends: pages of this run must not hear the next run's messages.
        WeakReferenceMessenger.Default.Reset();
        Phone.Dispose();
        Directory.Delete(Folder, true);
    }
}

using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using System.IO;

namespace MetaMaxx.Services;

public class DatabaseManager
{
    /// <summary>
    /// The catalogue lives where the import writes it; its two tables are made when missing, so a
    /// new install starts with an empty catalogue.
    /// </summary>
    public string GetDatabasePath()
    {
        string dbPath = Path.Combine(FileSystem.AppDataDirectory, "maxhran.db");
        using var connection = new SqliteConnection($"Data Source={dbPath}");
        connection.Open();
        using var command = new SqliteCommand(
            "CREATE TABLE IF NOT EXISTS Folders (id INTEGER PRIMARY KEY, parent_id INTEGER, name TEXT);" +
            "CREATE TABLE IF NOT EXISTS Files (id INTEGER PRIMARY KEY, folder_id INTEGER, messenger_url TEXT, OriginalFName TEXT, GUIDFName TEXT, AESKey TEXT);",
            connection);
        command.ExecuteNonQuery();
        return dbPath;
    }
}

/*
 * Reads a SQLite catalogue of folders and files at a given path and turns its rows into FolderItem
 * and FileItem objects. Each public method opens its own connection from the stored connection
 * string and disposes it before returning, so no connection is kept between calls. A folder
 * listing runs two queries on one connection, folders first and then files. Files from a listing
 * and from a search go through the same ReadFiles reader, which reads columns by position. Lookups
 * by GUIDFName return one column's value, or null.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace MetaMaxx.Services;

public class DatabaseService
{
    private readonly string _connectionString;

    public DatabaseService(string dbPath)
    {
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>
    /// The folders whose parent is the given folder, then its files, each by name. The root holds
    /// the folders with no parent and the files with no folder or folder 0.
    /// </summary>
    public List<object> GetItemsForFolder(int? folderId)
    {
        var items = new List<object>();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // IS rather than = lets a null folderId (the root) match rows whose parent_id is NULL;
        // with =, comparing to NULL yields no rows at all. ORDER BY uses SQLite's default binary
        // collation, so names sort by bytes and case matters.
        using (var command = new SqliteCommand("SELECT id, name FROM Folders WHERE parent_id IS @folderId ORDER BY name", connection))
        {
            command.Parameters.AddWithValue("@folderId", (object?)folderId ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                items.Add(new FolderItem { Id = reader.GetInt32(0), Name = reader.GetString(1) });
            }
        }
        // At the root, files with folder_id NULL and files with folder_id 0 both appear. For
        // folderId 1, only folder_id 1 matches, because the second branch needs a NULL parameter.
        using (var command = new SqliteCommand(
            "SELECT folder_id, OriginalFName, GUIDFName, messenger_url FROM Files WHERE folder_id IS @folderId OR (@folderId IS NULL AND folder_id = 0) ORDER BY OriginalFName",
            connection))
        {
            command.Parameters.AddWithValue("@folderId", (object?)folderId ?? DBNull.Value);
            items.AddRange(ReadFiles(command));
        }
        return items;
    }

    public FolderItem? GetFolderById(int id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = new SqliteCommand("SELECT id, name FROM Folders WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new FolderItem { Id = reader.GetInt32(0), Name = reader.GetString(1) } : null;
    }

    public List<FileItem> SearchFilesByName(string text)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = new SqliteCommand(
            "SELECT folder_id, OriginalFName, GUIDFName, messenger_url FROM Files WHERE instr(OriginalFName, @text) > 0 ORDER BY OriginalFName",
            connection);
        // instr gives a 1-based position, or 0 when the text is absent, so this is a
        // case-sensitive plain substring match in which % and _ are literal, unlike with LIKE. A
        // row with a NULL OriginalFName gives NULL and drops out.
        command.Parameters.AddWithValue("@text", text);
        return ReadFiles(command);
    }

    public string? GetAesKeyByGuid(string guidFName)
    {
        return GetFileValueByGuid("SELECT AESKey FROM Files WHERE GUIDFName = @guid", guidFName);
    }

    public string? GetOriginalFNameByGuid(string guidFName)
    {
        return GetFileValueByGuid("SELECT OriginalFName FROM Files WHERE GUIDFName = @guid", guidFName);
    }

    private string? GetFileValueByGuid(string sql, string guidFName)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@guid", guidFName);
        // ExecuteScalar gives null when no row matches and DBNull for a NULL column. The as cast
        // turns both into null, so callers cannot tell an unknown GUID from a missing value.
        return command.ExecuteScalar() as string;
    }

    private static List<FileItem> ReadFiles(SqliteCommand command)
    {
        var files = new List<FileItem>();
        // Reads columns by position, so both callers must select folder_id, OriginalFName,
        // GUIDFName and messenger_url in that order. The reader is disposed before the list
        // returns, but the command stays the caller's.
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            files.Add(new FileItem
            {
                FolderId = reader.IsDBNull(0) ? null : reader.GetInt32(0),
                OriginalFName = reader.GetString(1),
                GUIDFName = reader.GetString(2),
                MessengerUrl = reader.IsDBNull(3) ? null : reader.GetString(3)
            });
        }
        return files;
    }
}

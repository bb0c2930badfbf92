using CommunityToolkit.Mvvm.Messaging.Messages;

namespace MetaMaxx.Services;

public class FolderItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class FileItem
{
    public int? FolderId { get; set; }
    public string OriginalFName { get; set; } = string.Empty;
    public string GUIDFName { get; set; } = string.Empty;
    public string? MessengerUrl { get; set; }
}

/// <summary>
/// Sent with the path of a catalogue file opened with the app, for the main page to import.
/// </summary>
public class DatabaseImportedMessage : ValueChangedMessage<string>
{
    public DatabaseImportedMessage(string path) : base(path)
    {
    }
}

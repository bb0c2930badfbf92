/*
 * Drives the app end to end through the phone's screen and intents and checks what it shows: the
 * title, the Back state, the list rows, the overlay text and the lines the phone reports beside
 * the screen (alerts, launches, opened files). The rows come from the catalogue that BootedPhone
 * writes: root folders Books and Documents, Novels inside Books, and five files in folder 0, Books
 * and Documents. Each gesture returns only once the app is idle, so assertions can follow it
 * directly.
 */
namespace MetaMaxx.Tests;

/// <summary>Each of the app's jobs, done through the phone's screen and intents.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test boots its own phone over its own
    /// temporary folder, which Dispose deletes.
    /// </summary>
    private readonly BootedPhone _device = new();

    public void Dispose() => _device.Dispose();

    [Fact]
    public void StartShowsRootFoldersThenFilesPaddedToOneLength()
    {
        Assert.Equal("Ярлыки MetaMAXX", _device.Screen.Title);
        Assert.False(_device.Screen.BackEnabled);
        // "Books" (5) and "Documents" (9): the shorter name gets 4 trailing spaces.
        Assert.Equal(["📁 Books    ", "📁 Documents", "📄 Книга.pdf"], _device.Screen.Rows);
    }

    [Fact]
    public void FolderOpensAndBackGoesUpOneLevelAtATime()
    {
        // Rows are counted from 1. In Books, the folder Novels comes first, then the files by
        // name. Names are padded to the longest, here 10 characters: Novels (6) gets 4 spaces and
        // notes.txt (9) gets 1.
        _device.Screen.Tap(1);
        Assert.Equal("Books", _device.Screen.Title);
        Assert.True(_device.Screen.BackEnabled);
        Assert.Equal(["📁 Novels    ", "📄 broken.txt", "📄 notes.txt "], _device.Screen.Rows);

        _device.Screen.Tap(1);
        Assert.Equal("Novels", _device.Screen.Title);
        // Novels has no subfolders and no files, so the list is empty.
        Assert.Empty(_device.Screen.Rows);

        _device.Screen.Click("BackButton");
        Assert.Equal("Books", _device.Screen.Title);
        Assert.True(_device.Screen.BackEnabled);

        _device.Screen.Click("BackButton");
        Assert.Equal("Ярлыки MetaMAXX", _device.Screen.Title);
        Assert.False(_device.Screen.BackEnabled);
    }

    [Fact]
    public void SearchListsMatchesWithTheirFolderOrSaysNothingFound()
    {
        // The search ignores the open folder and finds matches in Documents and at the root. Order
        // is by bytes: '.' sorts before 'w', and both come before Cyrillic letters. The root
        // file's folder 0 has no Folders row, so it shows a placeholder instead of a folder name.
        _device.Screen.Tap(1);
        Search(".pdf");
        Assert.Equal(["Результаты поиска по \".pdf\":", "../escape.pdf (Documents)", "wrong.pdf (Documents)", "Книга.pdf (Неизвестная папка)"],
            _device.Screen.Rows);

        Search("zzz");
        Assert.Equal(["По запросу \"zzz\" ничего не найдено"], _device.Screen.Rows);

        // An empty query shows the folder that was open before the search.
        Search("  ");
        // A query of only spaces counts as empty.
        Assert.Equal("Books", _device.Screen.Title);
        Assert.Equal(["📁 Novels    ", "📄 broken.txt", "📄 notes.txt "], _device.Screen.Rows);
    }

    [Fact]
    public void ImportFromThePickerReplacesTheCatalogueOnlyWhenItAllCopies()
    {
        var folders = new (int, int?, string)[] { (7, null, "Imported") };
        // Passing null for files leaves the catalogue with a Folders table but no Files table. The
        // import fails with an alert, and the old root rows stay, so the catalogue is not half
        // replaced.
        var halfway = BootedPhone.WriteCatalogue(Path.Combine(_device.Folder, "halfway.db"), folders, null);
        var rootsBefore = _device.Screen.Rows;

        Import(halfway);
        Assert.StartsWith("ALERT Ошибка: Не удалось импортировать данные", Assert.Single(_device.TakeEvents()));
        Assert.Equal(rootsBefore, _device.Screen.Rows);

        // A null picked file cancels the picker: there is no alert and nothing changes.
        Import(null);
        Assert.Empty(_device.TakeEvents());
        Assert.Equal(rootsBefore, _device.Screen.Rows);

        // A file with no folder and a file with no key both come across.
        var good = BootedPhone.WriteCatalogue(Path.Combine(_device.Folder, "good.db"), folders,
            [(8, null, "https://max.example/c/8", "root.txt", "root.txt", null), (9, 7, null, "inside.txt", "inside.txt", null)]);
        Import(good);
        Assert.Equal(["ALERT Успех: Данные успешно импортированы"], _device.TakeEvents());
        // inside.txt belongs to folder 7, so only the file with no folder shows at the root. Both
        // names are 8 characters long, so neither is padded.
        Assert.Equal(["📁 Imported", "📄 root.txt"], _device.Screen.Rows);
    }

    [Fact]
    public void CatalogueOpenedWithTheAppIsImported()
    {
        // An empty array still creates the Files table, just with no rows.
        var shared = BootedPhone.WriteCatalogue(Path.Combine(_device.Folder, "shared.db"), [(7, null, "Shared")], []);

        // The file is handed over as a VIEW intent, and the app imports it without the picker.
        _device.Phone.View(new Uri(shared).AbsoluteUri);

        Assert.Equal(["ALERT Успех: Данные успешно импортированы"], _device.TakeEvents());
        Assert.Equal(["📁 Shared"], _device.Screen.Rows);
    }

    [Fact]
    public void TappedFileOpensItsLinkAfterTheHintForAnArchive()
    {
        // Row 3 at the root is the archive in folder 0. The app opens its link and leaves a hint
        // overlay that names its GUIDFName.
        _device.Screen.Tap(3);
        Assert.Equal(["LAUNCH https://max.example/c/1"], _device.TakeEvents());
        Assert.Equal($"Тапните на файл с именем {BootedPhone.BookGuid}", _device.Screen.Overlay);

        _device.Screen.Tap(1);
        // Row 3 in Books is notes.txt, a plain file whose link opens.
        _device.Screen.Tap(3);
        Assert.Equal(["LAUNCH https://max.example/c/2"], _device.TakeEvents());

        // Row 2 is broken.txt, whose stored link is not a URI, so it gives an error alert instead
        // of a launch.
        _device.Screen.Tap(2);
        Assert.StartsWith("ALERT Ошибка: Не удалось открыть ссылку", Assert.Single(_device.TakeEvents()));
    }

    [Theory]
    [InlineData("file://")]
    [InlineData("content://messenger.files")]
    public void ReceivedArchiveIsUnpackedWithItsKeyAndOpened(string authority)
    {
        // The file and content URIs both resolve to the same received file. It is decrypted with
        // its stored key and written to the cache under its OriginalFName.
        _device.Phone.View(authority + _device.Received(BootedPhone.BookGuid));

        var opened = Path.Combine(_device.Folder, "cache", "Книга.pdf");
        Assert.Equal([$"OPEN {opened}"], _device.TakeEvents());
        Assert.Equal("MetaMaxx test book\n", File.ReadAllText(opened));
        Assert.Null(_device.Screen.Overlay);
    }

    [Theory]
    [InlineData("unknown.mmzip", "ALERT Ошибка: Файл не зарегистрирован в базе данных.")]
    [InlineData("wrong-key.mmzip", "ALERT Ошибка: Не удалось расшифровать файл.")]
    [InlineData("escape.mmzip", "ALERT Ошибка: Недопустимое имя файла.")]
    public void ReceivedArchiveThatCannotBeOpenedGivesAnAlert(string name, string alert)
    {
        _device.Phone.View("file://" + _device.Received(name));

        Assert.Equal([alert], _device.TakeEvents());
        Assert.Null(_device.Screen.Overlay);
        // escape.mmzip's name begins with "../", so a name that was not rejected would land one
        // level above cache, in the device folder itself.
        Assert.False(File.Exists(Path.Combine(_device.Folder, "escape.pdf")));
    }

    private void Search(string text)
    {
        _device.Screen.Type(text);
        _device.Screen.Click("SearchButton");
    }

    /// <summary>
    /// A null path makes the picker report a cancel.
    /// </summary>
    private void Import(string? picked)
    {
        _device.Phone.PickedFile = picked;
        _device.Screen.Click("RefreshByFileButton");
    }
}

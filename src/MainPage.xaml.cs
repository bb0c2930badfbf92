/*
 * Shows a folder-and-file catalogue kept in a local SQLite database, lets the user browse folders,
 * search files by name, replace the catalogue from another database file, and decrypt archived
 * files before opening them. LoadFolderContents is the central step: it records the current
 * folder, maintains the navigation stack and rebuilds ItemListLayout from _dbService. Folder taps,
 * the Back button, page appearance, searches with empty text, the refresh picker and
 * DatabaseImportedMessage all end by calling it. File taps open the stored messenger link.
 * ProcessAndOpenFileAsync takes an encrypted stream, looks up its key and original name by GUID
 * name, decrypts it through DecryptBytesMobile, writes the result to the cache and hands it to
 * another app.
 */
using MetaMaxx.Services;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
namespace MetaMaxx
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Only used in the constructor to supply the database path that _dbService is built on.
        /// </summary>
        private DatabaseManager _dbManager;
        private DatabaseService _dbService;
        /// <summary>
        /// Folder whose contents are on screen; null means the root. Refresh and import redraw this
        /// same folder afterwards.
        /// </summary>
        private int? _currentFolderId;
        /// <summary>
        /// Folder ids from the root down to the current folder, with the current one on top; the
        /// root itself is never stored, so an empty stack means the root is shown.
        /// </summary>
        private ObservableCollection<int?> _navigationStack;
        private ObservableCollection<object> _currentItems;
        public static string NewDBFilePath = "";

        private static Assembly _paidModuleAssembly;
        private static object _fileProcessorInstance;
        private static MethodInfo _encryptMethod;
        private static MethodInfo _decryptMethod;

        /// <summary>
        /// The message handler is registered before the services exist, but it runs only when a
        /// message arrives later. WeakReferenceMessenger holds the page weakly, so the registration
        /// does not keep the page alive.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            WeakReferenceMessenger.Default.Register<DatabaseImportedMessage>(this, (r, m) =>
            {
                var filePath = m.Value;
                // The message may arrive off the UI thread, so the import, its alerts and the
                // redraw are posted to the main thread. The post is fire-and-forget.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await CopyDatabaseFromDownloads(filePath);
                    LoadFolderContents(_currentFolderId);
                });
            });
            _dbManager = new DatabaseManager();
            _dbService = new DatabaseService(_dbManager.GetDatabasePath());
            _navigationStack = new ObservableCollection<int?>();
            _currentItems = new ObservableCollection<object>();
        }

        /// <summary>
        /// Every appearance resets the view to the root and clears the navigation stack, so
        /// returning to this page loses the previous folder position.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadFolderContents(null);
        }

        //ВЫРАВНИВАНИЕ НАЧАЛА СИМВОЛОВ

        private string AlignText(string text, int maxLength, string prefix)
        {
            // Pads prefix plus text with trailing spaces up to maxLength and never truncates; a
            // longer string comes back unpadded. Example: prefix of 3 characters, text "abc",
            // maxLength 10 gives 6 characters plus 4 spaces.
            int symbolsCount = prefix.Length + text.Length;
            int spacesCount = Math.Max(0, maxLength - symbolsCount);
            string spaces = new string(' ', spacesCount);
            return prefix + text + spaces;
        }

        /// <summary>
        /// Rebuilds the whole list for folderId from scratch. Each item gets a bordered label and a
        /// tap handler: folders navigate, files open their link.
        /// </summary>
        private void LoadFolderContents(int? folderId)
        {
            _currentFolderId = folderId;
            ItemListLayout.Clear();

            if (folderId.HasValue)
            {
                // A folder is pushed only when it differs from the top, so redrawing the same
                // folder does not duplicate it. Example: stack [3, 7]; loading 7 leaves it
                // unchanged, loading 9 gives [3, 7, 9].
                if (_navigationStack.Count == 0 || _navigationStack[_navigationStack.Count - 1] != folderId)
                    _navigationStack.Add(folderId);
                BackButton.IsEnabled = true;
            }
            else
            {
                // Going to the root discards all history, which is why Back is disabled there.
                _navigationStack.Clear();
                BackButton.IsEnabled = false;
            }
            // Items are shown in the order the service returns them; anything that is neither a
            // FolderItem nor a FileItem is skipped by both loops.
            var items = _dbService.GetItemsForFolder(folderId);
            if (folderId == null)
            {
                CurrentPathLabel.Text = "Ярлыки MetaMAXX";
            }
            else
            {
                // A folder id with no matching row still shows its contents under a fallback
                // title.
                var currentFolder = _dbService.GetFolderById(folderId.Value);
                CurrentPathLabel.Text = currentFolder?.Name ?? "Неизвестная папка";
            }
            // The widest name plus 3, the length of the icon prefix ("📁 " is a surrogate pair and a
            // space), sets the padding width. With names of 5 and 9 characters, maxLength is 12,
            // so the 5-character name gets 4 trailing spaces.
            int maxLength = 0;
            foreach (var item in items)
            {
                if (item is FolderItem folder)
                {
                    maxLength = Math.Max(maxLength, (folder.Name.Length + 3));
                }
                else if (item is FileItem file)
                {
                    maxLength = Math.Max(maxLength, (file.OriginalFName.Length + 3));
                }
            }
            foreach (var item in items)
            {
                if (item is FolderItem folderItem)
                {
                    string folderDisplay = AlignText(folderItem.Name, maxLength, "📁 ");
                    var folderLabel = new Label
                    {
                        Text = folderDisplay,
                        TextColor = Colors.Black,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        Padding = new Thickness(10)
                    };
                    var folderFrame = new Border
                    {
                        Content = folderLabel,
                        BackgroundColor = Colors.White,
                        Stroke = Colors.LightGray,
                        StrokeThickness = 1,
                        HorizontalOptions = LayoutOptions.Fill,
                        Margin = new Thickness(0, 2),
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle()
                    };
                    var folderTapGestureRecognizer = new TapGestureRecognizer();
                    // Each folder's own id is captured per iteration, so every frame navigates to
                    // its own folder.
                    folderTapGestureRecognizer.Tapped += (s, e) => NavigateToFolder(folderItem.Id);
                    folderFrame.GestureRecognizers.Add(folderTapGestureRecognizer);
                    ItemListLayout.Add(folderFrame);
                }
                else if (item is FileItem fileItem)
                {
                    string fileDisplay = AlignText(fileItem.OriginalFName, maxLength, "📄 ");
                    var fileLabel = new Label
                    {
                        Text = fileDisplay,
                        TextColor = Colors.Black,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        Padding = new Thickness(10)
                    };
                    var fileFrame = new Border
                    {
                        Content = fileLabel,
                        BackgroundColor = Colors.White,
                        Stroke = Colors.LightGray,
                        StrokeThickness = 1,
                        HorizontalOptions = LayoutOptions.Fill,
                        Margin = new Thickness(0, 2),
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle()
                    };
                    var fileTapGestureRecognizer = new TapGestureRecognizer();
                    // Files without a messenger link ignore taps. For .mmzip files an instruction
                    // naming the GUID file is shown, with a 3 second pause before the launcher
                    // takes the user out of the app. The overlay is left visible here; in the code
                    // shown it is hidden only in ProcessAndOpenFileAsync.
                    fileTapGestureRecognizer.Tapped += async (s, e) =>
                    {
                        if(!string.IsNullOrEmpty(fileItem.MessengerUrl))
                        {
                            // The extension comparison is ordinal and case-sensitive, so ".MMZIP"
                            // takes the no-instruction path.
                            if(Path.GetExtension(fileItem.GUIDFName) == ".mmzip")
                            {
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    LoadingTextLabel.Text = $"Тапните на файл с именем {fileItem.GUIDFName}";
                                    LoadingOverlay.IsVisible = true;
                                });
                                await Task.Delay(3000);
                            }
                            try
                            {
                                // Any exception from the launcher, such as a malformed link, is
                                // turned into an alert instead of escaping the async handler.
                                await Launcher.OpenAsync(fileItem.MessengerUrl);
                            }
                            catch (Exception ex)
                            {
                                await DisplayAlert("Ошибка", $"Не удалось открыть ссылку: {ex.Message}", "ОК");
                            }
                        }
                    };
                    fileFrame.GestureRecognizers.Add(fileTapGestureRecognizer);
                    ItemListLayout.Add(fileFrame);
                }
            }
        }
      
        //РАБОТА С КНОПКОЙ "БЕК"
        private void NavigateToFolder(int folderId)
        {
            LoadFolderContents(folderId);
        }

        /// <summary>
        /// Pops the current folder and shows the new top. LoadFolderContents does not push it again
        /// because it already equals the top. Example: [3, 7] becomes [3] and folder 3 is shown;
        /// [3] becomes empty and the root is shown.
        /// </summary>
        private void OnBackClicked(object sender, EventArgs e)
        {
            if (_navigationStack.Count > 0)
            {
                _navigationStack.RemoveAt(_navigationStack.Count - 1);
                if (_navigationStack.Count == 0)
                {
                    LoadFolderContents(null);
                }
                else
                {
                    LoadFolderContents(_navigationStack[_navigationStack.Count - 1]);
                }
            }
        }
        //ИМПОРТ БАЗЫ ДАННЫХ
        private async Task CopyDatabaseFromDownloads(string sourceDbPath)
        {
            // Replaces the whole catalogue in the app's database with the Folders and Files rows
            // of the database at sourceDbPath. Ids are copied explicitly, so parent_id and
            // folder_id links keep pointing at the same rows.
            try
            {
                // The target file name is fixed; whatever is imported always lands in this one
                // database.
                string targetDbPath = Path.Combine(FileSystem.AppDataDirectory, "maxhran.db");

                try
                {
                    // If the source lacks either table or a required column, a command throws
                    // before Commit. Disposing the uncommitted transaction rolls it back, so the
                    // old rows stay.
                    using (var sourceConnection = new SqliteConnection($"Data Source={sourceDbPath}"))
                    {
                        sourceConnection.Open();

                        using (var targetConnection = new SqliteConnection($"Data Source={targetDbPath}"))
                        {
                            targetConnection.Open();

                            // Folders and Files are replaced in one transaction, Folders first
                            // so file rows point at folders that already exist; a failure in
                            // either leaves the catalogue as it was.
                            using (var transaction = targetConnection.BeginTransaction())
                            {
                                // The existing file rows are cleared before the folder rows, both
                                // inside the transaction.
                                using (var clearFilesCommand = new SqliteCommand("DELETE FROM Files ", targetConnection, transaction))
                                using (var clearFoldersCommand = new SqliteCommand("DELETE FROM Folders ", targetConnection, transaction))
                                {
                                    clearFilesCommand.ExecuteNonQuery();
                                    clearFoldersCommand.ExecuteNonQuery();
                                }


                                using (var foldersCommand = new SqliteCommand(
                                   "SELECT id, parent_id, name FROM Folders ORDER BY id", sourceConnection))
                                using (var reader = foldersCommand.ExecuteReader())
                                {
                                    using (var insertCommand = new SqliteCommand(
                                        "INSERT INTO Folders (id, parent_id, name) VALUES (@id, @parentId, @name)",
                                        targetConnection, transaction))

                                    {


                                        // Parameters are created once and only their values change
                                        // per row, so one prepared insert serves every row.
                                        insertCommand.Parameters.Add("@id", SqliteType.Integer);
                                        insertCommand.Parameters.Add("@parentId", SqliteType.Integer);
                                        insertCommand.Parameters.Add("@name", SqliteType.Text);


                                        while (reader.Read())
                                        {
                                            insertCommand.Parameters["@id"].Value = reader.GetInt32(0);
                                            // A NULL parent_id is copied as NULL rather than being
                                            // read as an integer, which would throw.
                                            insertCommand.Parameters["@parentId"].Value = reader.IsDBNull(1) ? DBNull.Value : reader.GetInt32(1);
                                            insertCommand.Parameters["@name"].Value = reader.GetString(2);


                                            insertCommand.ExecuteNonQuery();
                                        }
                                    }
                                }

                                using (var filesCommand = new SqliteCommand(
                                    "SELECT id, folder_id, messenger_url, OriginalFName, GUIDFName, AESKey  FROM Files ORDER BY id", sourceConnection))
                                using (var reader = filesCommand.ExecuteReader())
                                {
                                    using (var insertCommand = new SqliteCommand(
                                        "INSERT INTO Files (id, folder_id, messenger_url, OriginalFName, GUIDFName, AESKey) VALUES (@id, @folderId, @messengerUrl, @OriginalFName, @GUIDFName, @AESKey)",
                                        targetConnection, transaction))

                                    {
                                        // Columns are located by name, so the reads do not depend
                                        // on the column order of the SELECT.
                                        int idOrdinal = reader.GetOrdinal("id");
                                        int folderIdOrdinal = reader.GetOrdinal("folder_id");
                                        int messengerUrlOrdinal = reader.GetOrdinal("messenger_url");
                                        int OriginalFNameOrdinal = reader.GetOrdinal("OriginalFName");
                                        int GUIDFNameOrdinal = reader.GetOrdinal("GUIDFName");
                                        int AESKeyOrdinal = reader.GetOrdinal("AESKey");

                                        insertCommand.Parameters.Add("@id", SqliteType.Integer);
                                        insertCommand.Parameters.Add("@folderId", SqliteType.Integer);
                                        insertCommand.Parameters.Add("@messengerUrl", SqliteType.Text);
                                        insertCommand.Parameters.Add("@OriginalFName", SqliteType.Text);
                                        insertCommand.Parameters.Add("@GUIDFName", SqliteType.Text);
                                        insertCommand.Parameters.Add("@AESKey", SqliteType.Text);

                                        while (reader.Read())
                                        {
                                            insertCommand.Parameters["@id"].Value = reader.GetInt32(idOrdinal);
                                            insertCommand.Parameters["@folderId"].Value = reader.IsDBNull(folderIdOrdinal) ? DBNull.Value : reader.GetInt32(folderIdOrdinal);
                                            // OriginalFName and GUIDFName are read without a null
                                            // check: a NULL in either throws and aborts the whole
                                            // import. folder_id, AESKey and messenger_url may be
                                            // NULL.
                                            insertCommand.Parameters["@OriginalFName"].Value = reader.GetString(OriginalFNameOrdinal);
                                            insertCommand.Parameters["@GUIDFName"].Value = reader.GetString(GUIDFNameOrdinal);
                                            insertCommand.Parameters["@AESKey"].Value = reader.IsDBNull(AESKeyOrdinal) ? DBNull.Value : reader.GetString(AESKeyOrdinal);
                                            insertCommand.Parameters["@messengerUrl"].Value =
                                                                                    !reader.IsDBNull(messengerUrlOrdinal) ? reader.GetString(messengerUrlOrdinal) : DBNull.Value;
                                            insertCommand.ExecuteNonQuery();
                                        }
                                    }
                                }

                                transaction.Commit();
                            }

                            // Success is reported only after the transaction has committed.
                            await Shell.Current.DisplayAlert("Успех", "Данные успешно импортированы", "OK");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any import failure, including a rollback, is reported with the exception
                    // message and leaves the previous catalogue in place.
                    await Shell.Current.DisplayAlert("Ошибка", $"Не удалось импортировать данные: {ex.Message}", "OK");
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Lets the user pick a database file, imports it and redraws the current folder.
        /// Cancelling the picker yields null and changes nothing.
        /// </summary>
        private async void OnRefreshClicked(object sender, EventArgs e)
        {
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Выберите скопированный файл"
            });

            if (result != null)
            {
                await CopyDatabaseFromDownloads(result.FullPath);
                LoadFolderContents(_currentFolderId);
            }
        }
        //ФУНКЦИЯ ПОИСКА

        private void OnSearchClicked(object sender, EventArgs e)
        {

            // Whitespace is trimmed; an empty or null query restores the normal folder view
            // instead of searching.
            string searchText = SearchEntry.Text?.Trim();
            if (string.IsNullOrEmpty(searchText))
            {
                LoadFolderContents(_currentFolderId);
                return;
            }

            ItemListLayout.Clear();
            // The search spans all folders, so each result is labelled with its folder name
            // instead of being padded with AlignText.
            var files = _dbService.SearchFilesByName(searchText);

            if (files != null && files.Any())
            {
                var resultLabel = new Label
                {
                    Text = $"Результаты поиска по \"{searchText}\":",
                    TextColor = Colors.Black,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Fill,
                    HorizontalTextAlignment = TextAlignment.Start,
                    Margin = new Thickness(0, 10, 0, 5)
                };
                ItemListLayout.Add(resultLabel);

                foreach (var file in files)
                {
                    string folderPath = "Неизвестная папка";
                    // Files with no folder id, folder id 0, or an id with no matching folder all
                    // get the fallback label. Example: FolderId 0 skips the lookup entirely.
                    if (file.FolderId.HasValue)
                    {
                        if (file.FolderId.Value != 0)
                        {
                            var folder = _dbService.GetFolderById(file.FolderId.Value);
                            folderPath = folder?.Name ?? "Неизвестная папка";
                        }
                    }

                    string displayText = $"{file.OriginalFName} ({folderPath})";
                    var fileLabel = new Label
                    {
                        Text = displayText,
                        TextColor = Colors.Black,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        Padding = new Thickness(10)
                    };
                    var fileFrame = new Border
                    {
                        Content = fileLabel,
                        BackgroundColor = Colors.White,
                        Stroke = Colors.LightGray,
                        StrokeThickness = 1,
                        HorizontalOptions = LayoutOptions.Fill,
                        Margin = new Thickness(0, 2),
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle()
                    };
                    var fileTapGestureRecognizer = new TapGestureRecognizer();
                    // Same tap behaviour as in the folder view, except that the pause before
                    // launching is 2 seconds instead of 3.
                    fileTapGestureRecognizer.Tapped += async (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(file.MessengerUrl))
                        {
                            if (Path.GetExtension(file.GUIDFName) == ".mmzip")
                            {
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    LoadingTextLabel.Text = $"Тапните на файл с именем {file.GUIDFName}";
                                    LoadingOverlay.IsVisible = true;
                                });
                                await Task.Delay(2000);
                            }
                            try
                            {
                                await Launcher.OpenAsync(file.MessengerUrl);
                            }
                            catch (Exception ex)
                            {
                                await DisplayAlert("Ошибка", $"Не удалось открыть ссылку: {ex.Message}", "ОК");
                            }
                        }
                    };
                    fileFrame.GestureRecognizers.Add(fileTapGestureRecognizer);
                    ItemListLayout.Add(fileFrame);
                }
            }
            else
            {
                var messageLabel = new Label
                {
                    Text = $"По запросу \"{searchText}\" ничего не найдено",
                    TextColor = Colors.Gray,
                    HorizontalTextAlignment = TextAlignment.Start,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                ItemListLayout.Add(messageLabel);
            }
        }

        /// <summary>
        /// Decrypts by writing data to a uniquely named .7z file in the cache and opening it as an
        /// archive with key as the password. Every non-directory entry is then extracted into a
        /// unique temporary folder. Returns the bytes of one extracted file, or null when nothing
        /// was extracted or any step throws, for example a wrong password or corrupt data. The
        /// finally block removes both temporaries and ignores any failure to delete them.
        /// </summary>
        public byte[] DecryptBytesMobile(byte[] data, string key)
        {
            string sourceFilePath = Path.Combine(
                FileSystem.CacheDirectory,
                Guid.NewGuid().ToString() + ".7z"
            );
            string tempDirectoryPath = Path.Combine(
                FileSystem.CacheDirectory,
                Guid.NewGuid().ToString()
            );
            try
            {
                File.WriteAllBytes(sourceFilePath, data);

                Directory.CreateDirectory(tempDirectoryPath);
                var options = new ReaderOptions
                {
                    Password = key,
                    LeaveStreamOpen = false
                };
                using (var archive = ArchiveFactory.OpenArchive(sourceFilePath, options))
                {
                    // ExtractFullPath keeps entry subfolders, which is why the extracted files are
                    // later searched with AllDirectories.
                    foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                    {
                        entry.WriteToDirectory(tempDirectoryPath, new ExtractionOptions
                        {
                            ExtractFullPath = true,
                            Overwrite = true
                        });
                    }
                }
                var extractedFiles = Directory.GetFiles(tempDirectoryPath, "*", SearchOption.AllDirectories);
                if (extractedFiles.Length > 0)
                {
                    // Only one file is returned; with several entries it is whichever
                    // Directory.GetFiles lists first, which is file-system order, not archive
                    // order.
                    return File.ReadAllBytes(extractedFiles[0]);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                try
                {
                    if (File.Exists(sourceFilePath))
                        File.Delete(sourceFilePath);
                    if (Directory.Exists(tempDirectoryPath))
                        Directory.Delete(tempDirectoryPath, true);
                }
                catch { }
            }
        }
        /// <summary>
        /// Reads the whole stream into memory without disposing it. It looks up the AES key and
        /// original name stored for GUIDFName, decrypts on a worker thread and writes the result
        /// into the cache under the original name. It then opens the file with another app, falling
        /// back to the share sheet. Each failure path hides the loading overlay and shows an alert.
        /// </summary>
        public async Task ProcessAndOpenFileAsync(Stream encryptedStream, string GUIDFName)
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    LoadingTextLabel.Text = "Идет расшифровка файла...";
                    LoadingOverlay.IsVisible = true;
                });
                byte[] encryptedBytes;
                using (var ms = new MemoryStream())
                {
                    await encryptedStream.CopyToAsync(ms);
                    encryptedBytes = ms.ToArray();
                }

                // Both values must be registered for this GUID name; if either is missing, nothing
                // is decrypted.
                string AESKey = _dbService.GetAesKeyByGuid(GUIDFName);
                string OriginalFName = _dbService.GetOriginalFNameByGuid(GUIDFName);
                if (string.IsNullOrEmpty(AESKey) || string.IsNullOrEmpty(OriginalFName))
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        LoadingOverlay.IsVisible = false;
                        await DisplayAlert("Ошибка", "Файл не зарегистрирован в базе данных.", "OK");
                    });
                    return;
                }

                // Extraction does blocking file I/O, so it runs through Task.Run to keep the UI
                // thread free while the overlay is shown.
                byte[] decryptedBytes = await Task.Run(() => DecryptBytesMobile(encryptedBytes, AESKey));
                if (decryptedBytes == null || decryptedBytes.Length == 0)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        LoadingOverlay.IsVisible = false;
                        await DisplayAlert("Ошибка", "Не удалось расшифровать файл.", "OK");
                    });
                    return;
                }
                // OriginalFName comes from the imported database, so the resolved target must stay
                // inside the cache. Comparing against the root plus a trailing separator also
                // rejects sibling folders whose names merely start with the cache path. Example:
                // with root /data/cache, "a.pdf" resolves to /data/cache/a.pdf and passes;
                // "../a.pdf" resolves to /data/a.pdf and is refused.
                string cacheRoot = Path.GetFullPath(FileSystem.CacheDirectory);
                string cacheRootWithSeparator = Path.EndsInDirectorySeparator(cacheRoot)
                    ? cacheRoot
                    : cacheRoot + Path.DirectorySeparatorChar;
                string targetPath = Path.GetFullPath(Path.Combine(cacheRoot, OriginalFName));
                if (!targetPath.StartsWith(cacheRootWithSeparator, StringComparison.Ordinal))
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        LoadingOverlay.IsVisible = false;
                        await DisplayAlert("Ошибка", "Недопустимое имя файла.", "OK");
                    });
                    return;
                }
                // A previously decrypted file with the same original name is overwritten.
                await File.WriteAllBytesAsync(targetPath, decryptedBytes);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    LoadingOverlay.IsVisible = false;
                });

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        // OpenAsync returns false when no installed app accepts the file; the
                        // share sheet is then offered. The file type actually follows
                        // OriginalFName, even though the titles mention a PDF book.
                        bool isLaunched = await Launcher.Default.OpenAsync(new OpenFileRequest
                        {
                            Title = "Просмотр книги",
                            File = new ReadOnlyFile(targetPath)
                        });
                        if (!isLaunched)
                        {
                            await Share.Default.RequestAsync(new ShareFileRequest
                            {
                                Title = "Открыть книгу в читалке PDF",
                                File = new ShareFile(targetPath)
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Ошибка открытия", $"Не удалось открыть PDF: {ex.Message}", "OK");
                    }
                });
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    LoadingOverlay.IsVisible = false;
                    await DisplayAlert("Ошибка импорта", ex.Message, "OK");
                });
            }
        }

    }
}

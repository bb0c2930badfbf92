using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using CommunityToolkit.Mvvm.Messaging;
using MetaMaxx.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MetaMaxx;

/// <summary>
/// SingleTask keeps one instance, so a second view request arrives through OnNewIntent instead of a
/// new activity.
/// </summary>
[Activity(Name = "com.companyname.MetaMaxx.MainActivity",
          Theme = "@style/Maui.SplashTheme",
          MainLauncher = false,
          Exported = true,
          LaunchMode = LaunchMode.SingleTask,
          ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    private string _lastProcessedUri = string.Empty;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        
        // Handle the intent when the activity is created
        if (Intent != null)
        {
            // Not awaited, so OnCreate returns while the wait for the main page runs in the
            // background.
            HandleIntentAsync(Intent);
        }
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        
        // Update the intent and handle it when a new intent is received
        Intent = intent;
        if (intent == null)
        {
            return;
        }

        HandleIntentAsync(intent);
    }

    private async Task HandleIntentAsync(Intent intent)
    {
        if (intent?.Action != Intent.ActionView || intent.Data == null)
        {
            return;
        }

        // Recorded on every view request, even when no page is found or the stream cannot be
        // opened.
        _lastProcessedUri = intent.Data.ToString() ?? String.Empty;

        var uri = intent.Data;
        var guidFName = string.Empty;

        if (uri.Scheme == "content")
        {
            using var cursor = ContentResolver?.Query(uri, null, null, null, null);
            if (cursor != null && cursor.MoveToFirst())
            {
                // A provider may omit the display-name column; the name then stays empty and is
                // still passed on.
                int nameIndex = cursor.GetColumnIndex("_display_name");
                if (nameIndex != -1)
                {
                    guidFName = cursor.GetString(nameIndex);
                }
            }
        }
        else if (uri.Scheme == "file")
        {
            guidFName = System.IO.Path.GetFileName(uri.Path) ?? guidFName;
        }

        try
        {
            // Robust wait for the application to be fully initialized (up to 6 seconds)
            for (int attempts = 0; (Microsoft.Maui.Controls.Application.Current == null || Microsoft.Maui.Controls.Application.Current.MainPage == null) && attempts < 60; attempts++)
            {
                await Task.Delay(100);
            }
            
            // Get the current MainPage even if it's wrapped in a Shell
            MainPage? mainPage = null;

            // Shell's current page is checked first, so a MainPage shown inside a Shell is also
            // found.
            if (Microsoft.Maui.Controls.Shell.Current?.CurrentPage is MainPage shellPage)
            {
                mainPage = shellPage;
            }
            else if (Microsoft.Maui.Controls.Application.Current?.MainPage is MainPage appPage)
            {
                mainPage = appPage;
            }

            if (mainPage != null)
            {
                using Stream? androidStream = this.ContentResolver?.OpenInputStream(uri);
                if (androidStream != null)
                {
                    // A catalogue opened with the app is copied into the cache and handed to the
                    // page, which imports it.
                    if (System.IO.Path.GetExtension(guidFName) == ".db")
                    {
                        string dbPath = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, guidFName);
                        using (var dbFile = File.Create(dbPath))
                        {
                            await androidStream.CopyToAsync(dbFile);
                        }
                        WeakReferenceMessenger.Default.Send(new DatabaseImportedMessage(dbPath));
                        return;
                    }
                    // Ensure the invocation happens on the main UI thread to update bound properties safely
                    await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await mainPage.ProcessAndOpenFileAsync(androidStream, guidFName);
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // A file that cannot be read is reported to the user instead of being dropped.
            await Microsoft.Maui.Controls.Shell.Current.DisplayAlert("Ошибка", $"Не удалось открыть файл: {ex.Message}", "OK");
        }
    }
}

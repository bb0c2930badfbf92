// Stand-in for the phone, not MetaMaxx's code: its UI thread, the platform services Essentials
// lacks on plain net10.0 (folders, launcher, file picker, share sheet, alert dialog) and the way
// the system starts the app and hands it intents.
using System.Collections.Concurrent;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace AndroidStandIn;

public sealed class Phone : IDisposable, IFileSystem, ILauncher, IFilePicker, IShare
{
    private readonly Action<string> _report;
    private Activity? _activity;

    /// <summary>
    /// A phone whose app data and cache live under <paramref name="folder"/>; what it shows
    /// beside the screen (launches, alerts, the share sheet) goes to <paramref name="report"/>.
    /// </summary>
    public Phone(string folder, Action<string> report)
    {
        _report = report;
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;
        Current = this;
        Screen = new Screen(this);
        DispatcherProvider.SetCurrent(UiThread);
        Install(typeof(FileSystem), "SetCurrent", this);
        Install(typeof(Launcher), "SetDefault", this);
        Install(typeof(FilePicker), "SetDefault", this);
        Install(typeof(Share), "SetDefault", this);
    }

    public static Phone Current { get; private set; } = null!;

    public Screen Screen { get; }

    /// <summary>The file the user picks when the app opens the file picker; null cancels it.</summary>
    public string? PickedFile { get; set; }

    public string AppDataDirectory { get; }

    public string CacheDirectory { get; }

    internal UiThread UiThread { get; } = new UiThread();

    /// <summary>Starts the app and launches its activity from the home screen.</summary>
    public void Start<TApplication, TActivity>() where TApplication : MauiApplication where TActivity : Activity, new()
    {
        Run(() =>
        {
            ((Android.App.Application)Activator.CreateInstance(typeof(TApplication), IntPtr.Zero, JniHandleOwnership.DoNotTransfer)!).OnCreate();
            _activity = new TActivity();
            _activity.PerformCreate(new Intent(Intent.ActionMain));
        });
    }

    /// <summary>Opens a file:// or content:// URI with the app, as another app's "open with" does.</summary>
    public void View(string uri)
    {
        Run(() => _activity!.PerformNewIntent(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri))));
    }

    /// <summary>Does a gesture on the UI thread and waits until the app has finished its work.</summary>
    internal void Run(Action gesture)
    {
        UiThread.Invoke(() =>
        {
            gesture();
            return 0;
        });
        UiThread.WaitIdle();
    }

    internal Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        _report($"ALERT {alert.Title}: {alert.Message}");
        return Task.FromResult(false);
    }

    public void Dispose() => UiThread.Dispose();

    private static void Install(Type facade, string setter, object implementation)
    {
        facade.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
    }

    // The members of the platform interfaces below that the app never calls are not served.
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotSupportedException();

    public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotSupportedException();

    public Task<bool> CanOpenAsync(Uri uri) => throw new NotSupportedException();

    public Task<bool> TryOpenAsync(Uri uri) => throw new NotSupportedException();

    public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => throw new NotSupportedException();

    public Task RequestAsync(ShareTextRequest request) => throw new NotSupportedException();

    public Task RequestAsync(ShareMultipleFilesRequest request) => throw new NotSupportedException();

    public Task<bool> OpenAsync(Uri uri)
    {
        _report($"LAUNCH {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        _report($"OPEN {request.File!.FullPath}");
        return Task.FromResult(true);
    }

    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        return Task.FromResult(PickedFile == null ? null : new FileResult(PickedFile));
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        _report($"SHARE {request.File!.FullPath}");
        return Task.CompletedTask;
    }
}

/// <summary>
/// The phone's main thread: one queue that the dispatcher and the synchronization context share,
/// so awaits on it come back to it. It counts queued work and the app's pending operations, so a
/// gesture can wait until the app is idle again.
/// </summary>
internal sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider, IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _pending;

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

    public override void OperationStarted() => Interlocked.Increment(ref _pending);

    public override void OperationCompleted() => Interlocked.Decrement(ref _pending);

    public bool Dispatch(Action action)
    {
        OperationStarted();
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        OperationStarted();
        Task.Delay(delay).ContinueWith(_ =>
        {
            Dispatch(action);
            OperationCompleted();
        });
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public T Invoke<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        Dispatch(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits until nothing is queued and no operation of the app is pending.</summary>
    public void WaitIdle()
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!Invoke(() => Volatile.Read(ref _pending) == 1))
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The app is still busy.");
            }
            Thread.Sleep(20);
        }
    }

    public void Dispose() => _queue.CompleteAdding();

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // On a phone an exception thrown on the main thread ends the app.
                Console.Error.WriteLine($"CRASH {ex}");
            }
            finally
            {
                OperationCompleted();
            }
        }
    }
}

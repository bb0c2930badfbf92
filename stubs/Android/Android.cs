// Stand-in for the phone, not MetaMaxx's code: just the Android types the app calls, doing on
// this machine's files what Android does with them on a device.
using System.Threading;

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Runtime;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Name { get; set; }
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    public class Application
    {
        public Application(IntPtr handle, JniHandleOwnership ownership)
        {
        }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity
    {
        public Intent? Intent { get; set; }

        public ContentResolver? ContentResolver { get; } = new ContentResolver();

        protected virtual void OnCreate(Bundle? savedInstanceState)
        {
        }

        protected virtual void OnNewIntent(Intent? intent)
        {
        }

        // What the system calls when it starts the activity, and when it hands a running
        // single-task activity a new intent.
        internal void PerformCreate(Intent intent)
        {
            Intent = intent;
            OnCreate(null);
        }

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
    }
}

namespace Android.Content
{
    using Android.Database;

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action, Android.Net.Uri? data = null)
        {
            Action = action;
            Data = data;
        }

        public string? Action { get; set; }

        public Android.Net.Uri? Data { get; set; }
    }

    /// <summary>
    /// Serves file:// and content:// URIs alike from the file at the URI's path, the way a
    /// messenger's file provider hands over a received file; its display name is the file's name.
    /// </summary>
    public class ContentResolver
    {
        public ICursor? Query(Android.Net.Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder)
        {
            return File.Exists(uri.Path) ? new DisplayNameCursor(Path.GetFileName(uri.Path)) : null;
        }

        public Stream? OpenInputStream(Android.Net.Uri uri) => new InputStream(uri.Path!);

        private sealed class DisplayNameCursor(string displayName) : ICursor
        {
            public bool MoveToFirst() => true;

            public int GetColumnIndex(string columnName) => columnName == "_display_name" ? 0 : -1;

            public string? GetString(int columnIndex) => displayName;

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Counts as work in progress on the thread that opened it until it is closed, so the phone
        /// knows the app is still busy with what it was handed.
        /// </summary>
        private sealed class InputStream : FileStream
        {
            private SynchronizationContext? _context;

            public InputStream(string path) : base(path, FileMode.Open, FileAccess.Read)
            {
                _context = SynchronizationContext.Current;
                _context?.OperationStarted();
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                Interlocked.Exchange(ref _context, null)?.OperationCompleted();
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();

        int GetColumnIndex(string columnName);

        string? GetString(int columnIndex);
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly System.Uri _uri;

        private Uri(System.Uri uri)
        {
            _uri = uri;
        }

        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString));

        public string? Scheme => _uri.Scheme;

        public string? Path => System.Uri.UnescapeDataString(_uri.AbsolutePath);

        public override string ToString() => _uri.OriginalString;
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }
}

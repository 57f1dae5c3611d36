// Stand-in for Android.Content (+ .PM): contexts, intents, broadcast receivers, service connections, a content resolver over local files, dialog callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Util;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string WifiService = "wifi";
        public const string InputMethodService = "input_method";
        public const string PowerService = "power";

        public virtual Context ApplicationContext => DeviceHost.Application;

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public virtual Resources Resources => Resources.Instance;

        public string PackageName => ResourceTable.PackageName;

        public PackageManager PackageManager { get; } = new PackageManager();

        public string GetString(int resId) => Resources.GetString(resId);

        public Java.Lang.Object GetSystemService(string name) => DeviceHost.GetSystemService(name);

        public TypedArray ObtainStyledAttributes(IAttributeSet set, int[] attrs) => new TypedArray(set, ResourceTable.StyleableNames(attrs));

        public virtual void StartActivity(Intent intent) => DeviceHost.StartActivity(intent, null, -1);

        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => DeviceHost.BindService(service, conn, flags);

        public void UnbindService(IServiceConnection conn) => DeviceHost.UnbindService(conn);

        public ComponentName StartService(Intent service) => DeviceHost.StartService(service);

        /// <summary>
        /// Runs as a plain started service in this stub, with no deadline for the service to call
        /// StartForeground, unlike Android, which ends the app when the service misses that call.
        /// </summary>
        public ComponentName StartForegroundService(Intent service) => DeviceHost.StartService(service);

        public bool StopService(Intent service) => DeviceHost.StopService(service.ComponentType);
    }

    public abstract class ContextWrapper : Context { }

    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x8000,
        NewTask = 0x10000000,
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        internal readonly Bundle Extras = new Bundle();
        internal readonly List<string> Categories = new List<string>();

        public Intent() { }

        public Intent(string action) { Action = action; }

        /// <summary>
        /// The context argument is ignored in this stub; Android takes the package name from it to
        /// build the intent's component.
        /// </summary>
        public Intent(Context packageContext, Type type) { ComponentType = type; }

        public Intent(string action, Android.Net.Uri uri) : this(action) { Data = uri; }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public ActivityFlags Flags { get; set; }

        public string Type { get; private set; }

        internal Type ComponentType { get; }

        public Intent PutExtra(string name, string value)
        {
            Extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            Extras.Put(name, value);
            return this;
        }

        public string GetStringExtra(string name) => Extras.GetString(name);

        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.GetBoolean(name, defaultValue);

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent SetType(string type)
        {
            // Any Data set earlier stays in this stub, unlike Android, whose SetType clears the
            // data previously set on the intent.
            Type = type;
            return this;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.Extras.Put(ExtraIntent, target);
            chooser.Extras.Put(ExtraTitle, title);
            return chooser;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Action = action; }
        internal string Action { get; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ComponentName : Java.Lang.Object
    {
        internal ComponentName(Type type) { ClassName = type.FullName; }
        public string ClassName { get; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    // Resolves file: URIs (and bare paths) and the document provider's documents to the local file system, as a document provider for the stand-in device.
    public class ContentResolver : Java.Lang.Object
    {
        internal ContentResolver() { }

        static string LocalPath(Android.Net.Uri uri)
        {
            if (uri.Scheme == "content" && Android.Provider.DocumentsContract.Id(uri, "document") is string document)
            {
                return document;
            }
            if (uri.Scheme != null && uri.Scheme != "file")
            {
                throw new FileNotFoundException("No content provider: " + uri);
            }
            return uri.Path;
        }

        /// <summary>
        /// Projection, selection, selectionArgs and sortOrder are ignored in this stub: the cursor
        /// always offers the one file's display name and size, whereas Android passes them to the
        /// provider, which returns only the requested columns and matching rows.
        /// </summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var info = new FileInfo(LocalPath(uri));
            return info.Exists ? new FileCursor(info) : null;
        }

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(LocalPath(uri));

        public Stream OpenOutputStream(Android.Net.Uri uri) => OpenOutputStream(uri, "w");

        public Stream OpenOutputStream(Android.Net.Uri uri, string mode)
        {
            var fileMode = mode.Contains('t') || mode == "w" ? FileMode.Create : mode.Contains('a') ? FileMode.Append : FileMode.OpenOrCreate;
            return new FileStream(LocalPath(uri), fileMode, FileAccess.Write);
        }

        public ParcelFileDescriptor OpenFileDescriptor(Android.Net.Uri uri, string mode)
        {
            var path = LocalPath(uri);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }
            return new ParcelFileDescriptor(path);
        }

        sealed class FileCursor : Java.Lang.Object, ICursor
        {
            readonly string[] columns = { Android.Provider.OpenableColumns.DisplayName, Android.Provider.OpenableColumns.Size };
            readonly string[] row;
            int position = -1;

            public FileCursor(FileInfo info) { row = new[] { info.Name, info.Length.ToString() }; }

            public bool MoveToFirst()
            {
                position = 0;
                return true;
            }

            public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);

            public string GetString(int columnIndex) => position == 0 ? row[columnIndex] : throw new InvalidOperationException("Cursor not on a row");

            public void Close() { }
        }
    }

    public enum DialogButtonType
    {
        Neutral = -3,
        Negative = -2,
        Positive = -1,
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface IDialogInterface
    {
        void Cancel();
        void Dismiss();
    }

    public interface IDialogInterfaceOnCancelListener
    {
        void OnCancel(IDialogInterface dialog);
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        Behind = 3,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
    }

    public class PackageManager : Java.Lang.Object
    {
        internal PackageManager() { }

        // Read from the app's manifest (android:versionCode / android:versionName).
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo
        {
            PackageName = packageName,
            VersionName = ResourceTable.ManifestAttribute("versionName"),
            LongVersionCode = long.TryParse(ResourceTable.ManifestAttribute("versionCode"), out var code) ? code : 0,
        };
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public long LongVersionCode { get; internal set; }
    }
}

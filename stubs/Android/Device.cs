// Stand-in for the Android system around the app: the activity stack, services, dialogs, toasts and document pickers of one device, and the touches a host or test performs on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;

namespace Android.App
{
    // Another app's screen that the app started: the browser for ACTION_VIEW, the system's document picker for CREATE_DOCUMENT / GET_CONTENT / OPEN_DOCUMENT_TREE.
    public sealed class ExternalActivity : Activity
    {
        public string Action => Intent.Action;

        public string Url => Intent.Data?.ToString();

        public string MimeType => Intent.Type;

        public string Title => Intent.Extras.GetString(Intent.ExtraTitle) ?? ChooserTitle;

        public string ChooserTitle { get; internal set; }

        public bool IsDocumentPicker => Action == Intent.ActionCreateDocument || Action == Intent.ActionGetContent || Action == "android.intent.action.OPEN_DOCUMENT" || Action == "android.intent.action.OPEN_DOCUMENT_TREE";

        // The user picks (or names) this local file or folder; a folder picked for OPEN_DOCUMENT_TREE comes back as the provider's tree.
        public void Answer(string path) => DeviceHost.Run(() =>
        {
            SetResult(Result.Ok, new Intent { Data = Action == "android.intent.action.OPEN_DOCUMENT_TREE" ? Android.Provider.DocumentsContract.BuildTreeDocumentUri(System.IO.Path.GetFullPath(path))
                : Android.Net.Uri.Parse("file://" + System.IO.Path.GetFullPath(path)) });
            Finish();
        });
    }

    public static class DeviceHost
    {
        sealed class ServiceRecord
        {
            public Type Type;
            public Service Instance;
            public IBinder Binder;
            public bool Started;
            public readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
        }

        static readonly List<Activity> activities = new List<Activity>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<ServiceRecord> services = new List<ServiceRecord>();
        static readonly List<string> toasts = new List<string>();
        static readonly List<(WebView WebView, string Script)> scripts = new List<(WebView, string)>();
        static readonly List<Exception> crashes = new List<Exception>();
        static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>();
        static readonly HashSet<string> grantedPermissions = new HashSet<string>();
        static string installFolder;
        static bool inBackground;
        static Assembly appAssembly;

        static Looper Main => Looper.MainLooper;

        public static Application Application { get; private set; }

        public static Activity CurrentActivity => Run(() => inBackground ? null : activities.LastOrDefault(a => a.LifeState == Activity.State.Resumed));

        // Dialogs on screen: showing, not hidden, belonging to the activity in front.
        public static IReadOnlyList<Dialog> Dialogs => Run(() => dialogs.Where(d => !d.Hidden && (!(d.Context is Activity a) || a == CurrentActivity)).ToList());

        // The window in front: the top dialog's, else the current activity's.
        public static View Screen => Run(() => (Dialogs.LastOrDefault()?.Window ?? CurrentActivity?.Window)?.DecorView);

        public static IReadOnlyList<string> Toasts => Run(() => toasts.ToList());

        // Every script the app ran in its web views, in order.
        public static IReadOnlyList<string> Scripts => Run(() => scripts.Select(s => s.Script).ToList());

        public static IReadOnlyList<Service> Services => Run(() => services.Where(s => s.Instance != null).Select(s => s.Instance).ToList());

        // Uncaught exceptions from the UI thread (on Android each would have ended the app).
        public static IReadOnlyList<Exception> Crashes
        {
            get
            {
                lock (crashes)
                {
                    return crashes.ToList();
                }
            }
        }

        public static bool KeyboardShown => ((InputMethodManager)GetSystemService(Context.InputMethodService)).KeyboardShown;

        // Starts the app as the launcher does: its [Application] class, OnCreate, then the MainLauncher activity.
        public static void Start(Assembly app) => Run(() =>
        {
            // A device always has a locale; without one from the environment it is en-US.
            if (CultureInfo.CurrentUICulture.Name.Length == 0)
            {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            }
            foreach (var activity in activities.AsEnumerable().Reverse().ToList())
            {
                Remove(activity);
            }
            foreach (var record in services.ToList())
            {
                services.Remove(record);
                record.Instance?.OnDestroy();
            }
            Main.NewProcess();
            // Another data folder (BYME_DATA_DIR) is another install, which holds no runtime permission yet.
            if (Environment.GetEnvironmentVariable("BYME_DATA_DIR") != installFolder)
            {
                installFolder = Environment.GetEnvironmentVariable("BYME_DATA_DIR");
                grantedPermissions.Clear();
            }
            dialogs.Clear();
            toasts.Clear();
            scripts.Clear();
            lock (crashes)
            {
                crashes.Clear();
            }
            // A CA installed on the device by its user (BYME_DEVICE_CA, a PEM file) is trusted by every TLS connection, as the system store's.
            // It goes to the app's CurrentUser Root store, which .NET keeps under HOME: the host points HOME at the device's own folder first,
            // as Android gives each app a home of its own, so the machine user's stores stay as they were.
            if (Environment.GetEnvironmentVariable("BYME_DEVICE_CA") is string caFile && caFile.Length > 0)
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(X509Certificate2.CreateFromPem(System.IO.File.ReadAllText(caFile)));
                }
            }
            appAssembly = app;
            var appType = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null) ?? typeof(Application);
            var ctor = appType.GetConstructor(new[] { typeof(IntPtr), typeof(Runtime.JniHandleOwnership) });
            Application = (Application)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero, Runtime.JniHandleOwnership.DoNotTransfer }) : Activator.CreateInstance(appType));
            Application.OnCreate();
            Launch();
        });

        // The launcher icon again: brings the task to front; a root with ClearTaskOnLaunch drops what is above it.
        public static void Launch() => Run(() =>
        {
            inBackground = false;
            if (activities.Count == 0)
            {
                var launcher = appAssembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                StartActivity(new Intent(Application, launcher) { Action = "android.intent.action.MAIN" }, null, -1);
                return;
            }
            if (Attribute(activities[0]).ClearTaskOnLaunch)
            {
                foreach (var above in activities.Skip(1).Reverse().ToList())
                {
                    Remove(above);
                }
            }
            var top = activities.Last();
            if (top.LifeState == Activity.State.Stopped)
            {
                top.PerformStart();
            }
            if (top.LifeState != Activity.State.Resumed)
            {
                top.PerformResume();
            }
        });

        // The recent-apps screen: brings the task to front as it was left.
        public static void Recents() => Run(() =>
        {
            inBackground = false;
            var top = activities.Last();
            if (top.LifeState == Activity.State.Stopped)
            {
                top.PerformStart();
            }
            if (top.LifeState != Activity.State.Resumed)
            {
                top.PerformResume();
            }
        });

        // The home button: the activity in front pauses and stops.
        public static void Home() => Run(() =>
        {
            var top = CurrentActivity;
            inBackground = true;
            if (top != null)
            {
                top.PerformPause();
                top.PerformStop(true);
            }
        });

        public static void Run(Action action) => Main.Run(action);

        public static T Run<T>(Func<T> func)
        {
            T result = default;
            Main.Run(() => result = func());
            return result;
        }

        // Waits until the UI thread has nothing to run (timers due later excepted) for a short while.
        public static bool WaitIdle(int timeoutMillis = 10000)
        {
            var deadline = Environment.TickCount64 + timeoutMillis;
            int quiet = 0;
            while (Environment.TickCount64 < deadline)
            {
                quiet = Main.IsIdle(50) ? quiet + 1 : 0;
                if (quiet >= 5)
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        // Polls the condition on the UI thread until it holds.
        public static bool WaitFor(Func<bool> condition, int timeoutMillis = 10000)
        {
            var deadline = Environment.TickCount64 + timeoutMillis;
            while (!Run(condition))
            {
                if (Environment.TickCount64 > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public static string IdName(int id) => id == 0 ? null : Content.Res.ResourceTable.Describe(id);

        public static string DrawableName(ImageView view) => view.ImageResource == 0 ? null : Content.Res.ResourceTable.Describe(view.ImageResource);

        // Fragments of the activity in front whose view (or dialog) is on screen.
        public static IReadOnlyList<AndroidX.Fragment.App.Fragment> Fragments => Run(() =>
            (CurrentActivity as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager.Fragments
                .Where(f => f.View?.IsShown == true || (f as AndroidX.Fragment.App.DialogFragment)?.Dialog?.Window.IsShown == true).ToList()
            ?? new List<AndroidX.Fragment.App.Fragment>());

        public static string TitleOf(Dialog dialog) => dialog.Title;

        public static void Tap(View view) => Act(view, () => view.PerformClick());

        // Types into an edit field (replacing its text, through its input filters), a date picker ("yyyy-MM-dd") or a time picker ("HH:mm");
        // into a container (a labelled form field), into the edit field inside it.
        public static void Type(View view, string text)
        {
            if (view is ViewGroup)
            {
                view = Run(() => EditField(view)) ?? throw new InvalidOperationException(view.GetType().Name + " holds no edit field");
            }
            Action typing;
            if (view is TextView textView)
            {
                typing = () =>
                {
                    view.Root.Window.CurrentFocus = view;
                    ((InputMethodManager)GetSystemService(Context.InputMethodService)).KeyboardShown = true;
                    textView.Type(text);
                };
            }
            else if (view is DatePicker date)
            {
                var d = DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                typing = () => date.UpdateDate(d.Year, d.Month - 1, d.Day);
            }
            else if (view is TimePicker time)
            {
                var t = TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                typing = () =>
                {
                    time.Hour = t.Hours;
                    time.Minute = t.Minutes;
                };
            }
            else
            {
                throw new InvalidOperationException(view.GetType().Name + " takes no text");
            }
            Act(view, typing);
        }

        static View EditField(View view) => view is EditText ? view
            : view is ViewGroup group ? Enumerable.Range(0, group.ChildCount).Select(i => EditField(group.GetChildAt(i))).FirstOrDefault(v => v != null)
            : null;

        // The keyboard's action key (Done, Search...) on an edit field.
        public static void EditorAction(TextView view, ImeAction action) => Act(view, () => view.OnEditorAction(action));

        public static void Item(ListView list, int position)
        {
            var row = Run(() =>
            {
                list.Render();
                return list.GetChildAt(position);
            }) ?? throw new ArgumentOutOfRangeException(nameof(position), "The list has " + Run(() => list.ChildCount) + " rows");
            Act(list, () =>
            {
                if (list.Adapter.IsEnabled(position))
                {
                    list.PerformItemClick(row, position, list.Adapter.GetItemId(position));
                }
            });
        }

        // The back key: cancels the dialog in front (if cancelable), else goes to the activity.
        public static void Back() => Run(() =>
        {
            var dialog = Dialogs.LastOrDefault();
            try
            {
                if (dialog != null)
                {
                    dialog.Cancel();
                }
                else
                {
                    CurrentActivity?.OnBackPressed();
                }
            }
            catch (Exception e)
            {
                ReportCrash(e);
            }
        });

        // Calls the page's JavaScript interface (a method marked [Export(name)]) as the web app would, on a thread other than the UI thread.
        public static object CallJavascript(WebView webView, string method, params string[] args)
        {
            foreach (var target in Run(() => webView.JavascriptInterfaces.Values.ToList()))
            {
                var m = target.GetType().GetMethods().FirstOrDefault(x => x.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method);
                if (m != null)
                {
                    var parameters = m.GetParameters();
                    var values = parameters.Select((p, i) => i < args.Length ? Convert.ChangeType(args[i], p.ParameterType) : null).ToArray();
                    return Task.Run(() => m.Invoke(target, values)).GetAwaiter().GetResult();
                }
            }
            throw new MissingMethodException("No JavaScript interface method " + method);
        }

        // The page's alert() (confirm false) or confirm(): the web view's chrome client shows it; the task ends with the user's answer (true: OK).
        public static Task<bool> JsDialog(WebView webView, string message, bool confirm) => Run(() =>
        {
            var result = new JsResult();
            _ = confirm ? webView.ChromeClient.OnJsConfirm(webView, webView.Url, message, result) : webView.ChromeClient.OnJsAlert(webView, webView.Url, message, result);
            return result.Answer.Task;
        });

        // The user follows a download link on the page: the web view hands its absolute URL to the download listener.
        public static void Download(WebView webView, string href) =>
            Run(() => webView.DownloadListener.OnDownloadStart(new System.Uri(new System.Uri(webView.Url), href).ToString(), "", "attachment", "", -1));

        public static IReadOnlyList<string> EvaluatedJavascript(WebView webView) => Run(() => scripts.Where(s => s.WebView == webView).Select(s => s.Script).ToList());

        internal static void EvaluateJavascript(WebView webView, string script) => Run(() => scripts.Add((webView, script)));

        static void Act(View view, Action action) => Run(() =>
        {
            if (!view.IsShown)
            {
                throw new InvalidOperationException("View is not on screen");
            }
            if (!view.Enabled)
            {
                throw new InvalidOperationException("View is disabled");
            }
            try
            {
                action();
            }
            catch (Exception e)
            {
                ReportCrash(e);
            }
        });

        internal static void ReportCrash(Exception e)
        {
            lock (crashes)
            {
                crashes.Add(e);
            }
            Console.Error.WriteLine("FATAL EXCEPTION: main " + e);
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            lock (systemServices)
            {
                if (!systemServices.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        Context.ConnectivityService => new ConnectivityManager(),
                        Context.WifiService => new Android.Net.Wifi.WifiManager(),
                        Context.InputMethodService => new InputMethodManager(),
                        Context.PowerService => new PowerManager(),
                        _ => null,
                    };
                    systemServices[name] = service;
                }
                return service;
            }
        }

        internal static void ShowToast(Toast toast) => Main.Enqueue(() => toasts.Add(toast.Text), 0, null);

        internal static void AddDialog(Dialog dialog) => dialogs.Add(dialog);

        internal static void RemoveDialog(Dialog dialog) => dialogs.Remove(dialog);

        // Runtime permissions: an install holds none until its user grants them in the system's prompt, as the user here always does.
        // The answer goes to the one that asked: the activity (ActivityCompat.RequestPermissions) or the fragment (its own RequestPermissions).
        internal static void RequestPermissions(string[] permissions, Action<Permission[]> answer) => Main.Enqueue(() =>
        {
            grantedPermissions.UnionWith(permissions);
            answer(permissions.Select(p => Permission.Granted).ToArray());
        }, 0, null);

        internal static Permission CheckSelfPermission(string permission) => Run(() => grantedPermissions.Contains(permission)) ? Permission.Granted : Permission.Denied;

        static ActivityAttribute Attribute(Activity activity) => activity.GetType().GetCustomAttribute<ActivityAttribute>() ?? new ActivityAttribute();

        internal static void StartActivity(Intent intent, Activity caller, int requestCode) => Main.Enqueue(() => LaunchActivity(intent, caller, requestCode), 0, null);

        // An implicit intent goes to the app's activity whose [IntentFilter] matches it, else to another app.
        static Type Resolve(Intent intent)
        {
            if (intent.ComponentType != null)
            {
                return intent.ComponentType;
            }
            var handler = appAssembly?.GetTypes().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Matches(intent)));
            return handler ?? typeof(ExternalActivity);
        }

        static void LaunchActivity(Intent intent, Activity caller, int requestCode)
        {
            string chooserTitle = null;
            if (intent.Action == Intent.ActionChooser)
            {
                chooserTitle = intent.Extras.GetString(Intent.ExtraTitle);
                intent = (Intent)intent.Extras.Get(Intent.ExtraIntent);
            }
            var type = Resolve(intent);
            var top = activities.LastOrDefault();
            bool clearTask = intent.Flags.HasFlag(ActivityFlags.NewTask | ActivityFlags.ClearTask);
            if (!clearTask && top != null && top.GetType() == type && type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop)
            {
                return;
            }
            var below = activities.ToList();
            if (top?.LifeState == Activity.State.Resumed)
            {
                top.PerformPause();
            }
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            activity.ResultTo = requestCode >= 0 ? caller : null;
            activity.RequestCode = requestCode;
            if (activity is ExternalActivity external)
            {
                external.ChooserTitle = chooserTitle;
            }
            activities.Add(activity);
            inBackground = false;
            activity.PerformCreate();
            if (!activity.IsFinishing)
            {
                activity.PerformStart();
                activity.PerformResume();
            }
            if (top != null && top.LifeState == Activity.State.Started && !activity.IsFinishing)
            {
                top.PerformStop(!top.IsFinishing && !Attribute(top).NoHistory);
            }
            foreach (var old in clearTask ? below : below.Where(a => Attribute(a).NoHistory && a.LifeState == Activity.State.Stopped))
            {
                Remove(old);
            }
        }

        internal static void Finish(Activity activity)
        {
            if (activity.IsFinishing)
            {
                return;
            }
            activity.IsFinishing = true;
            Main.Enqueue(() =>
            {
                if (!activities.Contains(activity))
                {
                    return;
                }
                bool wasTop = activity == activities.Last();
                activities.Remove(activity);
                if (activity.ResultTo != null && activity.ResultTo.LifeState != Activity.State.Destroyed)
                {
                    activity.ResultTo.PendingResults.Add((activity.RequestCode, activity.ResultCode, activity.ResultData));
                }
                if (activity.LifeState == Activity.State.Resumed)
                {
                    activity.PerformPause();
                }
                var next = activities.LastOrDefault();
                if (wasTop && next != null && !inBackground)
                {
                    if (next.LifeState == Activity.State.Stopped)
                    {
                        next.PerformStart();
                    }
                    next.PerformResume();
                }
                Destroy(activity);
            }, 0, null);
        }

        static void Remove(Activity activity)
        {
            activity.IsFinishing = true;
            activities.Remove(activity);
            Destroy(activity);
        }

        static void Destroy(Activity activity)
        {
            if (activity.LifeState == Activity.State.Resumed)
            {
                activity.PerformPause();
            }
            if (activity.LifeState == Activity.State.Started)
            {
                activity.PerformStop(false);
            }
            activity.PerformDestroy();
            dialogs.RemoveAll(d => d.Context == activity);
        }

        // Android's rules for bound and started services: one instance per class, created on the UI thread, destroyed when neither started nor bound.
        internal static bool BindService(Intent intent, IServiceConnection connection, Bind flags)
        {
            ServiceRecord record;
            lock (services)
            {
                record = services.FirstOrDefault(s => s.Type == intent.ComponentType);
                if (record == null)
                {
                    if (!flags.HasFlag(Bind.AutoCreate))
                    {
                        return false;
                    }
                    services.Add(record = new ServiceRecord { Type = intent.ComponentType });
                }
                record.Connections.Add(connection);
            }
            Main.Enqueue(() =>
            {
                if (!record.Connections.Contains(connection))
                {
                    return;
                }
                Create(record);
                record.Binder ??= record.Instance.OnBind(intent);
                connection.OnServiceConnected(new ComponentName(record.Type), record.Binder);
            }, 0, null);
            return true;
        }

        internal static void UnbindService(IServiceConnection connection)
        {
            ServiceRecord record;
            lock (services)
            {
                record = services.FirstOrDefault(s => s.Connections.Contains(connection)) ?? throw new ArgumentException("Service not registered: " + connection);
                record.Connections.Remove(connection);
            }
            Main.Enqueue(() => DestroyIfUnused(record), 0, null);
        }

        internal static ComponentName StartService(Intent intent)
        {
            ServiceRecord record;
            lock (services)
            {
                record = services.FirstOrDefault(s => s.Type == intent.ComponentType);
                if (record == null)
                {
                    services.Add(record = new ServiceRecord { Type = intent.ComponentType });
                }
                record.Started = true;
            }
            Main.Enqueue(() => Create(record), 0, null);
            return new ComponentName(intent.ComponentType);
        }

        internal static bool StopService(Type type)
        {
            ServiceRecord record;
            lock (services)
            {
                record = services.FirstOrDefault(s => s.Type == type);
                if (record == null)
                {
                    return false;
                }
                record.Started = false;
            }
            Main.Enqueue(() => DestroyIfUnused(record), 0, null);
            return true;
        }

        static void Create(ServiceRecord record)
        {
            if (record.Instance == null && services.Contains(record))
            {
                record.Instance = (Service)Activator.CreateInstance(record.Type);
                record.Instance.OnCreate();
            }
        }

        static void DestroyIfUnused(ServiceRecord record)
        {
            lock (services)
            {
                if (record.Started || record.Connections.Count > 0 || !services.Remove(record))
                {
                    return;
                }
            }
            record.Instance?.OnDestroy();
        }
    }
}

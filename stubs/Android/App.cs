// Stand-in for Android.App: application, activities with their lifecycle and results, services, dialogs and pickers; the device itself is DeviceHost.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public bool ClearTaskOnLaunch { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataPath { get; set; }

        /// <summary>
        /// Categories are not checked here, though Android's intent resolution requires every
        /// category of the intent to be in the filter.
        /// </summary>
        internal bool Matches(Intent intent) => Array.IndexOf(Actions, intent.Action) >= 0
            && (DataScheme == null ? intent.Data == null : intent.Data?.Scheme == DataScheme && (DataPath == null || intent.Data.Path == DataPath));
    }

    public class Application : ContextWrapper
    {
        public Application() { }

        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        public static Context Context => DeviceHost.Application;

        public virtual void OnCreate() { }

        public virtual void OnLowMemory() { }
    }

    public class Activity : ContextWrapper
    {
        internal enum State { Initial, Created, Started, Resumed, Stopped, Destroyed }

        internal State LifeState;
        internal Activity ResultTo;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal readonly List<(int Code, Result Result, Intent Data)> PendingResults = new List<(int, Result, Intent)>();

        public Activity()
        {
            Window = new Window(this, () => DeviceHost.CurrentActivity == this);
        }

        public Intent Intent { get; set; }

        public Application Application => DeviceHost.Application;

        /// <summary>
        /// Returns the activity itself; on Android the base context is the ContextImpl the activity
        /// wraps.
        /// </summary>
        public Context BaseContext => this;

        public Window Window { get; }

        public LayoutInflater LayoutInflater => LayoutInflater.FromContext(this);

        public View CurrentFocus => Window.CurrentFocus;

        public ScreenOrientation RequestedOrientation { get; set; }

        public bool IsFinishing { get; internal set; }

        public void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);

        public void SetContentView(View view) => Window.SetContentView(view);

        public View FindViewById(int id) => Window.DecorView.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
            {
                action();
            }
            else
            {
                Looper.MainLooper.Enqueue(action, 0, null);
            }
        }

        public override void StartActivity(Intent intent) => DeviceHost.StartActivity(intent, null, -1);

        public virtual void StartActivityForResult(Intent intent, int requestCode) => DeviceHost.StartActivity(intent, this, requestCode);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish() => DeviceHost.Finish(this);

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        protected virtual void OnStart() { }

        protected virtual void OnStop() { }

        protected virtual void OnSaveInstanceState(Bundle outState) { }

        public virtual void OnBackPressed() => Finish();

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        // The lifecycle as the device drives it; fragment activities add their fragments' steps.
        internal virtual void PerformCreate()
        {
            // Saved state is always null in this stub, as the bundle from PerformStop is never
            // kept; Android passes a recreated activity its saved bundle.
            OnCreate(null);
            LifeState = State.Created;
        }

        internal virtual void PerformStart()
        {
            OnStart();
            LifeState = State.Started;
        }

        internal virtual void PerformResume()
        {
            foreach (var result in PendingResults.ToArray())
            {
                PendingResults.Remove(result);
                OnActivityResult(result.Code, result.Result, result.Data);
            }
            LifeState = State.Resumed;
        }

        /// <summary>
        /// No OnPause runs, nor OnResume in PerformResume or OnDestroy in PerformDestroy, as this
        /// stub's Activity declares none of them; Android calls each.
        /// </summary>
        internal virtual void PerformPause() => LifeState = State.Started;

        internal virtual void PerformStop(bool saveState)
        {
            OnStop();
            LifeState = State.Stopped;
            if (saveState)
            {
                OnSaveInstanceState(new Bundle());
            }
        }

        internal virtual void PerformDestroy()
        {
            LifeState = State.Destroyed;
            Window.DecorView.DispatchDetachedFromWindow();
        }

        internal void DeliverPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) => OnRequestPermissionsResult(requestCode, permissions, grantResults);
    }

    public enum Importance
    {
        Foreground = 100,
        Service = 300,
        Cached = 400,
    }

    public class ActivityManager : Java.Lang.Object
    {
        // Foreground while one of the app's own activities is in front (not another app's, such as a picker); else a process with running services, else a cached one.
        public static void GetMyMemoryState(RunningAppProcessInfo outState) =>
            outState.Importance = DeviceHost.CurrentActivity != null && !(DeviceHost.CurrentActivity is ExternalActivity) ? Importance.Foreground
                : DeviceHost.Services.Count > 0 ? Importance.Service : Importance.Cached;

        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public Importance Importance { get; set; }
        }
    }

    public abstract class Service : ContextWrapper
    {
        public virtual void OnCreate() { }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy() { }

        public void StopSelf() => DeviceHost.StopService(GetType());
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Context = context;
            Window = new Window(context, () => System.Linq.Enumerable.Contains(DeviceHost.Dialogs, this));
        }

        internal bool Hidden { get; private set; }

        internal string Title { get; private set; }

        internal IDialogInterfaceOnCancelListener CancelListener { get; set; }

        internal event Action Dismissed;

        public Context Context { get; }

        public Window Window { get; }

        public LayoutInflater LayoutInflater => LayoutInflater.FromContext(Context);

        public bool IsShowing { get; private set; }

        public void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);

        public void SetContentView(View view) => Window.SetContentView(view);

        public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

        public void SetTitle(string title) => Title = title;

        public void Show() => OnUiThread(() =>
        {
            Hidden = false;
            if (!IsShowing)
            {
                IsShowing = true;
                OnStart();
                DeviceHost.AddDialog(this);
            }
        });

        public void Hide() => OnUiThread(() => Hidden = true);

        public void Dismiss() => OnUiThread(() =>
        {
            if (IsShowing)
            {
                IsShowing = false;
                OnStop();
                DeviceHost.RemoveDialog(this);
                Dismissed?.Invoke();
            }
        });

        public void Cancel() => OnUiThread(() =>
        {
            if (IsShowing)
            {
                CancelListener?.OnCancel(this);
                Dismiss();
            }
        });

        protected virtual void OnStart() { }

        protected virtual void OnStop() { }

        static void OnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
            {
                action();
            }
            else
            {
                Looper.MainLooper.Enqueue(action, 0, null);
            }
        }
    }

    // Title, message, an optional custom view and up to three buttons (android:id/button1..3); a button runs its handler, then dismisses.
    public class AlertDialog : Dialog
    {
        readonly TextView title;
        readonly TextView message;
        readonly FrameLayout custom;
        readonly Button[] buttons = new Button[3];

        protected AlertDialog(Context context) : base(context)
        {
            var root = new LinearLayout(context);
            root.AddView(title = new TextView(context) { Id = Android.Resource.Id.Title, Visibility = ViewStates.Gone });
            root.AddView(message = new TextView(context) { Id = Android.Resource.Id.Message, Visibility = ViewStates.Gone });
            root.AddView(custom = new FrameLayout(context) { Id = Android.Resource.Id.Custom, Visibility = ViewStates.Gone });
            var ids = new[] { Android.Resource.Id.Button1, Android.Resource.Id.Button2, Android.Resource.Id.Button3 };
            for (int i = 0; i < 3; i++)
            {
                root.AddView(buttons[i] = new Button(context) { Id = ids[i], Visibility = ViewStates.Gone });
            }
            SetContentView(root);
        }

        internal void SetMessage(string text)
        {
            message.Text = text;
            message.Visibility = text == null ? ViewStates.Gone : ViewStates.Visible;
        }

        internal void SetCustomView(View view)
        {
            custom.RemoveAllViews();
            custom.AddView(view);
            custom.Visibility = ViewStates.Visible;
        }

        internal void SetButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            var button = buttons[-1 - (int)which];
            button.Text = text;
            button.Visibility = ViewStates.Visible;
            button.Click += (s, e) =>
            {
                handler?.Invoke(this, new DialogClickEventArgs((int)which));
                Dismiss();
            };
        }

        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            readonly List<Action<AlertDialog>> steps = new List<Action<AlertDialog>>();

            public Builder(Context context) { this.context = context; }

            Builder Step(Action<AlertDialog> step)
            {
                steps.Add(step);
                return this;
            }

            public Builder SetView(View view) => Step(d => d.SetCustomView(view));

            public Builder SetMessage(string message) => Step(d => d.SetMessage(message));

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Step(d => d.SetButton(DialogButtonType.Positive, context.GetString(textId), handler));

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Step(d => d.SetButton(DialogButtonType.Negative, context.GetString(textId), handler));

            public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => Step(d => d.CancelListener = listener);

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(context);
                steps.ForEach(step => step(dialog));
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        /// <summary>
        /// themeResId is ignored by this stub.
        /// </summary>
        public DatePickerDialog(Context context, int themeResId, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base(context)
        {
            var picker = new DatePicker(context);
            picker.UpdateDate(year, month, dayOfMonth);
            SetCustomView(picker);
            SetButton(DialogButtonType.Positive, context.GetString(Android.Resource.String.Ok), (s, e) => listener?.OnDateSet(picker, picker.Year, picker.Month, picker.DayOfMonth));
            SetButton(DialogButtonType.Negative, context.GetString(Android.Resource.String.Cancel), null);
        }

        public interface IOnDateSetListener
        {
            void OnDateSet(DatePicker view, int year, int month, int dayOfMonth);
        }
    }

    public class TimePickerDialog : AlertDialog
    {
        /// <summary>
        /// themeResId and is24HourView are ignored by this stub; Android's picker uses is24HourView
        /// to choose its clock format.
        /// </summary>
        public TimePickerDialog(Context context, int themeResId, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
        {
            var picker = new TimePicker(context) { Hour = hourOfDay, Minute = minute };
            SetCustomView(picker);
            SetButton(DialogButtonType.Positive, context.GetString(Android.Resource.String.Ok), (s, e) => listener?.OnTimeSet(picker, picker.Hour, picker.Minute));
            SetButton(DialogButtonType.Negative, context.GetString(Android.Resource.String.Cancel), null);
        }

        public interface IOnTimeSetListener
        {
            void OnTimeSet(TimePicker view, int hourOfDay, int minute);
        }
    }
}

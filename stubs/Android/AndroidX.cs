// Stand-in for AndroidX (Fragment, Core, DrawerLayout, LocalBroadcastManager): fragments with their lifecycle, transactions and back stack, compat helpers, the drawer and in-process broadcasts.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        // Android's fragment states: attached+created, view created (activity created), started, resumed.
        internal const int Initializing = 0, Created = 1, ActivityCreated = 2, Started = 3, Resumed = 4;

        internal int State;
        internal int ContainerId;
        internal string Tag;
        internal bool Hidden;

        public FragmentActivity Activity { get; internal set; }

        public Bundle Arguments { get; set; }

        public Context Context => Activity;

        public Resources Resources => Activity?.Resources ?? throw new InvalidOperationException("Fragment " + this + " not attached to a context.");

        public FragmentManager FragmentManager { get; internal set; }

        public View View { get; internal set; }

        public bool IsAdded => FragmentManager != null && FragmentManager.Added.Contains(this);

        public bool IsResumed => State >= Resumed;

        public bool IsHidden => Hidden;

        public string GetString(int resId) => Resources.GetString(resId);

        public void StartActivity(Intent intent) => Activity.StartActivity(intent);

        public void StartActivityForResult(Intent intent, int requestCode) => Activity.StartActivityFromFragment(this, intent, requestCode);

        public void RequestPermissions(string[] permissions, int requestCode) =>
            DeviceHost.RequestPermissions(permissions, grantResults => OnRequestPermissionsResult(requestCode, permissions, grantResults));

        public virtual void OnCreate(Bundle savedInstanceState) { }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }

        public virtual void OnActivityCreated(Bundle savedInstanceState) { }

        public virtual void OnStart() { }

        public virtual void OnResume() { }

        public virtual void OnStop() { }

        public virtual void OnDestroy() { }

        public virtual void OnSaveInstanceState(Bundle outState) { }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        internal virtual void CreateView(ViewGroup container)
        {
            // Saved state is always null in this stub, here and in OnCreate; AndroidX hands a
            // recreated fragment its restored bundle in each of these callbacks.
            View = OnCreateView(Activity.LayoutInflater, container, null);
            if (View != null)
            {
                if (Hidden)
                {
                    View.Visibility = ViewStates.Gone;
                }
                View.IsFragmentView = true;
                container?.AddView(View);
                OnViewCreated(View, null);
            }
            OnActivityCreated(null);
        }

        internal virtual void DestroyView()
        {
            View?.Parent?.RemoveView(View);
            View = null;
        }

        internal virtual void Stop() => OnStop();

        internal virtual void Start() => OnStart();
    }

    public class DialogFragment : Fragment
    {
        public Dialog Dialog { get; private set; }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => base.OnCreateView(inflater, container, savedInstanceState);

        public void Show(FragmentManager manager, string tag) => manager.BeginTransaction().Add(this, tag).Commit();

        public void Dismiss()
        {
            if (Dialog != null)
            {
                Dialog.Dismiss();
            }
            else if (IsAdded)
            {
                FragmentManager.BeginTransaction().Remove(this).Commit();
            }
        }

        // The dialog takes the fragment's view; it shows while the fragment is started, and dismissing it removes the fragment.
        internal override void CreateView(ViewGroup container)
        {
            Dialog = OnCreateDialog(null);
            Dialog.Dismissed += () =>
            {
                if (IsAdded)
                {
                    FragmentManager.BeginTransaction().Remove(this).Commit();
                }
            };
            View = OnCreateView(Activity.LayoutInflater, null, null);
            if (View != null)
            {
                Dialog.SetContentView(View);
                OnViewCreated(View, null);
            }
            OnActivityCreated(null);
        }

        internal override void Start()
        {
            base.Start();
            Dialog?.Show();
        }

        internal override void Stop()
        {
            Dialog?.Hide();
            base.Stop();
        }

        internal override void DestroyView()
        {
            Dialog?.Dismiss();
            Dialog = null;
            base.DestroyView();
        }
    }

    public class FragmentActivity : Activity
    {
        readonly List<Fragment> requestFragments = new List<Fragment>();

        public FragmentActivity()
        {
            SupportFragmentManager = new FragmentManager(this);
        }

        public FragmentManager SupportFragmentManager { get; }

        public virtual void OnAttachFragment(Fragment fragment) { }

        internal void AttachFragment(Fragment fragment) => OnAttachFragment(fragment);

        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStackImmediate())
            {
                base.OnBackPressed();
            }
        }

        // A fragment's request carries the fragment's index in its upper 16 bits, so the result finds it again.
        internal void StartActivityFromFragment(Fragment fragment, Intent intent, int requestCode)
        {
            if ((requestCode & ~0xffff) != 0)
            {
                throw new ArgumentException("Can only use lower 16 bits for requestCode");
            }
            requestFragments.Add(fragment);
            StartActivityForResult(intent, (requestFragments.Count << 16) + requestCode);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            int index = (requestCode >> 16) - 1;
            if (index >= 0 && index < requestFragments.Count)
            {
                requestFragments[index].OnActivityResult(requestCode & 0xffff, (int)resultCode, data);
            }
        }

        internal override void PerformCreate()
        {
            base.PerformCreate();
            SupportFragmentManager.MoveHostTo(Fragment.Created);
        }

        // As AndroidX's: the activity's base.OnStart() runs the pending transactions and starts the fragments.
        protected override void OnStart()
        {
            base.OnStart();
            SupportFragmentManager.ExecutePendingTransactions();
            SupportFragmentManager.MoveHostTo(Fragment.Started);
        }

        internal override void PerformResume()
        {
            base.PerformResume();
            SupportFragmentManager.MoveHostTo(Fragment.Resumed);
        }

        internal override void PerformPause()
        {
            SupportFragmentManager.MoveHostTo(Fragment.Started);
            base.PerformPause();
        }

        internal override void PerformStop(bool saveState)
        {
            SupportFragmentManager.MoveHostTo(Fragment.ActivityCreated);
            base.PerformStop(saveState);
        }

        internal void SaveFragments(Bundle outState)
        {
            foreach (var fragment in SupportFragmentManager.Added.ToList())
            {
                // Each fragment writes straight into the activity's bundle in this stub; AndroidX
                // gives each fragment a bundle of its own inside the fragment manager's saved
                // state.
                fragment.OnSaveInstanceState(outState);
            }
        }

        protected override void OnSaveInstanceState(Bundle outState) => SaveFragments(outState);

        internal override void PerformDestroy()
        {
            SupportFragmentManager.MoveHostTo(Fragment.Initializing);
            base.PerformDestroy();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        public const int PopBackStackInclusive = 1;

        internal sealed class Op
        {
            public string Kind;
            public Fragment Fragment;
            public int ContainerId;
            public List<Fragment> Removed = new List<Fragment>();
        }

        internal sealed class Record
        {
            public readonly List<Op> Ops = new List<Op>();
            public string Name;
            public bool AddToBackStack;
            public bool Animated;
        }

        readonly FragmentActivity host;
        readonly List<Record> pending = new List<Record>();
        readonly List<Record> backStack = new List<Record>();
        internal readonly List<Fragment> Added = new List<Fragment>();
        int hostState;

        internal FragmentManager(FragmentActivity host) { this.host = host; }

        public IList<Fragment> Fragments => Added.ToList();

        public int BackStackEntryCount => backStack.Count;

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        internal void Enqueue(Record record)
        {
            pending.Add(record);
            Looper.MainLooper.Enqueue(ExecutePendingTransactions, 0, this);
        }

        internal void ExecutePendingTransactions()
        {
            while (pending.Count > 0 && hostState >= Fragment.Created)
            {
                var record = pending[0];
                pending.RemoveAt(0);
                foreach (var op in record.Ops)
                {
                    Run(op, record.AddToBackStack);
                }
                if (record.AddToBackStack)
                {
                    backStack.Add(record);
                }
            }
        }

        public bool PopBackStackImmediate() => PopBackStackImmediate(null, 0, true);

        public bool PopBackStackImmediate(string name, int flags) => PopBackStackImmediate(name, flags, false);

        // Pops the top entry, or (with a name) down to that entry; inclusive pops it too, and a null name with inclusive pops all.
        bool PopBackStackImmediate(string name, int flags, bool topOnly)
        {
            ExecutePendingTransactions();
            int keep = backStack.Count - 1;
            if (!topOnly)
            {
                int index = name == null ? (flags == PopBackStackInclusive ? 0 : backStack.Count - 1) : backStack.FindLastIndex(r => r.Name == name);
                if (index < 0)
                {
                    return false;
                }
                keep = name != null && flags != PopBackStackInclusive ? index + 1 : index;
            }
            if (keep < 0 || keep >= backStack.Count)
            {
                return false;
            }
            while (backStack.Count > keep)
            {
                var record = backStack[backStack.Count - 1];
                backStack.RemoveAt(backStack.Count - 1);
                for (int i = record.Ops.Count - 1; i >= 0; i--)
                {
                    Reverse(record.Ops[i], record.Animated);
                }
            }
            return true;
        }

        void Run(Op op, bool keepRemoved)
        {
            switch (op.Kind)
            {
                case "add":
                    AddFragment(op.Fragment, op.ContainerId);
                    break;
                case "replace":
                    op.Removed = Added.Where(f => f.ContainerId == op.ContainerId && f != op.Fragment).ToList();
                    op.Removed.ForEach(f => RemoveFragment(f, keepRemoved));
                    AddFragment(op.Fragment, op.ContainerId);
                    break;
                case "remove":
                    RemoveFragment(op.Fragment, keepRemoved);
                    break;
                case "hide":
                    SetHidden(op.Fragment, true);
                    break;
            }
        }

        void Reverse(Op op, bool animated)
        {
            switch (op.Kind)
            {
                case "add":
                    RemoveFragment(op.Fragment, false, animated);
                    break;
                case "replace":
                    RemoveFragment(op.Fragment, false);
                    op.Removed.ForEach(f => AddFragment(f, op.ContainerId));
                    break;
                case "remove":
                    AddFragment(op.Fragment, op.ContainerId);
                    break;
                case "hide":
                    SetHidden(op.Fragment, false);
                    break;
            }
        }

        void AddFragment(Fragment fragment, int containerId)
        {
            if (Added.Contains(fragment))
            {
                throw new InvalidOperationException("Fragment already added: " + fragment);
            }
            fragment.ContainerId = containerId;
            Added.Add(fragment);
            MoveTo(fragment, hostState);
        }

        // A fragment popped with an exit animation stays attached until the animation has run (here: the next turn of the looper), as on Android.
        void RemoveFragment(Fragment fragment, bool keepRemoved, bool animated = false)
        {
            Added.Remove(fragment);
            if (animated)
            {
                Looper.MainLooper.Enqueue(() => MoveTo(fragment, Fragment.Initializing), 0, this);
                return;
            }
            MoveTo(fragment, keepRemoved ? Fragment.Created : Fragment.Initializing);
        }

        void SetHidden(Fragment fragment, bool hidden)
        {
            fragment.Hidden = hidden;
            if (fragment.View != null)
            {
                fragment.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            }
        }

        internal void MoveHostTo(int state)
        {
            hostState = state;
            foreach (var fragment in Added.ToList())
            {
                MoveTo(fragment, state);
            }
        }

        void MoveTo(Fragment f, int target)
        {
            while (f.State < target)
            {
                // Nothing is called on the step from Started to Resumed, so OnResume never runs in
                // this stub, and there is no OnAttach; AndroidX calls onAttach before onCreate and
                // onResume on that step.
                switch (f.State)
                {
                    case Fragment.Initializing:
                        f.FragmentManager = this;
                        f.Activity = host;
                        host.AttachFragment(f);
                        f.OnCreate(null);
                        break;
                    case Fragment.Created:
                        f.CreateView(f.ContainerId == 0 ? null : host.FindViewById<ViewGroup>(f.ContainerId) ?? throw new ArgumentException("No view found for id 0x" + f.ContainerId.ToString("x") + " for fragment " + f));
                        break;
                    case Fragment.ActivityCreated:
                        f.Start();
                        break;
                }
                f.State++;
            }
            while (f.State > target)
            {
                // Leaving Resumed calls nothing here, and tearing down the view has no
                // OnDestroyView, unlike AndroidX, which calls onPause and onDestroyView at those
                // steps and onDetach at the end.
                switch (f.State)
                {
                    case Fragment.Started:
                        f.Stop();
                        break;
                    case Fragment.ActivityCreated:
                        f.DestroyView();
                        break;
                    case Fragment.Created:
                        f.OnDestroy();
                        f.FragmentManager = null;
                        f.Activity = null;
                        break;
                }
                f.State--;
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly FragmentManager.Record record = new FragmentManager.Record();

        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        FragmentTransaction Op(string kind, Fragment fragment, int containerId = 0)
        {
            record.Ops.Add(new FragmentManager.Op { Kind = kind, Fragment = fragment, ContainerId = containerId });
            return this;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op("add", fragment, containerViewId);

        public FragmentTransaction Add(Fragment fragment, string tag)
        {
            fragment.Tag = tag;
            return Op("add", fragment);
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Op("replace", fragment, containerViewId);

        public FragmentTransaction Remove(Fragment fragment) => Op("remove", fragment);

        public FragmentTransaction Hide(Fragment fragment) => Op("hide", fragment);

        /// <summary>
        /// Only whether popExit is non-zero is kept, so a popped fragment detaches one looper turn
        /// later; no animation runs, whereas AndroidX plays each of the four animations on its
        /// step.
        /// </summary>
        public FragmentTransaction SetCustomAnimations(int enter, int exit, int popEnter, int popExit)
        {
            record.Animated = popExit != 0;
            return this;
        }

        public FragmentTransaction AddToBackStack(string name)
        {
            record.AddToBackStack = true;
            record.Name = name;
            return this;
        }

        public int Commit()
        {
            // Commit after the activity has saved its state is not checked here; AndroidX throws
            // IllegalStateException then, and returns the back stack entry's id rather than -1
            // when AddToBackStack was called.
            manager.Enqueue(record);
            return -1;
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id);

        public static Permission CheckSelfPermission(Context context, string permission) => DeviceHost.CheckSelfPermission(permission);
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            DeviceHost.RequestPermissions(permissions, grantResults => activity.DeliverPermissionsResult(requestCode, permissions, grantResults));

        /// <summary>
        /// Always false in this stub; Android returns true after the user has denied the permission
        /// without asking not to be asked again.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;

        public interface IOnRequestPermissionsResultCallback
        {
            void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults);
        }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    // Its first child is the content, the next ones drawers; a closed drawer is off screen.
    public class DrawerLayout : ViewGroup
    {
        public const int LockModeLockedClosed = 1;
        public const int LockModeLockedOpen = 2;

        bool open;

        public DrawerLayout(Context context) : base(context) { }
        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public class DrawerOpenedEventArgs : EventArgs
        {
            public DrawerOpenedEventArgs(View drawerView) { DrawerView = drawerView; }
            public View DrawerView { get; }
        }

        public class DrawerClosedEventArgs : EventArgs
        {
            public DrawerClosedEventArgs(View drawerView) { DrawerView = drawerView; }
            public View DrawerView { get; }
        }

        public event EventHandler<DrawerOpenedEventArgs> DrawerOpened;

        public event EventHandler<DrawerClosedEventArgs> DrawerClosed;

        internal int LockMode { get; private set; }

        View Drawer => GetChildAt(ChildCount - 1);

        /// <summary>
        /// Gravity is ignored by this stub, which has one drawer (the last child); DrawerLayout
        /// checks the drawer at that edge.
        /// </summary>
        public bool IsDrawerOpen(int gravity) => open;

        public void SetDrawerLockMode(int lockMode)
        {
            LockMode = lockMode;
            if (lockMode == LockModeLockedOpen)
            {
                OpenDrawer(0, false);
            }
            else if (lockMode == LockModeLockedClosed)
            {
                CloseDrawer(0, false);
            }
        }

        // The opened/closed events come after the slide, on a later turn of the UI thread.
        public void OpenDrawer(int gravity, bool animate)
        {
            if (!open)
            {
                open = true;
                Post(() => DrawerOpened?.Invoke(this, new DrawerOpenedEventArgs(Drawer)));
            }
        }

        public void CloseDrawer(int gravity, bool animate)
        {
            if (open)
            {
                open = false;
                Post(() => DrawerClosed?.Invoke(this, new DrawerClosedEventArgs(Drawer)));
            }
        }

        internal override bool IsChildShown(View child) => ChildCount < 2 || child != Drawer || open;
    }
}

namespace AndroidX.LocalBroadcastManager.Content
{
    // Broadcasts within the process: receivers whose filter names the action get it on the UI thread.
    public sealed class LocalBroadcastManager : Java.Lang.Object
    {
        static readonly LocalBroadcastManager instance = new LocalBroadcastManager();
        readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> registrations = new List<(BroadcastReceiver, IntentFilter)>();

        LocalBroadcastManager() { }

        public static LocalBroadcastManager GetInstance(Context context) => instance;

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (registrations)
            {
                registrations.Add((receiver, filter));
            }
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (registrations)
            {
                registrations.RemoveAll(r => r.Receiver == receiver);
            }
        }

        public bool SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> receivers;
            lock (registrations)
            {
                // A receiver matches only when its filter's single Action equals the intent's;
                // Android's IntentFilter may hold several actions and also matches categories,
                // data and type.
                receivers = registrations.Where(r => r.Filter.Action == intent.Action).Select(r => r.Receiver).ToList();
            }
            foreach (var receiver in receivers)
            {
                Looper.MainLooper.Enqueue(() =>
                {
                    bool registered;
                    lock (registrations)
                    {
                        registered = registrations.Any(r => r.Receiver == receiver);
                    }
                    if (registered)
                    {
                        receiver.OnReceive(DeviceHost.Application, intent);
                    }
                }, 0, null);
            }
            return receivers.Count > 0;
        }
    }
}

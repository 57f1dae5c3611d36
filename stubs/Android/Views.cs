// Stand-in for Android.Views (+ .InputMethods): the view tree with ids, visibility, enabled/selected/tag, clicks, posting to the UI thread, and windows.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        Start = 8388611,
        End = 8388613,
    }

    [Flags]
    public enum SoftInput
    {
        StateHidden = 2,
        StateAlwaysHidden = 3,
        AdjustResize = 0x10,
        AdjustPan = 0x20,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        /// <summary>
        /// Of the layout attributes, only id, visibility and enabled are read, where Android's view
        /// applies many more, such as padding, background and focus settings.
        /// </summary>
        public View(Context context, IAttributeSet attrs) : this(context)
        {
            var set = (XmlAttributeSet)attrs;
            var id = set?.Android("id");
            if (id != null)
            {
                Id = Android.Content.Res.ResourceTable.Reference(id);
            }
            var visibility = set?.Android("visibility");
            if (visibility != null)
            {
                Visibility = visibility == "gone" ? ViewStates.Gone : visibility == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            }
            var enabled = set?.Android("enabled");
            if (enabled != null)
            {
                Enabled = bool.Parse(enabled);
            }
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }

        public Context Context { get; }

        /// <summary>
        /// A view with no id has 0 here, where Android uses View.NO_ID, which is -1; FindViewById
        /// therefore treats 0 as no id.
        /// </summary>
        public int Id { get; set; }

        public ViewStates Visibility { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Focusable { get; set; }

        public bool FocusableInTouchMode { get; set; }

        public bool Selected { get; set; }

        public Java.Lang.Object Tag { get; set; }

        public ViewGroup Parent { get; internal set; }

        internal Window Window { get; set; }

        internal Color? BackgroundColor { get; private set; }

        // A fragment's view in its container: it fills the container and draws over what came before it there.
        internal bool IsFragmentView { get; set; }

        public event EventHandler Click;

        public IBinder WindowToken => Root.Window?.Token;

        internal View Root => Parent == null ? this : Parent.Root;

        // Shown as Android's isShown: this and every ancestor visible, in a window; a closed drawer hides its drawer child, a fragment's view what lies under it in a FrameLayout.
        public bool IsShown
        {
            get
            {
                for (var v = this; ; v = v.Parent)
                {
                    if (v.Visibility != ViewStates.Visible)
                    {
                        return false;
                    }
                    if (v.Parent == null)
                    {
                        return v.Window != null && v.Window.IsShown;
                    }
                    if (!v.Parent.IsChildShown(v))
                    {
                        return false;
                    }
                }
            }
        }

        public void SetBackgroundColor(Color color) => BackgroundColor = color;

        public bool Post(Action action)
        {
            Looper.MainLooper.Enqueue(action, 0, this);
            return true;
        }

        public virtual bool PerformClick()
        {
            var handler = Click;
            handler?.Invoke(this, EventArgs.Empty);
            return handler != null;
        }

        // Called as the window that shows the view goes, when its activity is destroyed.
        protected virtual void OnDetachedFromWindow() { }

        internal virtual void DispatchDetachedFromWindow() => OnDetachedFromWindow();

        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        public View FindViewById(int id) => id == 0 ? null : FindViewTraversal(id);

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public static View Inflate(Context context, int resource, ViewGroup root) => LayoutInflater.FromContext(context).Inflate(resource, root);
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public void AddView(View child) => AddView(child, -1);

        public void AddView(View child, int index)
        {
            if (child.Parent != null)
            {
                throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            child.Parent = this;
            children.Insert(index < 0 ? children.Count : index, child);
        }

        /// <summary>
        /// The width and height are ignored, where Android gives the child layout params of that
        /// size.
        /// </summary>
        public void AddView(View child, int width, int height) => AddView(child);

        /// <summary>
        /// Removing a child does not call its OnDetachedFromWindow, which Android does for a child
        /// removed from a view attached to a window.
        /// </summary>
        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public void RemoveAllViews()
        {
            foreach (var child in children)
            {
                child.Parent = null;
            }
            children.Clear();
        }

        internal virtual bool IsChildShown(View child) => true;

        internal override void DispatchDetachedFromWindow()
        {
            foreach (var child in children)
            {
                child.DispatchDetachedFromWindow();
            }
            base.DispatchDetachedFromWindow();
        }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
            {
                return this;
            }
            foreach (var child in children)
            {
                var found = child.FindViewTraversal(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    // An activity's or dialog's window: the decor view that holds the content, flags, the focused view.
    public class Window : Java.Lang.Object
    {
        internal Window(Context context, Func<bool> isShown)
        {
            this.isShown = isShown;
            DecorView = new Android.Widget.FrameLayout(context) { Id = Android.Resource.Id.Content, Window = this };
        }

        readonly Func<bool> isShown;

        internal Android.Widget.FrameLayout DecorView { get; }

        internal IBinder Token { get; } = new Binder();

        internal bool IsShown => isShown();

        internal View CurrentFocus { get; set; }

        internal WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);

        internal void SetContentView(int layoutResID)
        {
            DecorView.RemoveAllViews();
            LayoutInflater.FromContext(DecorView.Context).Inflate(layoutResID, DecorView, true);
        }

        internal void SetContentView(View view)
        {
            DecorView.RemoveAllViews();
            DecorView.AddView(view);
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
    }

    public enum HideSoftInputFlags
    {
        None = 0,
    }

    public class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager() { }

        internal bool KeyboardShown { get; set; }

        /// <summary>
        /// Any non-null token hides the keyboard, where Android acts only when the token belongs to
        /// the window whose view holds input focus and returns false otherwise.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            bool wasShown = KeyboardShown && windowToken != null;
            if (wasShown)
            {
                KeyboardShown = false;
            }
            return wasShown;
        }
    }
}

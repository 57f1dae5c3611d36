// Stand-in for Android.OS: the main looper (one UI thread with a SynchronizationContext), Handler, Bundle, binders and the few system services the app reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        sealed class Message
        {
            public long Due;
            public long Seq;
            public Action Action;
            public object Owner;
            public long Generation;
        }

        sealed class Context : SynchronizationContext
        {
            readonly Looper looper;
            readonly long generation;
            public Context(Looper looper, long generation) { this.looper = looper; this.generation = generation; }
            public override void Post(SendOrPostCallback d, object state) => looper.Enqueue(() => d(state), 0, null, generation);
            public override void Send(SendOrPostCallback d, object state) => looper.Run(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        static readonly object mainGate = new object();
        static Looper main;
        readonly List<Message> queue = new List<Message>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Thread thread;
        long seq;
        bool running;
        // The app's process: work of an ended process (its delayed posts and awaits) is dropped, as its process is gone.
        long generation;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static Looper MainLooper
        {
            get
            {
                lock (mainGate)
                {
                    return main ??= new Looper();
                }
            }
        }

        /// <summary>
        /// Only the main looper exists here, so any other thread gets null, where on Android a
        /// thread that has prepared its own looper gets that one.
        /// </summary>
        public static Looper MyLooper() => main != null && main.IsCurrentThread ? main : null;

        internal bool IsCurrentThread => Thread.CurrentThread == thread;

        internal long Now => clock.ElapsedMilliseconds;

        internal void Enqueue(Action action, long delayMillis, object owner, long? generation = null)
        {
            lock (queue)
            {
                var message = new Message { Due = Now + Math.Max(0, delayMillis), Seq = seq++, Action = action, Owner = owner, Generation = generation ?? this.generation };
                int i = queue.FindIndex(m => m.Due > message.Due);
                queue.Insert(i < 0 ? queue.Count : i, message);
                Monitor.PulseAll(queue);
            }
        }

        internal void Remove(object owner, Action action)
        {
            lock (queue)
            {
                queue.RemoveAll(m => m.Owner == owner && (action == null || Equals(m.Action, action)));
            }
        }

        // True when nothing runs and nothing is due within the given time.
        internal bool IsIdle(long withinMillis)
        {
            lock (queue)
            {
                return !running && (queue.Count == 0 || queue[0].Due > Now + withinMillis);
            }
        }

        // Runs the action on this looper's thread and waits for it.
        internal void Run(Action action)
        {
            if (IsCurrentThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, 0, null, -1);
                done.Wait();
            }
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        // On this looper's thread: a new process of the app starts; the old one's pending work is dropped.
        internal void NewProcess()
        {
            lock (queue)
            {
                generation++;
                queue.RemoveAll(m => m.Generation != -1);
            }
            SynchronizationContext.SetSynchronizationContext(new Context(this, generation));
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this, generation));
            while (true)
            {
                Message next;
                lock (queue)
                {
                    running = false;
                    while (queue.Count == 0 || queue[0].Due > Now)
                    {
                        Monitor.Wait(queue, queue.Count == 0 ? Timeout.Infinite : (int)Math.Max(1, queue[0].Due - Now));
                    }
                    next = queue[0];
                    queue.RemoveAt(0);
                    if (next.Generation != generation && next.Generation != -1)
                    {
                        continue;
                    }
                    running = true;
                }
                try
                {
                    next.Action();
                }
                catch (Exception e)
                {
                    // An exception from a posted action is handed to ReportCrash and the loop goes
                    // on, where on Android an uncaught exception on the main thread ends the app's
                    // process by default.
                    Android.App.DeviceHost.ReportCrash(e);
                }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }

        public Handler(Looper looper) { this.looper = looper; }

        public bool Post(Action action)
        {
            looper.Enqueue(action, 0, this);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            looper.Enqueue(action, delayMillis, this);
            return true;
        }

        public void RemoveCallbacks(Action action) => looper.Remove(this, action);
    }

    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool ContainsKey(string key) => values.ContainsKey(key);

        internal void Put(string key, object value) => values[key] = value;

        internal object Get(string key) => values.TryGetValue(key, out var v) ? v : null;

        public void PutString(string key, string value) => Put(key, value);

        public void PutBoolean(string key, bool value) => Put(key, value);

        public void PutInt(string key, int value) => Put(key, value);

        public void PutIntArray(string key, int[] value) => Put(key, value);

        public string GetString(string key) => Get(key) as string;

        public string GetString(string key, string defaultValue) => Get(key) as string ?? defaultValue;

        public bool GetBoolean(string key) => GetBoolean(key, false);

        public bool GetBoolean(string key, bool defaultValue) => Get(key) is bool b ? b : defaultValue;

        public int GetInt(string key, int defaultValue) => Get(key) is int i ? i : defaultValue;

        public int[] GetIntArray(string key) => Get(key) as int[];
    }

    public enum BuildVersionCodes
    {
        Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// The SDK level is fixed at 33 here, whatever the host, where Android gives the
            /// running device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public enum WakeLockFlags
    {
        Partial = 1,
    }

    public class PowerManager : Java.Lang.Object
    {
        internal PowerManager() { }

        /// <summary>
        /// The level-and-flags argument is ignored, and the lock only counts acquires and releases
        /// and keeps nothing awake, where Android's partial wake lock keeps the CPU running while
        /// it is held.
        /// </summary>
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(tag);

        public class WakeLock : Java.Lang.Object
        {
            int count;
            internal WakeLock(string tag) { Tag = tag; }
            internal string Tag { get; }
            public bool IsHeld => count > 0;
            public void Acquire() => count++;
            public void Release()
            {
                if (count == 0)
                {
                    throw new InvalidOperationException("WakeLock under-locked " + Tag);
                }
                count--;
            }
        }
    }

    public class ParcelFileDescriptor : Java.Lang.Object
    {
        readonly string path;
        internal ParcelFileDescriptor(string path) { this.path = path; }
        public long StatSize => new FileInfo(path).Length;
    }
}

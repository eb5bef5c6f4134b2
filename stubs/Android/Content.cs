// Stand-in of Android.Content, Android.OS, Android.Manifest and Java.Lang for building and running
// the app off Android: not the real API, only the members the app calls.
#pragma warning disable CS9113 // the stand-in ignores what only the real API uses
using System.Collections.Concurrent;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Android.Content.PM
{
    public enum ForegroundService { TypeMediaPlayback }
    public enum LaunchMode { Multiple, SingleTop }
    public enum Permission { Granted, Denied }
}

namespace Android.Content
{
    [Flags] public enum ActivityFlags { SingleTop = 1, NewTask = 2 }
    public enum FileCreationMode { Private }

    public abstract class Context
    {
        public const string AudioService = "audio", KeyguardService = "keyguard";
        public const string NotificationService = "notification", PowerService = "power";

        public object? GetSystemService(string name) => name switch
        {
            AudioService => Phone.Audio,
            KeyguardService => Phone.Keyguard,
            NotificationService => Phone.Notifications,
            PowerService => Phone.Power,
            _ => null,
        };

        public SharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Phone.Settings.GetOrAdd(name, _ => new());

        public Permission CheckSelfPermission(string permission) => Phone.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        // Starts are carried out later on the main thread, as Android does.
        public void StartActivity(Intent intent) => Looper.MainLooper.Post(() => Activity.Launch(intent));
        public void StartService(Intent intent) => Looper.MainLooper.Post(() => Service.Start(intent));
        /// <summary>
        /// Unlike Android, which stops the app if a service started this way does not call
        /// StartForeground soon after, this stub starts it as a plain service and checks nothing.
        /// </summary>
        public void StartForegroundService(Intent intent) => StartService(intent);
    }

    public sealed class Intent(Context context, Type type)
    {
        private readonly Dictionary<string, object?> extras = [];
        internal Type Component => type;
        public string? Action { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetAction(string? action) { Action = action; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, string? value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }
        public string? GetStringExtra(string name) => extras.GetValueOrDefault(name) as string;
        public bool GetBooleanExtra(string name, bool defaultValue) => extras.GetValueOrDefault(name) as bool? ?? defaultValue;
        public void RemoveExtra(string name) => extras.Remove(name);
    }

    /// <summary>Kept for the process's life; it is its own editor, and an edit is written at once.</summary>
    public sealed class SharedPreferences
    {
        private readonly ConcurrentDictionary<string, bool> values = new();
        public bool GetBoolean(string key, bool defValue) => values.GetValueOrDefault(key, defValue);
        public SharedPreferences Edit() => this;
        public SharedPreferences PutBoolean(string key, bool value) { values[key] = value; return this; }
        /// <summary>
        /// The body is empty here because PutBoolean already stores the value, whereas on Android
        /// an editor's changes reach the preferences only when Apply or Commit is called.
        /// </summary>
        public void Apply() { }
    }
}

namespace Android.OS
{
    public sealed class Bundle;
    public interface IBinder;
    public enum WakeLockFlags { Partial }

    /// <summary>
    /// The main thread: runs in order what is posted to it, and carries a SynchronizationContext
    /// that posts to it, so an await begun on it resumes on it.
    /// </summary>
    public sealed class Looper : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = [];
        private readonly Thread thread;

        public static Looper MainLooper { get; } = new();

        private Looper()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in queue.GetConsumingEnumerable()) action();
            }) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        internal void Post(Action action) => queue.Add(action);
        public override void Post(SendOrPostCallback callback, object? state) => Post(() => callback(state));

        /// <summary>Runs the action on the main thread and waits for it, passing on its exception.</summary>
        public void Run(Action action)
        {
            if (Thread.CurrentThread == thread) { action(); return; }
            var done = new TaskCompletionSource();
            Post(() =>
            {
                try { action(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            });
            done.Task.GetAwaiter().GetResult();
        }
    }

    public sealed class Handler(Looper looper)
    {
        public bool Post(Action action) { looper.Post(action); return true; }
    }

    public sealed class PowerManager
    {
        public WakeLock NewWakeLock(WakeLockFlags flags, string? tag) => new();

        public sealed class WakeLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }
            /// <summary>
            /// Android's wake locks count references by default, so each Acquire needs its own
            /// Release; here a single Release clears IsHeld however many Acquires came before it.
            /// </summary>
            public void Acquire() => IsHeld = true;
            public void Release() => IsHeld = false;
        }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class RuntimeException(string? message = null) : Exception(message);
}

// Stand-in of Android.App for building and running the app off Android: not the real API, only
// the members the app calls, with the behaviour of the phone's system kept in Android.Phone.
#pragma warning disable CS9113 // the stand-in ignores what only the real API uses
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;

namespace Android.App;

public sealed class ActivityAttribute : Attribute
{
    public string? Label;
    public bool Exported, MainLauncher, ExcludeFromRecents;
    public LaunchMode LaunchMode;
}

public sealed class ServiceAttribute : Attribute
{
    public bool Exported;
    public ForegroundService ForegroundServiceType;
}

public class Application : Context;

public class Activity : Context
{
    public Intent? Intent { get; private set; }
    public Window? Window { get; } = new();
    public View? ContentView { get; private set; }
    public Media.Stream VolumeControlStream { get; set; }

    protected virtual void OnCreate(Bundle? savedInstanceState) { }
    protected virtual void OnStart() { }
    protected virtual void OnResume() { }
    protected virtual void OnPause() { }
    protected virtual void OnStop() { }
    protected virtual void OnDestroy() { }
    public virtual bool OnKeyDown(Keycode keyCode, KeyEvent? e) => false;
    public virtual bool OnKeyUp(Keycode keyCode, KeyEvent? e) => false;
    public void SetContentView(View view) => ContentView = view;
    // API 27 members: off Android the code takes the window flags branch.
    public void SetShowWhenLocked(bool on) { }
    public void SetTurnScreenOn(bool on) { }
    // The user says yes to every request.
    public void RequestPermissions(string[] permissions, int requestCode) { lock (Phone.Granted) Phone.Granted.UnionWith(permissions); }

    /// <summary>
    /// Here the lifecycle callbacks run inside Finish. On Android, finish() returns first and the
    /// callbacks follow later.
    /// </summary>
    public void Finish()
    {
        var visible = this == Phone.Top && !Phone.Hidden;
        if (visible) OnPause();
        Phone.Screens.Remove(this);
        if (visible) Phone.Top?.Show();
        if (visible) OnStop();
        OnDestroy();
    }

    /// <summary>Android's order: old OnPause; new OnCreate, OnStart, OnResume; old OnStop.</summary>
    internal static void Launch(Intent intent)
    {
        var old = Phone.Top;
        if (old?.GetType() == intent.Component && (intent.Flags.HasFlag(ActivityFlags.SingleTop)
            || intent.Component.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop))
        {
            Phone.Open();
            return;
        }
        var visible = old is not null && !Phone.Hidden;
        if (visible) old!.OnPause();
        var next = (Activity)Activator.CreateInstance(intent.Component)!;
        next.Intent = intent;
        Phone.Screens.Add(next);
        Phone.Hidden = false;
        next.OnCreate(null); next.OnStart(); next.OnResume();
        if (visible) old!.OnStop();
    }

    internal void Hide() { OnPause(); OnStop(); }
    internal void Show() { OnStart(); OnResume(); }
}

public enum StartCommandResult { NotSticky }
public enum StartCommandFlags { None }
public enum StopForegroundFlags { Remove }

public abstract class Service : Context
{
    private static int starts;
    private int foregroundId;

    public abstract IBinder? OnBind(Intent? intent);
    public virtual void OnCreate() { }
    /// <summary>
    /// This returns NotSticky by default. Android's default onStartCommand returns a sticky result.
    /// </summary>
    public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;
    public virtual void OnDestroy() { }

    public void StartForeground(int id, Notification notification)
    {
        foregroundId = id;
        Phone.Notifications.Notify(id, notification);
    }

    /// <summary>
    /// The type is ignored here. From Android 14, the type is checked against the manifest, and a
    /// mismatch throws.
    /// </summary>
    public void StartForeground(int id, Notification notification, ForegroundService type) => StartForeground(id, notification);

    public void StopForeground(StopForegroundFlags flags) => Phone.Notifications.Cancel(foregroundId);

    public void StopSelf()
    {
        if (Phone.Services.GetValueOrDefault(GetType()) == this && Phone.Services.Remove(GetType())) OnDestroy();
    }

    /// <summary>Creates the service once, then hands it every start.</summary>
    internal static void Start(Intent intent)
    {
        if (!Phone.Services.TryGetValue(intent.Component, out var service))
        {
            Phone.Services[intent.Component] = service = (Service)Activator.CreateInstance(intent.Component)!;
            service.OnCreate();
        }
        service.OnStartCommand(intent, 0, ++starts);
    }
}

public enum NotificationImportance { Low, High }
public enum NotificationVisibility { Private, Public }
[Flags] public enum PendingIntentFlags { UpdateCurrent = 1, Immutable = 2 }

public sealed class NotificationChannel(string id, string name, NotificationImportance importance)
{
    public string Id => id;
    public string? Description;
}

public sealed class Notification
{
    public const string CategoryMessage = "msg";
    public string? ChannelId, Title, Text;
    public bool Ongoing, AutoCancel;
    public PendingIntent? ContentIntent, FullScreenIntent;
    public readonly List<Action> Actions = [];

    public sealed class Builder
    {
        private readonly Notification built = new();
        public Builder(Context context, string channelId) => built.ChannelId = channelId;
        public Builder SetSmallIcon(int icon) => this;
        public Builder SetContentTitle(string? title) { built.Title = title; return this; }
        public Builder SetContentText(string? text) { built.Text = text; return this; }
        public Builder SetContentIntent(PendingIntent? intent) { built.ContentIntent = intent; return this; }
        public Builder SetFullScreenIntent(PendingIntent? intent, bool highPriority) { built.FullScreenIntent = intent; return this; }
        public Builder SetOngoing(bool ongoing) { built.Ongoing = ongoing; return this; }
        public Builder SetAutoCancel(bool autoCancel) { built.AutoCancel = autoCancel; return this; }
        public Builder SetOnlyAlertOnce(bool once) => this;
        public Builder SetVisibility(NotificationVisibility visibility) => this;
        public Builder SetCategory(string? category) => this;
        public Builder AddAction(Action? action) { built.Actions.Add(action!); return this; }
        public Notification Build() => built;
    }

    public sealed class Action(string? title, PendingIntent? intent)
    {
        public string? Title => title;
        public PendingIntent? ActionIntent => intent;

        public sealed class Builder(Icon? icon, string? title, PendingIntent? intent)
        {
            public Action Build() => new(title, intent);
        }
    }
}

public sealed class NotificationManager
{
    public readonly Dictionary<string, NotificationChannel> Channels = [];
    public readonly SortedDictionary<int, Notification> Posted = [];

    public void CreateNotificationChannel(NotificationChannel channel) => Channels[channel.Id] = channel;
    /// <summary>
    /// This is always true here. On Android 14 it is false unless the app holds the full-screen
    /// intent permission.
    /// </summary>
    public bool CanUseFullScreenIntent() => true;
    public void Cancel(int id) => Posted.Remove(id);

    public void Notify(int id, Notification notification)
    {
        Posted[id] = notification;
        // Android opens a full-screen intent at once while the phone is locked.
        if (notification.FullScreenIntent is { } screen && Phone.Locked) screen.Send();
    }
}

public sealed class PendingIntent
{
    private readonly Context context;
    private readonly Intent intent;
    private readonly bool service;

    private PendingIntent(Context context, Intent intent, bool service) => (this.context, this.intent, this.service) = (context, intent, service);

    /// <summary>
    /// The request code and flags are ignored, and each call gives a separate object. On Android,
    /// matching intents share one PendingIntent, and UpdateCurrent replaces its extras.
    /// </summary>
    public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, intent, false);
    public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, intent, true);

    public void Send()
    {
        if (service) context.StartService(intent);
        else context.StartActivity(intent);
    }
}

public sealed class KeyguardManager
{
    public bool IsKeyguardLocked => Phone.Locked;
}

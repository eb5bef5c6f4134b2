/*
 * Runs a foreground media-playback service that keeps one connection to a push-to-talk voice
 * server. It plays incoming audio in the background and shows an ongoing notification with reply
 * and disconnect actions. A connect intent starts ConnectAsync, which posts RadioClient events
 * onto the main-thread Handler. The server's welcome message creates VoiceAudio, takes a partial
 * wake lock and joins the first channel, and later state messages drive TalkGate to start or stop
 * capture. The activities read the static Current, LastMessage and Changed members and call
 * BeginTalk and EndTalk. Disconnect tears everything down once and stops the service.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Text.Json;

namespace Bisim;

[Service(Exported = false, ForegroundServiceType = Android.Content.PM.ForegroundService.TypeMediaPlayback)]
public sealed class RadioService : Service
{
    /// <summary>
    /// Set from the welcome message and compared with each state message's speakerId to tell
    /// whether this client holds the floor.
    /// </summary>
    private string? myId;
    /// <summary>
    /// The live client; every client callback compares it with the client it was registered on, so
    /// events from a replaced or disconnected client are dropped.
    /// </summary>
    private RadioClient? radio;
    private VoiceAudio? audio;
    private readonly TalkGate ptt = new();
    private PowerManager.WakeLock? wake;
    /// <summary>
    /// Client events are posted here so that message handling, notifications and state changes all
    /// run on the main looper.
    /// </summary>
    private readonly Handler main = new(Looper.MainLooper!);
    /// <summary>
    /// Set once by Disconnect and never cleared; it makes Disconnect run only once and silences
    /// callbacks that arrive after teardown.
    /// </summary>
    private bool ending;
    private const int NoticeId = 200;
    private const string NoticeChannel = "bisim-listening";
    private const string IncomingChannel = "bisim-reply";
    private const int IncomingNoticeId = 201;
    private const int NotificationIcon = 0x7F010000;
    /// <summary>
    /// A 0/1 flag swapped atomically from the audio callback, so only the first frame after a floor
    /// change posts the incoming notification.
    /// </summary>
    private int incomingAnnounced;
    /// <summary>
    /// Last speakerId seen; a change resets incomingAnnounced.
    /// </summary>
    private string? floorOwner;
    /// <summary>
    /// Set in OnCreate and cleared by Disconnect, so null means no live service for the activities
    /// to talk to.
    /// </summary>
    public static RadioService? Current { get; private set; }
    public static event Action? Changed;
    /// <summary>
    /// Set by activities on resume and pause; pressing is refused and microphone frames are not
    /// sent while it is false.
    /// </summary>
    public static bool UiVisible { get; set; }
    /// <summary>
    /// Static so the activities can still show the final message after the service has stopped.
    /// </summary>
    public static string LastMessage { get; private set; } = "برای شروع به سرور متصل شوید";
    public bool Connected { get; private set; }
    public bool Connecting { get; private set; }
    public bool Transmitting => ptt.Transmitting;
    public string Address { get; private set; } = "";
    public string Username { get; private set; } = "";
    public bool AllowLan { get; private set; }
    public string[] Channels { get; private set; } = [];
    public string? Channel { get; private set; }
    public string[] Members { get; private set; } = [];
    public string? Speaker { get; private set; }
    public override IBinder? OnBind(Intent? intent) => null;

    /// <summary>
    /// Creates a low-importance channel for the ongoing notice and a high-importance one for
    /// incoming messages, then enters the foreground state right away.
    /// </summary>
    public override void OnCreate()
    {
        base.OnCreate();
        Current = this;
        var manager = (NotificationManager)GetSystemService(NotificationService)!;
        manager.CreateNotificationChannel(new NotificationChannel(NoticeChannel, "دریافت صدای بی‌سیم", NotificationImportance.Low)
        {
            Description = "اعلان اتصال فعال و دکمه قطع ارتباط",
        });
        manager.CreateNotificationChannel(new NotificationChannel(IncomingChannel, "پیام دریافتی و پاسخ روی قفل", NotificationImportance.High)
        {
            Description = "اعلان پاسخ به پیام بی‌سیم؛ نمایش خودکار منوط به اجازه اندروید است",
        });
        var notification = BuildNotification("در حال اتصال به بی‌سیم…");
        // From API 29 the foreground type is passed explicitly, matching the media-playback type
        // declared on the service attribute.
        if (OperatingSystem.IsAndroidVersionAtLeast(29))
            StartForeground(NoticeId, notification, Android.Content.PM.ForegroundService.TypeMediaPlayback);
        else StartForeground(NoticeId, notification);
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        // Any action other than connect, including a null intent, tears the service down;
        // NotSticky keeps the system from restarting it.
        if (intent?.Action == "disconnect") { Disconnect("ارتباط با فرمان شما قطع شد"); return StartCommandResult.NotSticky; }
        if (intent?.Action != "connect") { Disconnect("برای اتصال دوباره برنامه را باز کنید"); return StartCommandResult.NotSticky; }
        // A repeated connect while connecting or connected is ignored and keeps the first address
        // and user.
        if (Connecting || Connected) return StartCommandResult.NotSticky;
        Address = intent.GetStringExtra("address") ?? "";
        Username = intent.GetStringExtra("username") ?? "";
        AllowLan = intent.GetBooleanExtra("lan", false);
        var token = intent.GetStringExtra("token") ?? "";
        // The token is passed only to ConnectAsync and is not left in the intent's extras.
        intent.RemoveExtra("token");
        // Not awaited; ConnectAsync reports its own failures through Disconnect.
        _ = ConnectAsync(token);
        return StartCommandResult.NotSticky;
    }

    private async Task ConnectAsync(string token)
    {
        // radio is assigned before Connect so the handlers registered below can compare identity
        // from the first event on.
        Connecting = true; Update("در حال اتصال…");
        var client = radio = new RadioClient();
        client.Message += json => main.Post(() => { if (radio == client && !ending) HandleMessage(json); });
        // Frames are played straight from the client's callback without posting; only the one-time
        // announcement goes through the main Handler.
        client.Audio += frame =>
        {
            if (radio != client || ending) return;
            audio?.Play(frame);
            // Exchange returns the old value: the first frame swaps 0 for 1, gets 0 back and
            // posts; later frames get 1 and do nothing until a state change resets it.
            if (Interlocked.Exchange(ref incomingAnnounced, 1) == 0)
                main.Post(() => { if (radio == client && !ending) NotifyIncoming(); });
        };
        client.Closed += message => main.Post(() => { if (radio == client && !ending) Disconnect(message); });
        try
        {
            await client.Connect(Address, Username, token, AllowLan);
        }
        catch (Exception exception)
        {
            // An ArgumentException's own message is shown; any other failure gets a generic hint
            // about address, key and network.
            if (radio == client && !ending) Disconnect(exception is ArgumentException ? exception.Message : "اتصال برقرار نشد؛ آدرس، کلید ورود و شبکه را بررسی کنید");
        }
    }

    /// <summary>
    /// Handles server messages by their type field and ignores unknown types. Any exception, such
    /// as a missing property or VoiceAudio failing to set the speaker route, ends the connection.
    /// </summary>
    private void HandleMessage(JsonElement json)
    {
        try
        {
            switch (json.GetProperty("type").GetString())
            {
                case "welcome":
                    myId = json.GetProperty("id").GetString();
                    Channels = json.GetProperty("channels").EnumerateArray().Select(c => c.GetString()!).ToArray();
                    // VoiceAudio is created only on welcome; its constructor throws when the
                    // speaker route is unavailable, which lands in the catch below.
                    audio = new VoiceAudio(this);
                    // Reads the maxVolume flag from the audio preferences, false when unset.
                    audio.SetMaxVolume(GetSharedPreferences("audio", FileCreationMode.Private)!.GetBoolean("maxVolume", false));
                    // Runs on the capture thread; a frame is sent only while the gate reports
                    // transmitting and a UI is visible.
                    audio.Frame += frame => { if (ptt.Transmitting && UiVisible) radio?.SendAudio(frame); };
                    // Capture failure is raised off the main thread, so it is posted and rechecked
                    // against ending.
                    audio.CaptureFailed += () => main.Post(() =>
                    {
                        if (!ending)
                        {
                            EndTalk();
                            Update("دسترسی به صدای گوشی ممکن نشد؛ دوباره امتحان کنید");
                        }
                    });
                    // Connected becomes true only here, which Join on the next lines requires.
                    Connected = true; Connecting = false;
                    var power = (PowerManager)GetSystemService(PowerService)!;
                    // A partial wake lock keeps the CPU running for background reception until
                    // Disconnect releases it.
                    wake = power.NewWakeLock(WakeLockFlags.Partial, "Bisim:LiveReception");
                    wake.Acquire();
                    if (Channels.Length > 0) Join(Channels[0]);
                    Update("متصل • دریافت صدا در پس‌زمینه فعال است");
                    break;
                case "state":
                    Channel = json.GetProperty("channel").GetString();
                    var owner = json.GetProperty("speakerId").GetString();
                    // A new speaker resets the flag so the next incoming audio is announced again.
                    if (owner != floorOwner) { floorOwner = owner; Interlocked.Exchange(ref incomingAnnounced, 0); }
                    var mine = owner is not null && owner == myId;
                    // The gate turns the floor report into actions; for example, if the server
                    // grants the floor after the button was released or the UI was hidden, release
                    // is sent back and capture is not started.
                    var floor = ptt.ObserveFloor(mine, UiVisible);
                    if (floor.Release) radio?.Command("release");
                    if (floor.StartCapture) audio?.Start();
                    if (floor.StopCapture) audio?.Stop();
                    Speaker = json.GetProperty("speakerName").GetString();
                    Members = json.GetProperty("members").EnumerateArray()
                        .Select(m => m.GetProperty("name").GetString()!).ToArray();
                    Update(ptt.Transmitting ? "میکروفن فعال است • حداکثر ۳۰ ثانیه" : $"متصل به کانال «{Channel}»");
                    break;
                // The floor request was refused, so the gate is cleared without sending release.
                case "busy": ptt.Cancel(); audio?.Stop(); Update("کانال اشغال است؛ بعد از پایان صحبت دوباره دکمه را بگیرید"); break;
                // EndTalk sends release only if the gate was active.
                case "error": EndTalk(); Update(json.GetProperty("message").GetString() ?? "خطای سرور"); break;
            }
        }
        catch (Exception)
        {
            Disconnect("راه‌اندازی صدا ممکن نشد؛ تماس تلفنی را تمام کنید و دوباره متصل شوید");
        }
    }

    /// <summary>
    /// Ignored when not connected, when the channel is unknown or when it is already the current
    /// one; Channel stays null until the next state message confirms the join.
    /// </summary>
    public void Join(string channel)
    {
        if (!Connected || !Channels.Contains(channel) || Channel == channel) return;
        EndTalk(); Channel = null; radio?.Command("join", channel); Update("در حال ورود به کانال…");
    }

    /// <summary>
    /// Only asks for the floor; capture starts later, when a state message names this client as
    /// speaker.
    /// </summary>
    public void BeginTalk()
    {
        if (Connected && Channel is not null && ptt.Press(UiVisible))
        { radio?.Command("request"); Update("درخواست نوبت صحبت…"); }
    }

    public void SetMaxVolume(bool enabled) => audio?.SetMaxVolume(enabled);

    /// <summary>
    /// Release is sent only when the gate was held or transmitting; capture is stopped and
    /// listeners are notified in every case.
    /// </summary>
    public void EndTalk()
    {
        var wasTalking = ptt.Cancel();
        if (wasTalking) radio?.Command("release");
        audio?.Stop();
        Changed?.Invoke();
    }

    /// <summary>
    /// radio is cleared before the old client is disposed, so its late callbacks fail the identity
    /// check; presence_off is sent before disposal.
    /// </summary>
    public void Disconnect(string message)
    {
        if (ending) return;
        ending = true;
        ptt.Cancel();
        var old = radio; radio = null;
        old?.Command("presence_off"); old?.Dispose();
        audio?.Dispose(); audio = null;
        if (wake?.IsHeld == true) wake.Release();
        wake?.Dispose(); wake = null;
        Connected = Connecting = false;
        Channel = null; Members = []; Speaker = null;
        LastMessage = message;
        // Current is cleared only if it still points to this instance.
        if (ReferenceEquals(Current, this)) Current = null;
        Changed?.Invoke();
        // Removes the ongoing notice and any incoming-message notice before stopping the service.
        StopForeground(StopForegroundFlags.Remove);
        ((NotificationManager)GetSystemService(NotificationService)!).Cancel(IncomingNoticeId);
        StopSelf();
    }

    private void Update(string text)
    {
        LastMessage = text;
        // While connected, the notification shows channel status rather than the given text; the
        // text still goes to LastMessage.
        var visible = Connected ? $"{(Channel is null ? "انتخاب کانال" : "کانال " + Channel)} • دریافت صدا فعال است" : text;
        ((NotificationManager)GetSystemService(NotificationService)!).Notify(NoticeId, BuildNotification(visible));
        Changed?.Invoke();
    }

    /// <summary>
    /// Builds the ongoing notice; the request codes 0, 1 and 2 keep the three PendingIntents
    /// distinct. The disconnect action comes back through OnStartCommand.
    /// </summary>
    private Notification BuildNotification(string text)
    {
        var open = new Intent(this, typeof(MainActivity)).AddFlags(ActivityFlags.SingleTop);
        var launch = PendingIntent.GetActivity(this, 0, open, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
        var disconnect = PendingIntent.GetService(this, 1,
            new Intent(this, typeof(RadioService)).SetAction("disconnect"),
            PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
        var builder = new Notification.Builder(this, NoticeChannel)
            .SetSmallIcon(NotificationIcon)!
            .SetContentTitle("بی‌سیم • ارتباط فعال").SetContentText(text)
            .SetContentIntent(launch)!
            .SetOngoing(true).SetOnlyAlertOnce(true).SetVisibility(NotificationVisibility.Private)
            .AddAction(new Notification.Action.Builder((Icon?)null, "پاسخ", ReplyIntent())!.Build())!
            .AddAction(new Notification.Action.Builder((Icon?)null, "قطع اتصال", disconnect)!.Build())!;
        return builder.Build()!;
    }

    /// <summary>
    /// Shared by the ongoing and incoming notifications, both using request code 2.
    /// </summary>
    private PendingIntent ReplyIntent() => PendingIntent.GetActivity(this, 2,
        new Intent(this, typeof(ReplyActivity)).AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop),
        PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent)!;

    /// <summary>
    /// Skipped when an activity is visible or the service is not connected.
    /// </summary>
    private void NotifyIncoming()
    {
        if (UiVisible || !Connected) return;
        var manager = (NotificationManager)GetSystemService(NotificationService)!;
        var reply = ReplyIntent();
        var builder = new Notification.Builder(this, IncomingChannel)
            .SetSmallIcon(NotificationIcon)!
            .SetContentTitle("پیام بی‌سیم دریافت شد")
            .SetContentText("برای پاسخ، صفحه مکالمه را باز کنید و کلید افزایش صدا را نگه دارید")
            .SetVisibility(NotificationVisibility.Public)
            .SetCategory(Notification.CategoryMessage)
            .SetContentIntent(reply)!
            .SetAutoCancel(true)
            .AddAction(new Notification.Action.Builder((Icon?)null, "پاسخ", reply)!.Build())!;
        var keyguard = (KeyguardManager)GetSystemService(KeyguardService)!;
        var auto = GetSharedPreferences("audio", FileCreationMode.Private)!.GetBoolean("autoReply", false);
        // From API 34 full-screen intents need the user's permission; on older versions they are
        // treated as allowed.
        var allowedFullScreen = !OperatingSystem.IsAndroidVersionAtLeast(34) || manager.CanUseFullScreenIntent();
        // Full-screen display happens only when autoReply is enabled, the device is locked and it
        // is allowed; otherwise a plain notification is posted.
        if (auto && keyguard.IsKeyguardLocked && allowedFullScreen)
            builder.SetFullScreenIntent(reply, true);
        manager.Notify(IncomingNoticeId, builder.Build()!);
    }

    public override void OnDestroy()
    {
        // Has no effect if Disconnect already ran.
        Disconnect("ارتباط متوقف شد؛ برای ادامه دوباره متصل شوید");
        base.OnDestroy();
    }
}

/// <summary>
/// A reply screen that can appear over the lock screen and turns the screen on. It lets the user
/// hold the on-screen button or volume-up to talk through the running service.
/// </summary>
[Activity(Label = "پاسخ بی‌سیم", Exported = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
    ExcludeFromRecents = true)]
public sealed class ReplyActivity : Activity
{
    private TextView? status;
    private Button? talk;
    private bool pressed;

    protected override void OnCreate(Bundle? state)
    {
        base.OnCreate(state);
        // From API 27 the show-when-locked and turn-screen-on window flags are replaced by these
        // methods.
        if (OperatingSystem.IsAndroidVersionAtLeast(27))
        {
            SetShowWhenLocked(true); SetTurnScreenOn(true);
        }
        else Window!.AddFlags(WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.TurnScreenOn);
        // Volume keys other than the intercepted volume-up adjust the voice-call stream.
        VolumeControlStream = Android.Media.Stream.VoiceCall;
        var root = new LinearLayout(this) { Orientation = Orientation.Vertical, LayoutDirection = LayoutDirection.Rtl };
        root.SetGravity(GravityFlags.Center);
        root.SetPadding(36, 72, 36, 60);
        root.SetBackgroundColor(Android.Graphics.Color.Rgb(12, 22, 35));
        var title = new TextView(this) { Text = "پاسخ بی‌سیم", TextSize = 29, Gravity = GravityFlags.Center };
        title.SetTextColor(Android.Graphics.Color.White);
        root.AddView(title);
        status = new TextView(this) { TextSize = 17, Gravity = GravityFlags.Center };
        status.SetTextColor(Android.Graphics.Color.Rgb(34, 204, 170));
        var statusParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
            ViewGroup.LayoutParams.WrapContent)
        { TopMargin = 35, BottomMargin = 35 };
        root.AddView(status, statusParams);
        talk = new Button(this) { TextSize = 22, Text = "نگه‌دار و صحبت کن" };
        root.AddView(talk, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 200));
        // Down presses, and up or cancel releases, so a finger sliding off the button still ends
        // the transmission.
        talk.Touch += (_, e) =>
        {
            if (e.Event?.Action == MotionEventActions.Down) { Press(); e.Handled = true; }
            else if (e.Event?.Action is MotionEventActions.Up or MotionEventActions.Cancel)
            { Release(); e.Handled = true; }
        };
        var note = new TextView(this)
        {
            Text = "کلید افزایش صدا را نگه دارید و صحبت کنید.\nبا رهاکردن کلید، ارسال پایان می‌یابد.\nقفل گوشی باز نمی‌شود.",
            TextSize = 14, Gravity = GravityFlags.Center,
        };
        note.SetTextColor(Android.Graphics.Color.LightGray);
        var noteParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
            ViewGroup.LayoutParams.WrapContent)
        { TopMargin = 28 };
        root.AddView(note, noteParams);
        var close = new Button(this) { Text = "بستن صفحه پاسخ" };
        // Releases before finishing so closing mid-talk does not leave the floor held.
        close.Click += (_, _) => { Release(); Finish(); };
        root.AddView(close);
        SetContentView(root);
    }

    /// <summary>
    /// pressed stops repeated BeginTalk calls while held. Without the record-audio permission, the
    /// screen shows a hint instead, since the permission is not requested from here.
    /// </summary>
    private void Press()
    {
        if (pressed) return;
        if (CheckSelfPermission(Android.Manifest.Permission.RecordAudio) != Android.Content.PM.Permission.Granted)
        {
            if (status is not null) status.Text = "برای مجوز میکروفن، قفل گوشی را باز کنید و وارد اپ شوید";
            return;
        }
        if (RadioService.Current?.Connected != true) return;
        pressed = true;
        RadioService.Current.BeginTalk();
    }

    /// <summary>
    /// Calls EndTalk even when not pressed; EndTalk sends release only if the gate is active.
    /// </summary>
    private void Release()
    {
        pressed = false;
        RadioService.Current?.EndTalk();
    }

    /// <summary>
    /// Volume-up is consumed so it does not change the volume; only the first key-down, with
    /// RepeatCount 0, presses.
    /// </summary>
    public override bool OnKeyDown(Keycode keyCode, KeyEvent? e)
    {
        if (keyCode == Keycode.VolumeUp)
        {
            if (e?.RepeatCount == 0) Press();
            return true;
        }
        return base.OnKeyDown(keyCode, e);
    }

    public override bool OnKeyUp(Keycode keyCode, KeyEvent? e)
    {
        if (keyCode == Keycode.VolumeUp) { Release(); return true; }
        return base.OnKeyUp(keyCode, e);
    }

    /// <summary>
    /// The talk button is enabled only when connected and in a channel.
    /// </summary>
    private void Render()
    {
        var service = RadioService.Current;
        talk!.Enabled = service?.Connected == true && service.Channel is not null;
        talk.Text = service?.Transmitting == true ? "در حال ارسال • برای پایان رها کنید" : "نگه‌دار و صحبت کن";
        status!.Text = service?.Connected == true ? RadioService.LastMessage : "ارتباط برقرار نیست؛ برای اتصال وارد اپ شوید";
    }

    /// <summary>
    /// Subscribes while started and renders once at once, so the screen reflects the current state.
    /// </summary>
    protected override void OnStart() { base.OnStart(); RadioService.Changed += Render; Render(); }
    protected override void OnResume() { base.OnResume(); RadioService.UiVisible = true; Render(); }
    /// <summary>
    /// Hiding the screen clears UiVisible and releases, so a transmission cannot continue in the
    /// background.
    /// </summary>
    protected override void OnPause() { RadioService.UiVisible = false; Release(); base.OnPause(); }
    protected override void OnStop() { RadioService.Changed -= Render; base.OnStop(); }
}

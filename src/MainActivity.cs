/*
 * Builds a right-to-left form in code for a server address, user name, login key and LAN option,
 * and hands those values to RadioService as extras of a foreground start intent. The other buttons
 * and the push-to-talk touches go to RadioService.Current, so they do nothing while no service
 * exists. Render redraws the whole screen from RadioService's static members and Current. It is
 * subscribed to RadioService.Changed only between OnStart and OnStop. OnResume and OnPause keep
 * RadioService.UiVisible in step with the screen, and pausing ends any talk in progress.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Bisim;

[Activity(Label = "بی‌سیم", MainLauncher = true)]
public sealed class MainActivity : Activity
{
    /// <summary>
    /// These are assigned only in OnCreate. Render dereferences them with ! and first runs from
    /// OnStart, which always follows OnCreate.
    /// </summary>
    private EditText? address, username, token;
    private CheckBox? lan;
    private TextView? status, channel, speaker, members;
    private LinearLayout? channels;
    private Button? connect, disconnect, talk;

    protected override void OnCreate(Bundle? state)
    {
        base.OnCreate(state);
        var root = new LinearLayout(this) { Orientation = Orientation.Vertical, LayoutDirection = LayoutDirection.Rtl };
        root.SetPadding(36, 48, 36, 36);
        root.SetBackgroundColor(Color.Rgb(12, 22, 35));
        root.AddView(Label("بی‌سیم", 29, Color.White));
        root.AddView(status = Label("", 17, Color.Rgb(34, 204, 170)));
        root.AddView(address = Field("آدرس سرور، مانند wss://example.com/radio"));
        root.AddView(username = Field("نام کاربری"));
        root.AddView(token = Field("کلید ورود"));
        root.AddView(lan = Option("اجازه ws:// در شبکه محلی", false));
        root.AddView(connect = new Button(this) { Text = "اتصال" });
        // The field values are read at the moment of the click. Render enables this button only
        // while no service exists.
        connect.Click += (_, _) => StartForegroundService(new Intent(this, typeof(RadioService)).SetAction("connect")
            .PutExtra("address", address.Text).PutExtra("username", username.Text)
            .PutExtra("token", token.Text).PutExtra("lan", lan.Checked));
        root.AddView(disconnect = new Button(this) { Text = "قطع اتصال" });
        disconnect.Click += (_, _) => RadioService.Current?.Disconnect("ارتباط با فرمان شما قطع شد");
        root.AddView(channel = Label("", 17, Color.White));
        root.AddView(channels = new LinearLayout(this) { Orientation = Orientation.Horizontal });
        root.AddView(speaker = Label("", 15, Color.LightGray));
        root.AddView(members = Label("", 15, Color.LightGray));
        talk = new Button(this) { TextSize = 22 };
        root.AddView(talk, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 200));
        talk.Touch += (_, e) =>
        {
            // Down must be marked handled so the button keeps receiving the rest of the gesture.
            // Cancel also ends the talk, because a cancelled gesture sends no Up. Move events are
            // left unhandled.
            if (e.Event?.Action == MotionEventActions.Down) { RadioService.Current?.BeginTalk(); e.Handled = true; }
            else if (e.Event?.Action is MotionEventActions.Up or MotionEventActions.Cancel)
            { RadioService.Current?.EndTalk(); e.Handled = true; }
        };
        // RadioService reads these keys when it sets up audio and when a message arrives.
        var settings = GetSharedPreferences("audio", FileCreationMode.Private)!;
        // The saved value goes in through the constructor, before CheckedChange is attached, so
        // building the box neither writes the preference back nor calls the service.
        var maxVolume = Option("صدای دریافتی با بیشترین بلندی", settings.GetBoolean("maxVolume", false));
        maxVolume.CheckedChange += (_, e) =>
        {
            settings.Edit()!.PutBoolean("maxVolume", e.IsChecked)!.Apply();
            // A running service gets the change at once. The stored value is what a later service
            // reads.
            RadioService.Current?.SetMaxVolume(e.IsChecked);
        };
        root.AddView(maxVolume);
        var autoReply = Option("باز شدن خودکار صفحه پاسخ روی قفل", settings.GetBoolean("autoReply", false));
        autoReply.CheckedChange += (_, e) => settings.Edit()!.PutBoolean("autoReply", e.IsChecked)!.Apply();
        root.AddView(autoReply);
        SetContentView(root);
        // Notifications need a runtime grant from API 33; the microphone always does.
        string[] wanted = OperatingSystem.IsAndroidVersionAtLeast(33)
            ? [Android.Manifest.Permission.RecordAudio, Android.Manifest.Permission.PostNotifications]
            : [Android.Manifest.Permission.RecordAudio];
        // Permissions are asked for only when one is missing, and then the whole list is requested
        // again. Request code 1 is not read in this class.
        if (wanted.Any(p => CheckSelfPermission(p) != Android.Content.PM.Permission.Granted)) RequestPermissions(wanted, 1);
    }

    private TextView Label(string text, float size, Color color)
    {
        var label = new TextView(this) { Text = text, TextSize = size, Gravity = GravityFlags.Center };
        label.SetTextColor(color);
        return label;
    }

    private EditText Field(string hint)
    {
        var field = new EditText(this) { Hint = hint, TextSize = 16 };
        field.SetTextColor(Color.White);
        return field;
    }

    private CheckBox Option(string text, bool on)
    {
        var option = new CheckBox(this) { Text = text, Checked = on };
        option.SetTextColor(Color.LightGray);
        return option;
    }

    private void Render()
    {
        var service = RadioService.Current;
        var connected = service?.Connected == true;
        // LastMessage is static, so a message such as a disconnect reason stays on screen after
        // the service is gone.
        status!.Text = RadioService.LastMessage;
        if (connected)
        {
            // While connected, each render replaces whatever is typed in these fields with the
            // service's values.
            address!.Text = service!.Address; username!.Text = service.Username; lan!.Checked = service.AllowLan;
        }
        connect!.Enabled = service is null;
        // Disconnect is enabled whenever a service exists, including before its connection
        // completes.
        disconnect!.Enabled = service is not null;
        channel!.Text = service?.Channel is { } current ? $"کانال «{current}»" : "کانالی انتخاب نشده است";
        speaker!.Text = service?.Speaker is { } who ? $"در حال صحبت: {who}" : "کانال آزاد است";
        members!.Text = "اعضا: " + string.Join("، ", service?.Members ?? []);
        // The channel buttons are rebuilt on every render. Each click handler captures its own
        // name from the loop.
        channels!.RemoveAllViews();
        foreach (var name in connected ? service!.Channels : [])
        {
            // The button for the current channel is disabled, so the channel already joined is not
            // offered.
            var join = new Button(this) { Text = name, Enabled = name != service!.Channel };
            join.Click += (_, _) => RadioService.Current?.Join(name);
            channels.AddView(join);
        }
        talk!.Enabled = connected && service!.Channel is not null;
        talk.Text = service?.Transmitting == true ? "در حال ارسال • برای پایان رها کنید" : "نگه‌دار و صحبت کن";
    }

    protected override void OnStart() { base.OnStart(); RadioService.Changed += Render; Render(); }
    protected override void OnResume() { base.OnResume(); RadioService.UiVisible = true; Render(); }
    /// <summary>
    /// Ending the talk here stops a transmission from outlasting the screen's focus.
    /// </summary>
    protected override void OnPause() { RadioService.UiVisible = false; RadioService.Current?.EndTalk(); base.OnPause(); }
    /// <summary>
    /// Unsubscribing from the static event stops Render from updating the views of a stopped
    /// screen.
    /// </summary>
    protected override void OnStop() { RadioService.Changed -= Render; base.OnStop(); }
}

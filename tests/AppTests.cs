using Android;
using Android.Views;
using Android.Widget;
using Xunit;

// RadioService and the stand-in phone keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bisim.Tests;

/// <summary>
/// Drives the app on the stand-in phone as the launcher does, against the server replacement,
/// with a second member as a plain RadioClient.
/// </summary>
public sealed class AppTests : IAsyncLifetime
{
    /// <summary>
    /// Labels of the talk button when idle and while sending; a release is aimed at Sending because
    /// the label changes once transmission starts.
    /// </summary>
    private const string Talk = "نگه\u200cدار و صحبت کن", Sending = "در حال ارسال • برای پایان رها کنید";
    private RadioServer server = null!;
    /// <summary>
    /// Total bytes of audio reza has received, updated with Interlocked because the Audio callback
    /// runs off the test thread.
    /// </summary>
    private long heard;
    /// <summary>
    /// Raw JSON of the last "state" message reza got, so tests can check the speaker and the member
    /// list as the server reports them.
    /// </summary>
    private string otherState = "";

    public async Task InitializeAsync()
    {
        server = await RadioServer.Start(0, "secret", "alpha", "bravo");
        Phone.Settings.Clear();
        Phone.Locked = false;
        Phone.Played = 0;
        Phone.Run(Phone.Open);
    }

    /// <summary>
    /// Ends any running service and finishes every activity on the screen before the server goes,
    /// so the next test starts from an empty phone.
    /// </summary>
    public async Task DisposeAsync()
    {
        Phone.Run(() =>
        {
            RadioService.Current?.Disconnect("");
            while (Phone.Top is { } top) top.Finish();
        });
        await server.DisposeAsync();
    }

    /// <summary>
    /// Evaluates read inside Phone.Run and hands the captured value back once Run returns.
    /// </summary>
    private static T On<T>(Func<T> read)
    {
        T value = default!;
        Phone.Run(() => value = read());
        return value;
    }

    /// <summary>
    /// Polls the condition through On every 20 ms and fails with "timed out" once 10 seconds have
    /// passed without it holding.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!On(condition)) { Assert.True(DateTime.UtcNow < deadline, "timed out"); Thread.Sleep(20); }
    }

    /// <summary>The view with this text, or whose hint starts with it.</summary>
    private static TextView Find(string text) =>
        On(() => Phone.Views().Cast<TextView>().First(v => v.Text == text || v.Hint?.StartsWith(text) == true));

    /// <summary>
    /// Reads the views directly, so it must be called inside On or Until.
    /// </summary>
    private static bool Shown(string text) => Phone.Views().Any(v => ((TextView)v).Text == text);

    private static void Tap(string text) => Phone.Run(() => Phone.Tap(Find(text)));

    private static void Touch(string text, MotionEventActions action) => Phone.Run(() => Phone.Touch(Find(text), action));

    private void Connect(string token = "secret", string? address = null, string name = "ali", bool lan = true)
    {
        Phone.Run(() =>
        {
            Find("آدرس سرور").Text = address ?? $"ws://127.0.0.1:{server.Port}/";
            Find("نام کاربری").Text = name;
            Find("کلید ورود").Text = token;
            ((CheckBox)Find("اجازه ws:// در شبکه محلی")).Checked = lan;
            Phone.Tap(Find("اتصال"));
        });
    }

    /// <summary>
    /// The first channel the server lists is alpha, so waiting for it confirms the connection and
    /// the join.
    /// </summary>
    private void ConnectToAlpha()
    {
        Connect();
        Until(() => RadioService.Current?.Channel == "alpha");
    }

    private RadioClient Other(string channel = "alpha")
    {
        var other = new RadioClient();
        other.Audio += frame => Interlocked.Add(ref heard, frame.Length);
        other.Message += json =>
        {
            if (json.GetProperty("type").GetString() == "state") otherState = json.GetRawText();
        };
        // Blocks until reza is connected; the join is then sent without waiting for the server's
        // reply.
        other.Connect($"ws://127.0.0.1:{server.Port}/", "reza", "secret", true).Wait();
        other.Command("join", channel);
        return other;
    }

    private void OtherSpeaks(RadioClient other)
    {
        other.Command("request");
        Until(() => RadioService.Current?.Speaker == "reza");
        // Five frames of 640 bytes, 3200 bytes in all, which the playback test expects
        // Phone.Played to reach.
        for (var i = 0; i < 5; i++) other.SendAudio(new byte[640]);
    }

    [Theory]
    [InlineData("ws://127.0.0.1:1/", "", true, "نام کاربری و کلید ورود")]
    [InlineData("http://127.0.0.1:1/", "ali", true, "ws:// یا wss://")]
    [InlineData("ws://127.0.0.1:1/", "ali", false, "شبکه محلی")]
    public void ConnectRefusalsAreShown(string address, string name, bool lan, string refusal)
    {
        Connect(address: address, name: name, lan: lan);
        Until(() => RadioService.LastMessage.Contains(refusal) && RadioService.Current is null);
    }

    [Fact]
    public void ConnectListsChannelsAndJoinsTheFirst()
    {
        // A wrong key first, so the test also shows that a refused login does not block the next
        // connect.
        Connect(token: "wrong");
        Until(() => RadioService.LastMessage.StartsWith("اتصال برقرار نشد"));
        using var other = Other();
        ConnectToAlpha();
        Until(() => Shown("اعضا: reza، ali"));
        Assert.True(On(() => Phone.Notifications.Posted[200].Ongoing));
        // The button of the current channel is disabled and the other channel's is enabled.
        Assert.False(On(() => Find("alpha").Enabled));
        Assert.True(On(() => Find("bravo").Enabled));
    }

    [Fact]
    public void AnotherChannelIsJoinedFromItsButton()
    {
        using var other = Other();
        ConnectToAlpha();
        // Waits until reza sees ali first, otherwise the check that ali has gone would pass at
        // once.
        Until(() => otherState.Contains("ali"));
        Tap("bravo");
        Until(() => Shown("کانال «bravo»") && Shown("اعضا: ali"));
        Until(() => !otherState.Contains("ali"));
    }

    [Fact]
    public void HoldingTheButtonTalks()
    {
        using var other = Other();
        ConnectToAlpha();
        Touch(Talk, MotionEventActions.Down);
        // At least 640 bytes reaching reza proves the server relayed the app's audio, which it
        // does only for the floor holder.
        Until(() => RadioService.Current!.Transmitting && Interlocked.Read(ref heard) >= 640);
        Touch(Sending, MotionEventActions.Up);
        // The release must reach the server before reza asks for the floor.
        Until(() => otherState.Contains("\"speakerId\":null"));
        OtherSpeaks(other);
        Touch(Talk, MotionEventActions.Down);
        // With reza holding the floor, a press is refused with the busy message.
        Until(() => RadioService.LastMessage.StartsWith("کانال اشغال است"));
    }

    [Fact]
    public void HeardFramesArePlayedAndAHiddenAppIsNotified()
    {
        using var other = Other();
        ConnectToAlpha();
        Phone.Run(Phone.Home);
        OtherSpeaks(other);
        // The app is in the background, so besides playing reza's audio it has to post
        // notification 201.
        Until(() => Interlocked.Read(ref Phone.Played) == 5 * 640 && Phone.Notifications.Posted.ContainsKey(201));
    }

    [Fact]
    public async Task DisconnectEndsTheServiceAndItsNotifications()
    {
        // The service is finished only when no service and no notification remain.
        static bool Ended() => Phone.Services.Count == 0 && Phone.Notifications.Posted.Count == 0;
        ConnectToAlpha();
        Tap("قطع اتصال");
        Until(Ended);
        ConnectToAlpha();
        // Action 1 of the ongoing notification 200 disconnects.
        Phone.Run(() => Phone.TapNotification(200, 1));
        Until(Ended);
        ConnectToAlpha();
        // Shutting the server down aborts the socket, and the app must report the lost connection
        // and stop its service.
        await server.DisposeAsync();
        Until(() => RadioService.LastMessage.StartsWith("ارتباط با سرور قطع شد") && Phone.Services.Count == 0);
    }

    [Fact]
    public void ReplyScreenTalksFromTheNotification()
    {
        using var other = Other();
        ConnectToAlpha();
        Phone.Run(Phone.Home);
        OtherSpeaks(other);
        Until(() => Phone.Notifications.Posted.ContainsKey(201));
        // Reza gives up the floor so that the reply screen can take it.
        other.Command("release");
        Phone.Run(() => Phone.TapNotification(201, 0));
        Until(() => Phone.Top is ReplyActivity && RadioService.Current!.Speaker is null);
        Touch(Talk, MotionEventActions.Down);
        Until(() => Interlocked.Read(ref heard) >= 640);
        Touch(Sending, MotionEventActions.Up);
        Until(() => !RadioService.Current!.Transmitting);
        // Holding volume-up transmits while it is down and stops when it is released.
        Phone.Run(() => Phone.VolumeUp(down: true));
        Until(() => RadioService.Current!.Transmitting);
        Phone.Run(() => Phone.VolumeUp(down: false));
        Until(() => !RadioService.Current!.Transmitting);
        // With the microphone permission gone, a press shows the unlock-the-phone message and does
        // not transmit.
        lock (Phone.Granted) Phone.Granted.Clear();
        Phone.Run(() => Phone.VolumeUp(down: true));
        Until(() => Shown("برای مجوز میکروفن، قفل گوشی را باز کنید و وارد اپ شوید"));
        Tap("بستن صفحه پاسخ");
        Until(() => Phone.Top is MainActivity);
    }

    [Fact]
    public void AutoReplyOpensTheReplyScreenOnTheLockedPhone()
    {
        using var other = Other();
        // Ticked before connecting, so the service starts with auto-reply on.
        Tap("باز شدن خودکار صفحه پاسخ روی قفل");
        ConnectToAlpha();
        Phone.Run(Phone.Home);
        Phone.Locked = true;
        OtherSpeaks(other);
        Until(() => Phone.Top is ReplyActivity && !Phone.Hidden);
    }

    [Fact]
    public void MaxVolumeHoldsWhilePlayingAndRestoresWhenUnticked()
    {
        static int Volume() => Phone.Audio.GetStreamVolume(Android.Media.Stream.VoiceCall);
        var before = Volume();
        using var other = Other();
        Tap("صدای دریافتی با بیشترین بلندی");
        ConnectToAlpha();
        OtherSpeaks(other);
        Until(() => Volume() == Android.Media.AudioManager.MaxVolume);
        // Unticking restores the earlier volume at once, since the check does not wait.
        Tap("صدای دریافتی با بیشترین بلندی");
        Assert.Equal(before, Volume());
    }
}

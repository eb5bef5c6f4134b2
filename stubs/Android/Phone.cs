// Stand-in of the phone, for running the app off Android: what the system keeps (screens,
// services, notifications, preferences, permissions, lock, audio files) and, as Main, the
// launcher, which opens the app's MainLauncher screen and takes the user's commands on standard
// input. Tests drive the app through the same members.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android;

public static class Phone
{
    public static readonly List<Activity> Screens = [];
    public static readonly Dictionary<Type, Service> Services = [];
    public static readonly ConcurrentDictionary<string, SharedPreferences> Settings = new();
    public static readonly HashSet<string> Granted = [];
    public static readonly NotificationManager Notifications = new();
    public static readonly AudioManager Audio = new();
    public static readonly PowerManager Power = new();
    public static readonly KeyguardManager Keyguard = new();
    /// <summary>Files of 16-bit PCM: what the microphone hears, and where the speaker's sound goes.</summary>
    public static string? Microphone, Speaker;
    public static long Played;
    public static bool Locked;
    /// <summary>The user went home: the top screen is paused and stopped.</summary>
    public static bool Hidden;

    public static Activity? Top => Screens.LastOrDefault();

    public static bool IsGranted(string permission)
    {
        lock (Granted) return Granted.Contains(permission);
    }

    /// <summary>Runs the action on the main thread and waits for it.</summary>
    public static void Run(Action action) => Looper.MainLooper.Run(action);

    public static void Home()
    {
        if (Hidden || Top is null) return;
        Top.Hide();
        Hidden = true;
    }

    /// <summary>Brings the top screen back, or launches the app's MainLauncher screen.</summary>
    public static void Open()
    {
        if (Top is null)
        {
            var launcher = typeof(Phone).Assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Activity.Launch(new Intent(new Application(), launcher));
        }
        else if (Hidden)
        {
            Hidden = false;
            Top.Show();
        }
    }

    /// <summary>The top screen's views, leaves only, in order; none while the user is home.</summary>
    public static List<View> Views()
    {
        var views = new List<View>();
        void Add(View view)
        {
            if (view is ViewGroup group) group.Children.ForEach(Add);
            else views.Add(view);
        }
        if (!Hidden && Top?.ContentView is { } root) Add(root);
        return views;
    }

    public static void Tap(View view)
    {
        if (view.Enabled) view.PerformClick();
    }

    public static void Touch(View view, MotionEventActions action) => view.DispatchTouchEvent(new MotionEvent(action));

    public static void VolumeUp(bool down)
    {
        if (Hidden || Top is null) return;
        if (down) Top.OnKeyDown(Keycode.VolumeUp, new KeyEvent(KeyEventActions.Down, Keycode.VolumeUp));
        else Top.OnKeyUp(Keycode.VolumeUp, new KeyEvent(KeyEventActions.Up, Keycode.VolumeUp));
    }

    /// <summary>Taps a notification, or with an index one of its actions.</summary>
    public static void TapNotification(int id, int? action = null)
    {
        var notification = Notifications.Posted[id];
        if (action is { } index) { notification.Actions[index].ActionIntent?.Send(); return; }
        notification.ContentIntent?.Send();
        if (notification.AutoCancel) Notifications.Cancel(id);
    }

    public static string Screen()
    {
        var text = new StringBuilder(Hidden || Top is null ? "(home screen)\n" : "");
        var views = Views();
        for (var i = 0; i < views.Count; i++)
        {
            var view = (TextView)views[i];
            text.AppendLine($"{i} {view.GetType().Name} «{view.Text}»{(view.Hint is null ? "" : $" ({view.Hint})")}"
                + (view.Enabled ? "" : " disabled") + (view is CompoundButton { Checked: true } ? " checked" : ""));
        }
        foreach (var (id, notification) in Notifications.Posted)
        {
            text.AppendLine($"notice {id}: {notification.Title} • {notification.Text}{(notification.Ongoing ? " (ongoing)" : "")}");
            for (var i = 0; i < notification.Actions.Count; i++) text.AppendLine($"  action {i}: {notification.Actions[i].Title}");
        }
        return text.AppendLine($"speaker: {Interlocked.Read(ref Played)} bytes played").ToString();
    }

    private static void Command(string[] words)
    {
        View View() => Views()[int.Parse(words[1])];
        switch (words[0])
        {
            case "type": ((TextView)View()).Text = words.Length > 2 ? words[2] : ""; break;
            case "tap": Tap(View()); break;
            case "press" or "release" when words[1] == "volume": VolumeUp(words[0] == "press"); break;
            case "press": Touch(View(), MotionEventActions.Down); break;
            case "release": Touch(View(), MotionEventActions.Up); break;
            case "notice": TapNotification(int.Parse(words[1]), words.Length > 2 ? int.Parse(words[2]) : null); break;
            case "lock": Locked = true; break;
            case "unlock": Locked = false; break;
            case "home": Home(); break;
            case "open": Open(); break;
            case "back": Top?.Finish(); break;
            case not "": Console.WriteLine("unknown command; README.md lists them"); break;
        }
    }

    /// <summary>Arguments: the microphone's PCM file and the speaker's, both optional.</summary>
    public static void Main(string[] args)
    {
        Microphone = args.ElementAtOrDefault(0);
        Speaker = args.ElementAtOrDefault(1);
        Run(Open);
        for (var line = ""; line is not null and not "quit"; line = Console.ReadLine()?.Trim())
        {
            try { Run(() => Command(line.Split(' ', 3))); }
            catch (Exception e) { Console.WriteLine(e.Message); }
            // Posted after what the command started, so it shows the result.
            Run(() => Console.Write(Screen()));
        }
    }
}

// Stand-in of Android.Views, Android.Widget and Android.Graphics for building and running the app
// off Android: not the real API. Views keep what is set on them and raise Click, Touch and
// CheckedChange when the launcher or a test acts on them; nothing is drawn.
using Android.Content;
using Android.Graphics;
using Android.Views;
#pragma warning disable CS9113 // the stand-in ignores what only the real API uses

namespace Android.Graphics
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color White => Rgb(255, 255, 255);
        public static Color LightGray => Rgb(211, 211, 211);
        public static Color Rgb(int red, int green, int blue) => new(255, (byte)red, (byte)green, (byte)blue);
    }
}

namespace Android.Graphics.Drawables
{
    public sealed class Icon;
}

namespace Android.Views
{
    public enum LayoutDirection { Ltr, Rtl }
    [Flags] public enum GravityFlags { Center = 17 }
    [Flags] public enum WindowManagerFlags { ShowWhenLocked = 0x80000, TurnScreenOn = 0x200000 }
    public enum MotionEventActions { Down, Up, Move, Cancel }
    public enum KeyEventActions { Down, Up }
    public enum Keycode { VolumeUp = 24, VolumeDown = 25 }

    public sealed class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
    }

    public sealed class MotionEvent(MotionEventActions action)
    {
        public MotionEventActions Action => action;
    }

    public sealed class KeyEvent(KeyEventActions action, Keycode code)
    {
        /// <summary>
        /// RepeatCount stays 0 unless it is set, whereas Android counts the auto-repeats of a held
        /// key.
        /// </summary>
        public int RepeatCount { get; init; }
    }

    public class View
    {
        public View(Context context) { }
        public bool Enabled { get; set; } = true;
        public LayoutDirection LayoutDirection { get; set; }
        public Color Background { get; private set; }
        public event EventHandler? Click;
        public event EventHandler<TouchEventArgs>? Touch;

        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetBackgroundColor(Color color) => Background = color;

        public virtual bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click is not null;
        }

        /// <summary>As on Android, a disabled view's touch listener is not called.</summary>
        public bool DispatchTouchEvent(MotionEvent e)
        {
            var args = new TouchEventArgs(e);
            if (Enabled) Touch?.Invoke(this, args);
            return args.Handled;
        }

        public sealed class TouchEventArgs(MotionEvent e) : EventArgs
        {
            public MotionEvent? Event => e;
            public bool Handled { get; set; }
        }
    }

    public class ViewGroup(Context context) : View(context)
    {
        public readonly List<View> Children = [];
        public void AddView(View child) => Children.Add(child);
        /// <summary>
        /// The layout parameters are dropped, so sizes such as a fixed height are not kept. Android
        /// stores them on the child.
        /// </summary>
        public void AddView(View child, LayoutParams parameters) => Children.Add(child);
        public void RemoveAllViews() => Children.Clear();

        public class LayoutParams(int width, int height)
        {
            public const int MatchParent = -1, WrapContent = -2;
        }
    }
}

namespace Android.Widget
{
    public enum Orientation { Horizontal, Vertical }

    public sealed class LinearLayout(Context context) : ViewGroup(context)
    {
        public Orientation Orientation { get; set; }
        public GravityFlags Gravity { get; private set; }
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        public new sealed class LayoutParams(int width, int height) : ViewGroup.LayoutParams(width, height)
        {
            public int TopMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    public class TextView(Context context) : View(context)
    {
        public string? Text { get; set; }
        public string? Hint { get; set; }
        public float TextSize { get; set; }
        public GravityFlags Gravity { get; set; }
        public Color TextColor { get; private set; }
        public void SetTextColor(Color color) => TextColor = color;
    }

    public class Button(Context context) : TextView(context);

    public sealed class EditText(Context context) : TextView(context);

    public class CompoundButton(Context context) : Button(context)
    {
        private bool isChecked;
        public event EventHandler<CheckedChangeEventArgs>? CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }

        public sealed class CheckedChangeEventArgs(bool isChecked) : EventArgs
        {
            public bool IsChecked => isChecked;
        }
    }

    public sealed class CheckBox(Context context) : CompoundButton(context);
}

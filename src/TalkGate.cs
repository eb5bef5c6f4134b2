/*
 * Tracks push-to-talk state: held is set by Press, and Transmitting is set once the server grants
 * this client the floor while held and visible. ObserveFloor turns each floor report into start,
 * stop and release decisions.
 */
namespace Bisim;

public sealed class TalkGate
{
    private bool held;

    public bool Transmitting { get; private set; }

    public bool Press(bool visible)
    {
        if (!visible || held) return false;
        held = true;
        return true;
    }

    public bool Cancel()
    {
        var active = held || Transmitting;
        held = Transmitting = false;
        return active;
    }

    public (bool StartCapture, bool StopCapture, bool Release) ObserveFloor(bool mine, bool visible)
    {
        // Floor granted but the button is no longer held or the UI is hidden, so the floor is
        // handed back.
        if (mine && (!held || !visible))
        {
            var wasTransmitting = Transmitting;
            Cancel();
            return (false, wasTransmitting, true);
        }
        if (mine)
        {
            var starting = !Transmitting;
            Transmitting = true;
            return (starting, false, false);
        }
        var stopping = Transmitting;
        if (stopping) Cancel();
        return (false, stopping, false);
    }
}

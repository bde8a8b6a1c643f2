/*
 * Debounces a polled activity signal into commands: Update returns "start" after 1.2 seconds of
 * continuous activity and "stop" after 3 seconds without it, otherwise null. ManualStart makes
 * Update inert, and ManualStop suppresses automatic starts until 3 quiet seconds pass.
 */
namespace BuddyCallScribe.Core;

public sealed class CallLifecycle
{
    public enum Phase { Idle, Candidate, Automatic, Manual, Ending, Suppressed }
    public Phase State { get; private set; } = Phase.Idle;
    private double since;

    public string? Update(bool active, bool enabled, double now)
    {
        // Manual mode ignores both activity and the enabled flag until ManualStop.
        if (State == Phase.Manual) return null;
        if (!enabled)
        {
            var wasActive = State is Phase.Automatic or Phase.Ending;
            State = Phase.Idle;
            // Disabling emits "stop" only if an automatic recording was running; a candidate is
            // dropped silently.
            return wasActive ? "stop" : null;
        }
        switch (State)
        {
            case Phase.Idle: if (active) { State = Phase.Candidate; since = now; } break;
            case Phase.Candidate:
                if (!active) State = Phase.Idle;
                else if (now - since >= 1.2) { State = Phase.Automatic; return "start"; }
                break;
            case Phase.Automatic: if (!active) { State = Phase.Ending; since = now; } break;
            case Phase.Ending:
                if (active) State = Phase.Automatic;
                else if (now - since >= 3) { State = Phase.Idle; return "stop"; }
                break;
            case Phase.Suppressed:
                // Each active poll restarts the quiet timer, so suppression ends only after 3
                // seconds with the signal off.
                if (active) since = now;
                else if (now - since >= 3) State = Phase.Idle;
                break;
        }
        return null;
    }

    public void ManualStart() => State = Phase.Manual;
    public void ManualStop(double now) { State = Phase.Suppressed; since = now; }
}

namespace PrideBex.Launcher.Core;

/// <summary>
/// The frame-rate cap chosen in the launcher, stored in the settings; the choices cycle.
/// </summary>
public static class FpsSetting
{
    public static readonly int[] Choices = [100, 144, 165, 240];
    public const int Default = 100;

    /// <summary>
    /// A missing, unparsable or unlisted stored value reads as Default (100).
    /// </summary>
    public static int Current =>
        int.TryParse(Settings.Get("max_fps"), out var v) && Choices.Contains(v) ? v : Default;

    /// <summary>Records the next choice and returns it. A value this launcher doesn't know starts the cycle
    /// over instead of stalling it.</summary>
    public static int Next()
    {
        // 240 wraps to 100; an unknown value gives IndexOf -1, so the next choice is Choices[0].
        var next = Choices[(Array.IndexOf(Choices, Current) + 1) % Choices.Length];
        Settings.Set("max_fps", next.ToString());
        return next;
    }
}

using System;
using System.Collections.Generic;

namespace ZalraRia.Saga.Powers
{
// Pure decision logic of the radial power wheel, fed with game state by
// the client.

/// <summary>
/// Lifecycle event a wheel session reports for one frame.
/// </summary>
public readonly struct PowerWheelResult
{
    public PowerWheelResult(
        PowerWheelSignal signal,
        int? index)
    {
        Signal = signal;
        Index = index;
    }

    public PowerWheelSignal Signal { get; }
    public int? Index { get; }
}

/// <summary>
/// Decisions the wheel client feeds with state it reads from the game, as
/// pure functions of the inputs.
/// </summary>
public static class PowerWheelRules
{
    /// <summary>
    /// The wheel shows only while powers are active, they are not all
    /// activated together, at least one power is attuned, and its control
    /// is bound.
    /// </summary>
    public static bool Shows(
        bool powersActive,
        bool activateAll,
        int attuned,
        bool controlBound)
    {
        // All four conditions must hold; zero attuned powers hides the wheel even when everything
        // else allows it.
        return powersActive && !activateAll && attuned > 0 && controlBound;
    }

    /// <summary>
    /// The powers one confirm activates, in the server's activation order.
    ///
    /// <c>newestFirst</c> is the activation group, newest first. With
    /// <c>activateAll</c>, or when the group holds a single power, the
    /// whole group is returned. Otherwise only the selected power is; a
    /// selection the group does not contain falls back to the newest power.
    /// </summary>
    public static IReadOnlyList<string> ActivationOrder(
        bool activateAll,
        string selected,
        IReadOnlyList<string> newestFirst)
    {
        // Null and empty groups both yield an empty result rather than an exception.
        if (newestFirst == null || newestFirst.Count == 0)
        {
            return Array.Empty<string>();
        }
        if (activateAll || newestFirst.Count == 1)
        {
            // Returns a copy, so later changes to the caller's list do not alter the result.
            return Copy(newestFirst);
        }
        if (!string.IsNullOrEmpty(selected))
        {
            for (var i = 0; i < newestFirst.Count; i++)
            {
                // Matching ignores case, but the name returned is the group's own spelling.
                if (string.Equals(
                    newestFirst[i],
                    selected,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return new[] { newestFirst[i] };
                }
            }
        }
        return new[] { newestFirst[0] };
    }

    private static string[] Copy(IReadOnlyList<string> names)
    {
        var result = new string[names.Count];
        for (var i = 0; i < names.Count; i++)
        {
            result[i] = names[i];
        }
        return result;
    }
}

/// <summary>
/// Key naming for the wheel's control. Candidates hold bare key names only.
/// </summary>
public static class PowerWheelKeys
{
    /// <summary>
    /// Bare key names tried in order; the first not already taken is used.
    /// </summary>
    public static readonly string[] Candidates = new[]
    {
        "F6", "F7", "F9", "F10", "F11"
    };

    /// <summary>
    /// The key a chord presses, for comparing bindings irrespective of
    /// any modifier. A <c>&lt;Keyboard&gt;/</c> prefix is dropped.
    /// </summary>
    public static string MainKey(string chord)
    {
        // Null, blank and "None" all mean no key and yield an empty string.
        var trimmed = (chord ?? "").Trim();
        if (trimmed.Length == 0 ||
            trimmed.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        // Only the part before the first '+' counts, so "F6+Shift" yields "F6".
        var plus = trimmed.IndexOf('+');
        var key = (plus < 0 ? trimmed : trimmed.Substring(0, plus)).Trim();
        const string prefix = "<Keyboard>/";
        if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            key = key.Substring(prefix.Length);
        }
        return key;
    }

    /// <summary>
    /// The first candidate no given chord presses, by main key.
    /// </summary>
    public static string FirstFree(IEnumerable<string> occupied)
    {
        // Case-insensitive, so "f6" taken blocks the candidate "F6".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (occupied != null)
        {
            foreach (var chord in occupied)
            {
                var key = MainKey(chord);
                if (key.Length > 0)
                {
                    taken.Add(key);
                }
            }
        }
        foreach (var key in Candidates)
        {
            if (!taken.Contains(key))
            {
                return key;
            }
        }
        // Every candidate is taken, so an empty string means no free key.
        return "";
    }
}

/// <summary>
/// Aiming rules of the radial wheel: the highlight follows the direction
/// the pointer points in.
/// </summary>
public static class PowerWheelAim
{
    /// <summary>
    /// Points inside this radius of the wheel's center select nothing.
    /// </summary>
    public const double Deadzone = 0.35;

    /// <summary>
    /// The wedge an offset from the wheel's center points to, or null
    /// inside the deadzone or for an invalid input. The wedges split a
    /// full turn evenly.
    /// </summary>
    public static int? Wedge(
        int count,
        double x,
        double y,
        double deadzone = Deadzone)
    {
        if (count <= 0 ||
            deadzone < 0d ||
            double.IsNaN(x) || double.IsNaN(y) ||
            double.IsInfinity(x) || double.IsInfinity(y))
        {
            return null;
        }
        if (x * x + y * y < deadzone * deadzone)
        {
            return null;
        }
        // Atan2(x, y) with swapped arguments measures the angle clockwise from straight up,
        // matching the card order in PowerWheelLayout. This holds if y grows upward; the layout
        // plane's y grows downward.
        var angle = Math.Atan2(x, y);
        if (angle < 0d)
        {
            angle += 2d * Math.PI;
        }
        // With 4 wedges each spans 90 degrees, centred on its card; pointing right, angle pi/2, gives wedge 1.
        var index = (int)Math.Floor(angle / ((2d * Math.PI) / count) + 0.5d) % count;
        // The modulo wraps the half wedge left of straight up to wedge 0, so the index is already 0
        // to count - 1 and the clamps below leave it as it is.
        if (index < 0)
        {
            index = 0;
        }
        if (index >= count)
        {
            index = count - 1;
        }
        return index;
    }

    /// <summary>
    /// Moves the highlight one card forward
    /// (<paramref name="direction"/> &gt; 0) or back, wrapping at both
    /// ends; with nothing highlighted the first step forward lands on the
    /// first card and the first step back on the last.
    /// </summary>
    public static int Step(int? current, int count, int direction)
    {
        if (count <= 0 || direction == 0)
        {
            // With nothing to step through, or no direction, the highlight stays, and null becomes
            // 0.
            return current ?? 0;
        }
        if (current == null)
        {
            return direction > 0 ? 0 : count - 1;
        }
        var next = current.Value + (direction > 0 ? 1 : -1);
        if (next < 0)
        {
            next = count - 1;
        }
        if (next >= count)
        {
            next = 0;
        }
        return next;
    }
}

/// <summary>
/// Per-frame state machine: Idle until held, then Open until a commit or cancel. Closing while the
/// hold is still down moves to Wait.
/// </summary>
public sealed class PowerWheelSession
{
    private Phase phase = Phase.Idle;
    private int? highlight;

    /// <summary>
    /// Whether the wheel is open.
    /// </summary>
    public bool IsOpen => phase == Phase.Open;

    /// <summary>
    /// The highlighted wedge while the wheel is open.
    /// </summary>
    public int? Highlight => highlight;

    /// <summary>
    /// Abandons whatever the session was doing.
    /// </summary>
    public void Reset()
    {
        phase = Phase.Idle;
        highlight = null;
    }

    /// <summary>
    /// Advances one frame. <paramref name="allowed"/> says the wheel may
    /// be open at all this frame.
    /// </summary>
    /// <remarks>
    /// A hold that is still down after the wheel closed waits for a full
    /// release before the wheel may open again.
    /// </remarks>
    public PowerWheelResult Tick(
        bool allowed,
        bool held,
        bool cancel,
        bool confirm,
        int? aim)
    {
        // Wait ignores every other input, including a lost permission, until the hold is released.
        if (phase == Phase.Wait)
        {
            if (!held)
            {
                phase = Phase.Idle;
            }
            return new PowerWheelResult(PowerWheelSignal.None, null);
        }

        if (!allowed)
        {
            // Losing permission abandons the wheel; an open wheel reports
            // one cancel.
            var wasOpen = phase == Phase.Open;
            highlight = null;
            phase = held ? Phase.Wait : Phase.Idle;
            return new PowerWheelResult(
                wasOpen
                    ? PowerWheelSignal.Cancel
                    : PowerWheelSignal.None,
                null);
        }

        // The opening frame only reports Opened; cancel, confirm and aim are not looked at until
        // the next frame.
        if (phase == Phase.Idle)
        {
            if (!held)
            {
                return new PowerWheelResult(
                    PowerWheelSignal.None,
                    null);
            }
            phase = Phase.Open;
            highlight = null;
            return new PowerWheelResult(
                PowerWheelSignal.Opened,
                null);
        }

        // Cancel takes priority over confirm in the same frame.
        if (cancel)
        {
            highlight = null;
            phase = held ? Phase.Wait : Phase.Idle;
            return new PowerWheelResult(
                PowerWheelSignal.Cancel,
                null);
        }

        highlight = aim;
        // A confirm with no aimed wedge does nothing, and the wheel stays open.
        if (confirm && aim.HasValue)
        {
            var index = aim.Value;
            highlight = null;
            phase = held ? Phase.Wait : Phase.Idle;
            return new PowerWheelResult(
                PowerWheelSignal.Commit,
                index);
        }

        if (held)
        {
            return new PowerWheelResult(
                PowerWheelSignal.None,
                aim);
        }
        // Releasing with a pointed card commits that card; releasing
        // without one cancels.
        var final = aim;
        highlight = null;
        phase = Phase.Idle;
        return new PowerWheelResult(
            final.HasValue
                ? PowerWheelSignal.Commit
                : PowerWheelSignal.Cancel,
            final);
    }

    private enum Phase
    {
        Idle,
        Open,
        Wait
    }
}

/// <summary>
/// Ownership of game inputs between gameplay and the wheel.
/// </summary>
public static class PowerWheelCapture
{
    /// <summary>
    /// Gamepad buttons routed to the wheel.
    /// </summary>
    public static readonly string[] RoutedButtons = new[]
    {
        "JoyUse", "JoyBuildMenu", "JoyGP", "JoyDodge", "JoyJump",
        "JoyHotbarUse", "JoyHotbarLeft", "JoyHotbarRight",
        "JoyCamZoomIn", "JoyCamZoomOut",
        "JoyMiniMapZoomIn", "JoyMiniMapZoomOut"
    };

    /// <summary>
    /// D-pad buttons the wheel reads.
    /// </summary>
    public static readonly string[] DPadButtons = new[]
    {
        "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight"
    };

    /// <summary>
    /// The wheel owns input while it is open, and for the rest of the
    /// frame in which it claimed input.
    /// </summary>
    public static bool BlocksGame(
        bool open,
        int claimedFrame,
        int frame)
    {
        // A negative claimedFrame means nothing was claimed, so it can never match the current
        // frame.
        return open || (claimedFrame >= 0 && claimedFrame == frame);
    }
}

/// <summary>
/// One axis-aligned rectangle on the layout plane, in pixels with the
/// origin at the top-left. Negative sizes are clamped to zero.
/// </summary>
public readonly struct WheelBox
{
    public WheelBox(double x, double y, double width, double height)
    {
        X = x;
        Y = y;
        Width = width < 0d ? 0d : width;
        Height = height < 0d ? 0d : height;
    }

    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    public double CenterX => X + (Width * 0.5d);
    public double CenterY => Y + (Height * 0.5d);

    /// <summary>
    /// Whether the two leave less than <paramref name="gap"/> of empty
    /// space between them, where <paramref name="gap"/> is never negative.
    /// </summary>
    public bool Hits(WheelBox other, double gap)
    {
        if (gap < 0d)
        {
            gap = 0d;
        }
        // Strict comparisons: boxes exactly gap apart do not hit.
        return X < other.X + other.Width + gap &&
               other.X < X + Width + gap &&
               Y < other.Y + other.Height + gap &&
               other.Y < Y + Height + gap;
    }
}

/// <summary>
/// Geometry of the radial wheel: one card per entry around a central
/// guide, in a square panel.
/// </summary>
public static class PowerWheelLayout
{
    public const double CardWidth = 156;
    public const double CardHeight = 52;
    public const double CenterWidth = 240;
    public const double CenterHeight = 72;
    public const double Gap = 12;

    /// <summary>
    /// Arranges <paramref name="count"/> cards evenly around a center,
    /// deterministically.
    /// </summary>
    /// <remarks>
    /// The radius is the smallest one found by bisection at which every
    /// card keeps <see cref="Gap"/> from the other cards and from the
    /// center and stays inside the panel.
    /// </remarks>
    public static void Arrange(
        int count,
        out WheelBox panel,
        WheelBox[] cards,
        out WheelBox center)
    {
        panel = default;
        center = default;
        if (cards == null)
        {
            throw new System.ArgumentNullException(nameof(cards));
        }
        if (count < 0 || count > cards.Length)
        {
            throw new System.ArgumentOutOfRangeException(nameof(count));
        }

        var radius = 0d;
        if (count > 0)
        {
            // Bisect between a radius too small and one that is clear.
            var lo = 0d;
            // Starting upper bound for the bisection, assumed clear for any count. Clear is never
            // called on it, so if it is not clear the result is this bound.
            var hi = Math.Max(CardWidth, CardHeight) +
                     CenterWidth + Gap;
            // 24 halvings bring the interval below a thousandth of a pixel. The result is always
            // the clear side, hi.
            for (var step = 0; step < 24; step++)
            {
                var middle = (lo + hi) * 0.5d;
                if (Clear(count, middle))
                {
                    hi = middle;
                }
                else
                {
                    lo = middle;
                }
            }
            radius = hi;
        }

        // Wide enough for the ring and for the center with a gap around it.
        var side = Math.Max(
            (radius + (Math.Max(CardWidth, CardHeight) * 0.5d) + Gap) * 2d,
            CenterWidth + (Gap * 2d));
        side = Math.Max(side, 96d);
        panel = new WheelBox(0d, 0d, side, side);
        center = new WheelBox(
            (side - CenterWidth) * 0.5d,
            (side - CenterHeight) * 0.5d,
            CenterWidth,
            CenterHeight);

        for (var i = 0; i < count; i++)
        {
            // One full turn like a clock face, first card straight up.
            var angle = count == 0
                ? 0d
                : (2d * Math.PI * i) / count;
            var centerX = panel.CenterX + (Math.Sin(angle) * radius);
            var centerY = panel.CenterY - (Math.Cos(angle) * radius);
            cards[i] = new WheelBox(
                centerX - (CardWidth * 0.5d),
                centerY - (CardHeight * 0.5d),
                CardWidth,
                CardHeight);
        }
    }

    /// <summary>
    /// Whether the ring at <paramref name="radius"/> is clear: no two cards
    /// within <see cref="Gap"/> of each other, no card within it of the
    /// center, and nothing outside the panel.
    /// </summary>
    private static bool Clear(int count, double radius)
    {
        var placed = new WheelBox[count];
        // Sizes the panel by the center's longer side, not its width as in Arrange. Both are 240
        // here, so the two agree.
        var side = Math.Max(
            (radius + (Math.Max(CardWidth, CardHeight) * 0.5d) + Gap) * 2d,
            Math.Max(CenterWidth, CenterHeight) + (Gap * 2d));
        var centerBox = new WheelBox(
            (side - CenterWidth) * 0.5d,
            (side - CenterHeight) * 0.5d,
            CenterWidth,
            CenterHeight);
        for (var i = 0; i < count; i++)
        {
            var angle = (2d * Math.PI * i) / count;
            var x = (side * 0.5d) + (Math.Sin(angle) * radius) -
                    (CardWidth * 0.5d);
            var y = (side * 0.5d) - (Math.Cos(angle) * radius) -
                    (CardHeight * 0.5d);
            var box = new WheelBox(x, y, CardWidth, CardHeight);
            if (box.Hits(centerBox, Gap))
            {
                return false;
            }
            for (var j = 0; j < i; j++)
            {
                if (box.Hits(placed[j], Gap))
                {
                    return false;
                }
            }
            if (x < 0d || y < 0d ||
                x + CardWidth > side ||
                y + CardHeight > side)
            {
                return false;
            }
            placed[i] = box;
        }
        return true;
    }
}
}

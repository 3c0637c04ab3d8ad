using System;

namespace ScoutExpressions;

internal static class WheelGeometry
{
    /// <summary>
    /// Returns -1 inside the dead zone (boundary included) and for sectors at or beyond `count`.
    /// </summary>
    internal static int Hit(float x, float y, float deadZone, int count)
    {
        if (x * x + y * y <= deadZone * deadZone) return -1;
        // Eight sectors clockwise from the top; the half-sector offset centres the first one on 12 o'clock.
        int index = (int)Math.Floor(Math.Atan2(x, y) * 4 / Math.PI + 0.5 + 8) % 8;
        return index < count ? index : -1;
    }
}

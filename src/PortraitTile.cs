/*
 * Turns a square camera capture of a scout portrait into a 256-pixel icon shaped to one of eight
 * wheel slots. Compose derives per-pixel alpha from two captures taken over different backdrops,
 * or keys out the backdrop colour when the backdrops are too alike. While doing so it tracks the
 * foreground bounds, the area and a hash of the kept pixels. It then binary-searches the largest
 * scale at which the bounds fit the slot, and box-filters the capture into the icon pixels that
 * lie inside the slot shape.
 */
using System;
using UnityEngine;

namespace ScoutExpressions;

internal static class PortraitTile
{
    internal const int CaptureSize = 512;
    internal const int IconSize = 256;
    // PEAK renders every slot as a 180-unit square whose centre is 177 units from the
    // wheel centre.
    private const double SlotRadius = 177;
    private const double TileWidth = 180;
    private static readonly double HalfAngleTangent = Math.Tan(21.25 * Math.PI / 180);

    /// <summary>
    /// The slot angle is slot × 45°. For slot 0, tile point (0, 0) has along 177 and is inside,
    /// while (0, −70) has along 107, below 115, and is outside.
    /// </summary>
    internal static bool InsideSlot(double x, double y, int slot)
    {
        double angle = slot * Math.PI / 4;
        return InsideSlot(x, y, Math.Sin(angle), Math.Cos(angle));
    }

    /// <summary>
    /// along is the point's distance from the wheel centre along the slot's radial axis, and across
    /// is its perpendicular offset. The point must lie in the 115–246 ring and inside the wedge set
    /// by HalfAngleTangent.
    /// </summary>
    private static bool InsideSlot(double x, double y, double sin, double cos)
    {
        double along = SlotRadius + x * sin + y * cos;
        double across = x * cos - y * sin;
        double distance = along * along + across * across;
        return distance >= 115 * 115 && distance <= 246 * 246 && Math.Abs(across) < along * HalfAngleTangent;
    }

    /// <summary>
    /// Ranges from 0 to 765 and ignores alpha.
    /// </summary>
    private static int Brightness(Color32 pixel) => pixel.r + pixel.g + pixel.b;

    // Use the second darkest corner.
    private static Color32 Corner(Color32[] pixels)
    {
        // These are the two ends of the first row and of the last row. Skipping the darkest corner
        // means one unusually dark corner does not set the backdrop.
        Color32[] corners = { pixels[0], pixels[CaptureSize - 1], pixels[pixels.Length - CaptureSize], pixels[pixels.Length - 1] };
        Array.Sort(corners, (a, b) => Brightness(a).CompareTo(Brightness(b)));
        return corners[1];
    }

    /// <summary>
    /// Solves observed = (alpha·fg + (255 − alpha)·backdrop) / 255 for fg. Example: 150 over
    /// backdrop 100 at alpha 128 gives (38250 − 12700) / 128 = 199.
    /// </summary>
    private static byte Unmix(byte channel, byte backdrop, int alpha) =>
        (byte)Math.Max(0, Math.Min(255, (255 * channel - (255 - alpha) * backdrop) / alpha));

    // `whitePass` must have been rendered by the same camera. Where the two backdrops differ
    // enough, recover both alpha and the foreground colour from the two passes.
    internal static Color32[] Compose(Color32[] pixels, Color32[] whitePass, int slot, out ulong fingerprint)
    {
        if (pixels.Length != CaptureSize * CaptureSize || whitePass.Length != pixels.Length)
            throw new ArgumentException("Unexpected camera tile size.");

        // pixels is the dark pass and whitePass the light one. Unless the light backdrop is
        // brighter by more than 96, colour keying is used instead.
        Color32 blackBackdrop = Corner(pixels);
        Color32 whiteBackdrop = Corner(whitePass);
        int backdropDifference = Brightness(whiteBackdrop) - Brightness(blackBackdrop);
        int minX = CaptureSize, maxX = -1, minY = CaptureSize, maxY = -1, area = 0;
        // A 64-bit FNV-1a-style hash over each kept pixel's index and RGB.
        fingerprint = 14695981039346656037UL;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 pixel = pixels[i];
            if (backdropDifference > 96)
            {
                // An opaque pixel looks the same in both passes and gets alpha 255. Example: with
                // a difference of 600, exposedAlpha 150 gives 255 − 63 = 192.
                int exposedAlpha = Brightness(whitePass[i]) - Brightness(pixel);
                int alpha = Math.Max(0, Math.Min(255, 255 - 255 * exposedAlpha / backdropDifference));
                // Dropping alpha below 12 also keeps Unmix from dividing by a tiny alpha.
                if (alpha < 12) { pixels[i] = default; continue; }
                pixel = new Color32(Unmix(pixel.r, blackBackdrop.r, alpha), Unmix(pixel.g, blackBackdrop.g, alpha),
                    Unmix(pixel.b, blackBackdrop.b, alpha), (byte)alpha);
            }
            else
            {
                // Keying: pixels within 4 of the backdrop in every channel are cleared, and all
                // others become opaque.
                if (Math.Abs(pixel.r - blackBackdrop.r) <= 4 && Math.Abs(pixel.g - blackBackdrop.g) <= 4 &&
                    Math.Abs(pixel.b - blackBackdrop.b) <= 4 && Math.Abs(pixel.a - blackBackdrop.a) <= 4)
                { pixels[i] = default; continue; }
                pixel.a = 255;
            }
            // pixels is overwritten in place, so the caller's array holds the cleaned capture
            // afterwards.
            pixels[i] = pixel;

            int x = i % CaptureSize, y = i / CaptureSize;
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            area++;
            fingerprint = (fingerprint ^ ((uint)i + ((uint)pixel.r << 16) + ((uint)pixel.g << 8) + pixel.b)) * 1099511628211UL;
        }
        // For 512 × 512 the capture must keep between 2,621 and 246,415 pixels.
        if (area < CaptureSize * CaptureSize / 100 || area > CaptureSize * CaptureSize * 0.94)
            throw new InvalidOperationException($"Portrait slot {slot}: {area}/{pixels.Length} foreground pixels; " +
                $"backdrops ({blackBackdrop.r},{blackBackdrop.g},{blackBackdrop.b},{blackBackdrop.a}) and ({whiteBackdrop.r},{whiteBackdrop.g},{whiteBackdrop.b},{whiteBackdrop.a}).");

        // Drops the lowest-index 30% of the box's rows, which the sampling clamps below also
        // exclude. Example: rows 100–399 make minY 190.
        minY += (maxY - minY + 1) * 30 / 100;
        double boundsWidth = maxX - minX + 1, boundsHeight = maxY - minY + 1;
        // high lets the larger side fit 178 tile units, and 12 halvings narrow the range to 1/4096
        // of that. The nine tested points are the corners, edge midpoints and centre of the scaled
        // box. low ends as the largest scale that fit.
        double low = 0, high = (TileWidth - 2) / Math.Max(boundsWidth, boundsHeight);
        for (int step = 0; step < 12; step++)
        {
            double scale = (low + high) / 2;
            double halfWidth = scale * boundsWidth / 2, halfHeight = scale * boundsHeight / 2;
            bool insideAllCorners = true;
            for (int vertical = -1; vertical <= 1 && insideAllCorners; vertical++)
            for (int horizontal = -1; horizontal <= 1 && insideAllCorners; horizontal++)
                insideAllCorners = InsideSlot(halfWidth * horizontal, halfHeight * vertical, slot);
            if (insideAllCorners) low = scale; else high = scale;
        }

        Color32[] icon = new Color32[IconSize * IconSize];
        double angle = slot * Math.PI / 4;
        double sin = Math.Sin(angle), cos = Math.Cos(angle);
        // One icon pixel covers this many source pixels, never fewer than 1. Example: low 0.5
        // gives 180 / 128 = 1.40625.
        double footprint = Math.Max(1, TileWidth / (IconSize * low));
        for (int outY = 0; outY < IconSize; outY++)
        for (int outX = 0; outX < IconSize; outX++)
        {
            // Icon pixel centre in tile units, within ±90. Pixels outside the slot stay
            // transparent.
            double x = ((outX + 0.5) / IconSize - 0.5) * TileWidth;
            double y = ((outY + 0.5) / IconSize - 0.5) * TileWidth;
            if (!InsideSlot(x, y, sin, cos)) continue;

            // Dividing tile units by the scale converts them to source pixels, measured from the
            // box centre.
            double centreX = minX + boundsWidth / 2 + x / low;
            double centreY = minY + boundsHeight / 2 + y / low;
            double left = centreX - footprint / 2, bottom = centreY - footprint / 2;
            double right = centreX + footprint / 2, top = centreY + footprint / 2;
            int firstX = Math.Max(minX, (int)Math.Floor(left));
            int lastX = Math.Min(maxX, (int)Math.Ceiling(right) - 1);
            int firstY = Math.Max(minY, (int)Math.Floor(bottom));
            int lastY = Math.Min(maxY, (int)Math.Ceiling(top) - 1);
            double totalWeight = 0, red = 0, green = 0, blue = 0;
            for (int sourceY = firstY; sourceY <= lastY; sourceY++)
            {
                double verticalCoverage = Math.Min(top, sourceY + 1d) - Math.Max(bottom, sourceY);
                for (int sourceX = firstX; sourceX <= lastX; sourceX++)
                {
                    Color32 source = pixels[sourceY * CaptureSize + sourceX];
                    // The weight is covered area times alpha, so the colour is an alpha-weighted
                    // average and clear pixels add no colour.
                    double weight = verticalCoverage * (Math.Min(right, sourceX + 1d) - Math.Max(left, sourceX)) * source.a;
                    totalWeight += weight;
                    red += weight * source.r; green += weight * source.g; blue += weight * source.b;
                }
            }
            // Footprint area that falls outside the bounds counts as transparent in the alpha.
            if (totalWeight > 0)
                icon[outY * IconSize + outX] = new((byte)Math.Round(red / totalWeight), (byte)Math.Round(green / totalWeight),
                    (byte)Math.Round(blue / totalWeight), (byte)Math.Min(255, Math.Round(totalWeight / (footprint * footprint))));
        }
        return icon;
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace AspisGuard.UI
{
    /// <summary>Line-drawn icons on a 24x24 grid, scaled to fit the given bounds.</summary>
    public static class IconPainter
    {
        /// <summary>
        /// An icon of None or empty bounds draws nothing. Icons with no case below also draw
        /// nothing.
        /// </summary>
        public static void Draw(Graphics g, AspisIcon icon, RectangleF bounds, Color color, float stroke)
        {
            if (icon == AspisIcon.None || bounds.Width <= 0 || bounds.Height <= 0) return;
            // The scale comes from the shorter side so icons stay square. For example, 18x18
            // bounds give s = 0.75.
            float s = Math.Min(bounds.Width, bounds.Height) / 24f;
            // Centres the square on the longer axis. For example, 40x20 bounds give s ≈ 0.833, and
            // the 20-wide square starts 10 px in.
            float ox = bounds.X + (bounds.Width - 24f * s) / 2f;
            float oy = bounds.Y + (bounds.Height - 24f * s) / 2f;
            // p and r map grid units to device coordinates.
            Func<float, float, PointF> p = (x, y) => new PointF(ox + x * s, oy + y * s);
            Func<float, float, float, float, RectangleF> r = (x, y, w, h) => new RectangleF(ox + x * s, oy + y * s, w * s, h * s);
            // The caller's smoothing mode is restored at the end.
            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The stroke is not scaled by s, so lines keep the same thickness at every icon size.
            using (Pen pen = new Pen(color, stroke))
            {
                // Round caps turn the 0.1-unit line in Warning into a visible dot.
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                switch (icon)
                {
                    case AspisIcon.Shield:
                    case AspisIcon.ShieldCheck:
                        using (GraphicsPath shield = new GraphicsPath())
                        {
                            shield.AddLine(p(12, 2.5f), p(20, 5.5f));
                            shield.AddLine(p(20, 5.5f), p(20, 11));
                            shield.AddBezier(p(20, 11), p(20, 16), p(16.5f, 19.5f), p(12, 21.5f));
                            shield.AddBezier(p(12, 21.5f), p(7.5f, 19.5f), p(4, 16), p(4, 11));
                            shield.AddLine(p(4, 11), p(4, 5.5f));
                            shield.CloseFigure();
                            g.DrawPath(pen, shield);
                        }
                        if (icon == AspisIcon.ShieldCheck) g.DrawLines(pen, new[] { p(8.5f, 12), p(11, 14.5f), p(15.5f, 9.5f) });
                        break;
                    case AspisIcon.Dashboard:
                        // Tiles land at (4,4), (13,4), (4,13) and (13,13), each 7 units wide with
                        // a 2-unit gap.
                        for (int i = 0; i < 4; i++)
                            using (GraphicsPath tile = Theme.RoundedPath(r(i % 2 == 0 ? 4 : 13, i < 2 ? 4 : 13, 7, 7), 1.5f * s)) g.DrawPath(pen, tile);
                        break;
                    case AspisIcon.Scan:
                        g.DrawEllipse(pen, r(4, 4, 12, 12));
                        g.DrawLine(pen, p(14.5f, 14.5f), p(20, 20));
                        break;
                    case AspisIcon.Cleaner:
                        g.DrawLine(pen, p(19, 3), p(12.5f, 10.5f));
                        g.DrawPolygon(pen, new[] { p(9.5f, 9.5f), p(15, 14), p(12, 21), p(4, 17.5f) });
                        g.DrawLine(pen, p(8, 18.5f), p(10.5f, 15.5f));
                        break;
                    case AspisIcon.Speed:
                        g.DrawPolygon(pen, new[] { p(13, 2.5f), p(5, 13.5f), p(11.5f, 13.5f), p(10.5f, 21.5f), p(19, 10.5f), p(12.5f, 10.5f) });
                        break;
                    case AspisIcon.Lock:
                        using (GraphicsPath body = Theme.RoundedPath(r(5, 11, 14, 10), 2 * s)) g.DrawPath(pen, body);
                        // GDI+ angles run clockwise with y pointing down, so 180 to 360 degrees is
                        // the top half, forming the shackle.
                        g.DrawArc(pen, r(8, 4, 8, 8), 180, 180);
                        g.DrawLine(pen, p(8, 8), p(8, 11));
                        g.DrawLine(pen, p(16, 8), p(16, 11));
                        break;
                    case AspisIcon.Settings:
                        g.DrawEllipse(pen, r(9, 9, 6, 6));
                        g.DrawEllipse(pen, r(5, 5, 14, 14));
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight teeth at 45-degree steps, each running from radius 7 to 9.5
                            // around the centre.
                            double a = i * Math.PI / 4;
                            g.DrawLine(pen, p(12 + 7 * (float)Math.Cos(a), 12 + 7 * (float)Math.Sin(a)), p(12 + 9.5f * (float)Math.Cos(a), 12 + 9.5f * (float)Math.Sin(a)));
                        }
                        break;
                    case AspisIcon.Check:
                        g.DrawLines(pen, new[] { p(5, 12.5f), p(10, 17.5f), p(19, 7) });
                        break;
                    case AspisIcon.Warning:
                        g.DrawPolygon(pen, new[] { p(12, 3), p(21.5f, 20), p(2.5f, 20) });
                        g.DrawLine(pen, p(12, 9.5f), p(12, 14));
                        g.DrawLine(pen, p(12, 17), p(12, 17.1f));
                        break;
                    case AspisIcon.Trash:
                        g.DrawLine(pen, p(4, 6.5f), p(20, 6.5f));
                        g.DrawLines(pen, new[] { p(9.5f, 6.5f), p(9.5f, 4), p(14.5f, 4), p(14.5f, 6.5f) });
                        g.DrawLines(pen, new[] { p(6, 6.5f), p(7, 20.5f), p(17, 20.5f), p(18, 6.5f) });
                        g.DrawLine(pen, p(10, 10.5f), p(10, 16.5f));
                        g.DrawLine(pen, p(14, 10.5f), p(14, 16.5f));
                        break;
                    case AspisIcon.Restore:
                        ArcArrow(g, pen, p, 12, 12, 8, 120, -300);
                        break;
                    case AspisIcon.Update:
                        // Two 140-degree arcs started 180 degrees apart leave two gaps, each with
                        // an arrow head.
                        ArcArrow(g, pen, p, 12, 12, 8, 190, 140);
                        ArcArrow(g, pen, p, 12, 12, 8, 10, 140);
                        break;
                    case AspisIcon.Folder:
                        g.DrawPolygon(pen, new[] { p(3, 5.5f), p(9.5f, 5.5f), p(11.5f, 8), p(21, 8), p(21, 19), p(3, 19) });
                        break;
                    case AspisIcon.File:
                        g.DrawPolygon(pen, new[] { p(6, 3), p(14, 3), p(19, 8), p(19, 21), p(6, 21) });
                        g.DrawLines(pen, new[] { p(14, 3), p(14, 8), p(19, 8) });
                        break;
                    case AspisIcon.Play:
                        g.DrawPolygon(pen, new[] { p(8, 5), p(19, 12), p(8, 19) });
                        break;
                    case AspisIcon.Close:
                    case AspisIcon.X:
                        g.DrawLine(pen, p(6, 6), p(18, 18));
                        g.DrawLine(pen, p(18, 6), p(6, 18));
                        break;
                    case AspisIcon.Chevron:
                        g.DrawLines(pen, new[] { p(9, 5), p(16, 12), p(9, 19) });
                        break;
                    case AspisIcon.Dot:
                        // Filled, not stroked, so the stroke width has no effect here.
                        using (SolidBrush brush = new SolidBrush(color)) g.FillEllipse(brush, r(8, 8, 8, 8));
                        break;
                    case AspisIcon.Startup:
                        // Sweeping 300 degrees from -60 ends at -120, leaving a gap centred on the
                        // top where the vertical line goes.
                        g.DrawArc(pen, r(4.5f, 5, 15, 15), -60, 300);
                        g.DrawLine(pen, p(12, 2.5f), p(12, 11));
                        break;
                    case AspisIcon.Gauge:
                        // 150 to 390 degrees leaves the bottom 120 degrees open.
                        g.DrawArc(pen, r(3, 5, 18, 18), 150, 240);
                        g.DrawLine(pen, p(12, 14), p(16.5f, 9));
                        break;
                    case AspisIcon.Sparkle:
                        g.DrawPolygon(pen, new[] { p(12, 3), p(14, 10), p(21, 12), p(14, 14), p(12, 21), p(10, 14), p(3, 12), p(10, 10) });
                        break;
                }
            }
            g.SmoothingMode = oldMode;
        }

        /// <summary>An arc on the 24-unit grid with an arrow head at its end.</summary>
        private static void ArcArrow(Graphics g, Pen pen, Func<float, float, PointF> p, float cx, float cy, float radius, float start, float sweep)
        {
            // The bounding square is mapped through p so the arc scales and centres with the rest
            // of the icon.
            PointF topLeft = p(cx - radius, cy - radius);
            PointF bottomRight = p(cx + radius, cy + radius);
            g.DrawArc(pen, topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y, start, sweep);
            // The end angle in radians. For example, start 120 with sweep -300 ends at -180
            // degrees.
            double end = (start + sweep) * Math.PI / 180;
            // The tip is computed in grid units and mapped through p when drawn. With a circle,
            // this point matches where DrawArc ends.
            float tx = cx + radius * (float)Math.Cos(end), ty = cy + radius * (float)Math.Sin(end);
            // Direction of travel along the arc at its end.
            double dir = end + (sweep > 0 ? Math.PI / 2 : -Math.PI / 2);
            // Two wings, each 4 units long, at ±0.6 rad from the reversed direction of travel.
            for (int side = -1; side <= 1; side += 2)
            {
                double wing = dir + Math.PI + side * 0.6;
                g.DrawLine(pen, p(tx, ty), p(tx + 4 * (float)Math.Cos(wing), ty + 4 * (float)Math.Sin(wing)));
            }
        }
    }
}

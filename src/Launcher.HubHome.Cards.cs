/*
 * Paints the launcher hub's two game cards and the description strip for the selected card, using
 * GDI+ on a Graphics the caller passes in. Layout is given in art pixels and converted with
 * ToScreenPoint, ToScreenRect, Poly and pixelScale, while widths measured on screen are divided by
 * pixelScale to return to art units. PaintCards draws the dark backings, card images, the selected
 * or hovered state from selected and hoverCard, a badge and the slide dots. PaintDescription draws
 * the selected car's logo, year, name, line art, spec rows and text, each taken from arrays
 * indexed by selected. The shape helpers return GraphicsPaths that the caller disposes, as
 * PaintCards does with using blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

internal sealed partial class Launcher : Form
{
    private sealed partial class HubHome : Control
    {
        // Letter-spaced text width: extra advance after each character.
        private float SpacedWidth(Graphics g, string text, string family, float px, float spacing)
        {
            Font font = GetFont(family, px, FontStyle.Regular);
            float width = 0f;
            // A lone space measured with GenericTypographic comes back with almost no width, so
            // spaces get a fixed advance of 0.34 em instead. Dividing by pixelScale turns screen
            // pixels back into art pixels.
            float space = font.Size * 0.34f / pixelScale;
            // Each character is measured on its own with the typographic format, so no per-string
            // padding is added, and every character then adds `spacing`. Example: widths 10 and 12
            // art px with spacing 4 give 10+4+12+4-4 = 26. An empty string skips the loop and
            // returns -spacing.
            using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
                foreach (char ch in text)
                    width += (ch == ' ' ? space : g.MeasureString(ch.ToString(), font, 10000, sf).Width / pixelScale) + spacing;
            return width - spacing; // trailing spacing not counted
        }

        // Art-space polygon with every corner chamfered by `cut` art pixels.
        private GraphicsPath ChamferedPolygon(PointF[] art, float cut)
        {
            // Poly's result is used in screen units here, which is why the cut is scaled by
            // pixelScale to match it.
            PointF[] pts = Poly(art);
            float c = cut * pixelScale;
            GraphicsPath path = new GraphicsPath();
            int n = pts.Length;
            // Steps from a toward b by d, capped at half the edge, so the cuts from the two ends
            // of an edge meet at most at its midpoint and never cross. An edge shorter than 0.001
            // returns a unchanged. Example: an edge 40 long with d = 30 gives t = min(0.5, 0.75) =
            // 0.5, the midpoint.
            Func<PointF, PointF, float, PointF> towards = (a, b, d) =>
            {
                float dx = b.X - a.X, dy = b.Y - a.Y;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                float t = len < 0.001f ? 0f : Math.Min(0.5f, d / len);
                return new PointF(a.X + dx * t, a.Y + dy * t);
            };
            List<PointF> outline = new List<PointF>(n * 2);
            // Each corner is replaced by two points, one toward the previous vertex and one toward
            // the next, so the outline has 2n points and the segment between each pair is the
            // chamfer. AddPolygon closes the shape.
            for (int i = 0; i < n; i++)
            {
                PointF prev = pts[(i + n - 1) % n], cur = pts[i], next = pts[(i + 1) % n];
                outline.Add(towards(cur, prev, c));
                outline.Add(towards(cur, next, c));
            }
            path.AddPolygon(outline.ToArray());
            return path;
        }

        // Art-space polygon with every corner rounded `radius` art pixels (corners
        // approximated by cubic Beziers).
        private GraphicsPath RoundedPolygon(PointF[] art, float radius)
        {
            PointF[] pts = Poly(art);
            float r = radius * pixelScale;
            GraphicsPath path = new GraphicsPath();
            int n = pts.Length;
            // This is the same capped step as in ChamferedPolygon, so a radius larger than half an
            // edge shrinks to fit.
            Func<PointF, PointF, float, PointF> towards = (a, b, d) =>
            {
                float dx = b.X - a.X, dy = b.Y - a.Y;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                float t = len < 0.001f ? 0f : Math.Min(0.5f, d / len);
                return new PointF(a.X + dx * t, a.Y + dy * t);
            };
            path.StartFigure();
            for (int i = 0; i < n; i++)
            {
                PointF prev = pts[(i + n - 1) % n], cur = pts[i], next = pts[(i + 1) % n];
                PointF a = towards(cur, prev, r), b = towards(cur, next, r);
                // The control points (a + 2·cur)/3 and (b + 2·cur)/3 raise a quadratic curve,
                // whose control point is the corner itself, to a cubic. Successive Beziers in one
                // figure are joined by straight segments, and these form the polygon's edges.
                // CloseFigure adds the last edge back to the first curve.
                path.AddBezier(a,
                    new PointF((a.X + cur.X * 2f) / 3f, (a.Y + cur.Y * 2f) / 3f),
                    new PointF((b.X + cur.X * 2f) / 3f, (b.Y + cur.Y * 2f) / 3f),
                    b);
            }
            path.CloseFigure();
            return path;
        }

        // Flat glyphs for the spec rows; 0=Power 1=Torque 2=PI 3=Weight 4=Launch.
        private void PaintIcon(Graphics g, int which, float cx, float cy, Color color, float scale = 1f)
        {
            GraphicsState state = g.Save();
            // Translating to the icon's screen center, scaling, then translating back makes
            // `scale` grow or shrink the glyph around (cx, cy) rather than around the screen
            // origin.
            g.TranslateTransform(ToScreenPoint(cx, cy).X, ToScreenPoint(cx, cy).Y);
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(-ToScreenPoint(cx, cy).X, -ToScreenPoint(cx, cy).Y);
            // Restore runs in finally so the caller's transform comes back even if painting
            // throws. A `which` outside 0 to 4 matches no case and draws nothing.
            try { PaintIconShape(g, which, cx, cy, color); }
            finally { g.Restore(state); }
        }

        private void PaintIconShape(Graphics g, int which, float cx, float cy, Color color)
        {
            // The pen width never drops below 1.5 screen px, however small pixelScale gets.
            using (SolidBrush brush = new SolidBrush(color))
            using (Pen pen = new Pen(color, Math.Max(1.5f, 2.6f * pixelScale)) { LineJoin = LineJoin.Round })
            {
                switch (which)
                {
                    case 0: // bolt: three rows of stepped glints.
                        // Skipping odd (gl + step) leaves a checker of six blocks: steps 0 and 2
                        // in rows 0 and 2, and steps 1 and 3 in row 1. Each row shifts 3 left, and
                        // the sine term moves blocks by up to 2 px.
                        for (int gl = 0; gl < 3; gl++)
                            for (int step = 0; step < 4; step++)
                                if ((gl + step) % 2 != 1)
                                {
                                    float bx = cx - 17f + step * 8.5f - gl * 3, by = cy - 10f + gl * 7 + (float)Math.Sin(step * 1.2) * 2f;
                                    g.FillPolygon(brush, Poly(bx, by, bx + 8.5f, by, bx + 6f, by + 7f, bx - 2.5f, by + 7f));
                                }
                        break;
                    case 1: // torque wrench: round box end, open jaw, tapering handle.
                        g.FillPolygon(brush, Poly(cx - 12, cy - 15, cx + 12, cy - 15, cx + 10, cy - 2, cx + 4, cy + 4, cx - 4, cy + 4, cx - 10, cy - 2));
                        // A 180-degree sweep from 90 draws the left half of the left ellipse, and
                        // one from 270 draws the right half of the right ellipse.
                        g.DrawArc(pen, ToScreenRect(cx - 19, cy - 13, 10, 11), 90, 180);
                        g.DrawArc(pen, ToScreenRect(cx + 9, cy - 13, 10, 11), 270, 180);
                        g.FillRectangle(brush, ToScreenRect(cx - 2.5f, cy + 3, 5, 7));
                        g.FillPolygon(brush, Poly(cx - 10, cy + 10, cx + 10, cy + 10, cx + 11, cy + 15, cx - 11, cy + 15));
                        break;
                    case 2: // gearwheel (performance): toothed wheel with a center bore.
                        List<PointF> gear = new List<PointF>();
                        for (int t = 0; t < 32; t++)
                        {
                            double ang = t * Math.PI * 2 / 32;
                            // Integer t / 2 pairs the 32 vertices, so t = 0,1 sit at radius 17, t
                            // = 2,3 at 12.5, and so on, giving 8 flat-topped teeth.
                            float radius = t / 2 % 2 == 0 ? 17f : 12.5f;
                            gear.Add(ToScreenPoint(cx + (float)Math.Cos(ang) * radius, cy + (float)Math.Sin(ang) * radius));
                        }
                        g.FillPolygon(brush, gear.ToArray());
                        // The bore is painted over in a fixed near-black fill rather than cut out
                        // of the path.
                        using (SolidBrush hole = new SolidBrush(Color.FromArgb(0x03, 0x05, 0x09)))
                            g.FillEllipse(hole, ToScreenRect(cx - 6, cy - 6, 12, 12));
                        break;
                    case 3: // ring with a dot and bar = weight.
                        g.DrawEllipse(pen, ToScreenRect(cx - 15, cy - 15, 30, 30));
                        g.FillEllipse(brush, ToScreenRect(cx - 2.2f, cy - 9.5f, 4.4f, 4.4f));
                        g.FillRectangle(brush, ToScreenRect(cx - 2f, cy - 3, 4, 12));
                        break;
                    case 4: // door + arrow = launch.
                        g.DrawLines(pen, Poly(cx + 4, cy - 9, cx + 4, cy - 14, cx - 13, cy - 14, cx - 13, cy + 14, cx + 4, cy + 14, cx + 4, cy + 9));
                        g.DrawLine(pen, ToScreenPoint(cx - 4, cy), ToScreenPoint(cx + 15, cy));
                        g.DrawLines(pen, Poly(cx + 9, cy - 6, cx + 15, cy, cx + 9, cy + 6));
                        break;
                }
            }
        }

        private void PaintCards(Graphics g)
        {
            // Dark backing under both cards: fat darkening strokes around their outlines.
            for (int i = 0; i < 2; i++)
            using (GraphicsPath body = RoundedPolygon(Cards[i], 24f))
            {
                // The widest band is drawn first: pass 3 is 50 art px, pass 2 is 36 and pass 1 is
                // 22 at higher opacity, so the darkest band hugs the outline.
                for (int pass = 3; pass >= 1; pass--)
                    using (Pen shade = new Pen(Color.FromArgb(pass == 1 ? 0xEB : 0x82, 3, 5, 10), (pass * 14 + 8) * pixelScale) { LineJoin = LineJoin.Round })
                        g.DrawPath(shade, body);
            }
            // This loop runs after both backings are done, so the second card's backing lies under
            // the first card instead of over it.
            for (int i = 0; i < 2; i++)
            using (GraphicsPath path = RoundedPolygon(Cards[i], 24f))
            {
                // A missing card image is skipped, and only the state layers below are drawn over
                // the dark backing.
                if (cards[i] != null)
                    g.DrawImage(cards[i], ToScreenRect(CardArt[i].X, CardArt[i].Y, CardArt[i].Width, CardArt[i].Height));
                Color edge = i == 0 ? GranTurismoColor : GranTurismo2Color;
                // Glow passes run from width 30 art px at alpha 22 down to width 6 at alpha 82,
                // widest and faintest first, so the strongest color lies nearest the outline.
                if (i == selected)
                {
                    // Selected card: widening accent glow plus a bright outline.
                    for (int pass = 5; pass >= 1; pass--)
                        using (Pen glow = new Pen(Color.FromArgb(22 + (5 - pass) * 15, edge), pass * 6 * pixelScale) { LineJoin = LineJoin.Round })
                            g.DrawPath(glow, path);
                    using (Pen line = new Pen(Mix(edge, Color.White, 0.45f), Math.Max(2f, 3.2f * pixelScale)))
                        g.DrawPath(line, path);
                }
                else
                {
                    // An unselected card is darkened over its image. Hovering lowers the dim from
                    // alpha 105 to 45 and raises the outline alpha from 95 to 170.
                    using (SolidBrush dim = new SolidBrush(Color.FromArgb(hoverCard == i ? 45 : 105, 2, 4, 9)))
                        g.FillPath(dim, path);
                    using (Pen line = new Pen(Color.FromArgb(hoverCard == i ? 170 : 95, 145, 155, 171), Math.Max(1.5f, 2f * pixelScale)))
                        g.DrawPath(line, path);
                }
                // Only the second card gets a badge, right-aligned 30 art px left of that card's
                // second vertex. It reads the translated two-disc label when exactly two entries
                // of installedDiscs after the first are non-null, and the fixed short label
                // otherwise.
                if (i == 1)
                    PaintBadge(g, owner.installedDiscs.Skip(1).Count(disc => disc != null) == 2 ? Translate("2 DISCOS") : "GT2",
                        Cards[1][1].X - 30, Cards[1][1].Y + 28, GranTurismo2Color);
            }
            // Slide dots, the selected one in the accent color.
            for (int i = 0; i < 2; i++)
                using (SolidBrush dot = new SolidBrush(i == selected ? Accent : Color.FromArgb(120, 0x8c, 0x94, 0xa0)))
                    using (GraphicsPath pill = RoundRect(ToScreenRect(862 + i * 70, 636, 60, 8), 4 * pixelScale))
                        g.FillPath(dot, pill);
        }

        // Outlined badge pill, right-aligned at `right` and centered on `cy`.
        private void PaintBadge(Graphics g, string text, float right, float cy, Color color)
        {
            Font font = GetFont("@bold", 15f, FontStyle.Bold);
            SizeF size = g.MeasureString(text, font);
            // The measure uses the default string format, padding included, and is converted to
            // art units. Adding 8 art px per side and a fixed height of 26 sets the pill.
            float w = size.Width / pixelScale + 16, h = 26;
            // The pill extends left from `right`, so the badge's right edge stays put whatever the
            // text length.
            RectangleF rect = ToScreenRect(right - w, cy - h / 2, w, h);
            using (GraphicsPath pill = RoundRect(rect, 6f * pixelScale))
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(225, Mix(Color.Black, color, 0.55f))))
                    g.FillPath(fill, pill);
                using (Pen line = new Pen(Mix(color, Color.White, 0.4f), Math.Max(1f, 1.4f * pixelScale)))
                    g.DrawPath(line, pill);
            }
            using (StringFormat cfmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, font, Brushes.White, rect, cfmt);
        }

        private void PaintDescription(Graphics g)
        {
            Color accent = Accent;
            Color hi = Mix(accent, Color.White, 0.3f);
            // Corner brackets: a faint wide accent stroke under a lighter thin line.
            foreach (float[] c in new[] { new[] { 500f, 688f, 474f, 846f }, new[] { 1316f, 688f, 1290f, 842f } })
            {
                // The wide translucent stroke goes down first so the thin, lighter line sits on
                // top of it.
                using (Pen shade = new Pen(Color.FromArgb(0x46, accent), 8 * pixelScale)) g.DrawLine(shade, ToScreenPoint(c[0], c[1]), ToScreenPoint(c[2], c[3]));
                using (Pen stroke = new Pen(hi, Math.Max(1.5f, 2.6f * pixelScale))) g.DrawLine(stroke, ToScreenPoint(c[0], c[1]), ToScreenPoint(c[2], c[3]));
            }

            // Per-car logo, fitted and centered within its lane.
            Bitmap logo = logos[selected];
            if (logo != null)
            {
                RectangleF lane = ToScreenRect(262, 672, 210, 100);
                // Taking the smaller of the two ratios fits the whole logo in the lane with its
                // aspect kept. The leftover space is then split evenly to center it.
                float scale = Math.Min(lane.Width / logo.Width, lane.Height / logo.Height);
                float w = logo.Width * scale, h = logo.Height * scale;
                g.DrawImage(logo, new RectangleF(lane.X + (lane.Width - w) / 2, lane.Y + (lane.Height - h) / 2, w, h));
            }
            // Year, centered on x=345.
            float yearWidth = SpacedWidth(g, Years[selected], "@techbold", 44f, 4f);
            // The width is measured with the same font, size and spacing as the draw, so the
            // computed center matches what SpacedText paints.
            SpacedText(g, Years[selected], "@techbold", 44, 345 - yearWidth / 2, 840, Color.FromArgb(240, 244, 250), 4f);
            // Per-car brand mark left of the car name; the name moves right when it is shown.
            float nameStart = 538f;
            Bitmap brand = brands[selected];
            if (brand != null)
            {
                // Height is fixed per car and width follows the image's aspect ratio. The mark is
                // centered at (560, 713), and the name start moves to 598 to clear it.
                float bh = selected == 0 ? 38f : 44f, bw = bh * brand.Width / brand.Height;
                g.DrawImage(brand, ToScreenRect(560 - bw / 2, 713 - bh / 2, bw, bh));
                nameStart = 598f;
            }
            // Fit the car name plus its code (14px after the name) before x=990,
            // stepping the name size down if that is not enough.
            float nameEnd = 990f;
            float namePx = 30f;
            string code = CarCodes[selected];
            const float codePx = 16f;
            // The name shrinks one pixel size at a time until the name, the 14 px gap and the code
            // fit in nameEnd - nameStart, which is 452 art px, or 392 with a brand mark. The loop
            // stops at 18 px even if the text still does not fit, and the code size never changes.
            while (namePx > 18 && SpacedWidth(g, CarNames[selected], "@techbold", namePx, 0.8f) + 14 + SpacedWidth(g, code, "@tech", codePx, 1f) > nameEnd - nameStart)
                namePx--;
            // SpacedText returns the drawn width, which places the code 14 art px after the name
            // and 4 px lower.
            float nameWidth = SpacedText(g, CarNames[selected], "@techbold", namePx, nameStart, 714, Color.White, 0.8f);
            SpacedText(g, code, "@tech", codePx, nameStart + nameWidth + 14, 718, Mix(Accent, Color.White, 0.35f), 1f);

            // Rounded frame with a dark vertical gradient behind the per-car line art.
            using (GraphicsPath frame = RoundRect(ToScreenRect(508, 750, 490, 94), 7 * pixelScale))
            {
                // The brush spans the same rectangle as the frame, so its vertical ramp runs
                // exactly from the frame's top to its bottom.
                using (LinearGradientBrush frameFill = new LinearGradientBrush(ToScreenRect(508, 750, 490, 94), Color.FromArgb(242, 0x12, 0x14, 0x19), Color.FromArgb(242, 0x0a, 0x0b, 0x0e), LinearGradientMode.Vertical))
                    g.FillPath(frameFill, frame);
            }
            Bitmap line = lines[selected];
            if (line != null)
            {
                RectangleF cover = ToScreenRect(512, 754, 480, 88);
                // The line art is fitted and centered in the cover rectangle the same way as the
                // logo.
                float scale = Math.Min(cover.Width / line.Width, cover.Height / line.Height);
                float w = line.Width * scale, h = line.Height * scale;
                Color tint = Mix(accent, Color.White, 0.55f); // pale accent tint
                using (ImageAttributes alpha = new ImageAttributes())
                {
                    // Every pixel takes the flat tint color; only the image's alpha is kept.
                    alpha.SetColorMatrix(new ColorMatrix(new[]
                    {
                        new float[] { 0f, 0f, 0f, 0f, 0f },
                        new float[] { 0f, 0f, 0f, 0f, 0f },
                        new float[] { 0f, 0f, 0f, 0f, 0f },
                        new float[] { 0f, 0f, 0f, 1.8f, 0f }, // 1.8x the image's own alpha, clamped
                        new[] { tint.R / 255f, tint.G / 255f, tint.B / 255f, 0f, 1f },
                    }));
                    RectangleF lineRect = new RectangleF(cover.X + (cover.Width - w) / 2, cover.Y + (cover.Height - h) / 2, w, h);
                    // The three destination points are upper-left, upper-right and lower-left.
                    // This overload applies the ImageAttributes with the color matrix, and the
                    // source rectangle covers the whole bitmap in pixels.
                    g.DrawImage(line, new[] { lineRect.Location, new PointF(lineRect.Right, lineRect.Top), new PointF(lineRect.Left, lineRect.Bottom) },
                        new RectangleF(0, 0, line.Width, line.Height), GraphicsUnit.Pixel, alpha);
                }
            }

            // Spec panel: dark plate with label / value rows; rows 1 to 3 get bars with a
            // faint track and an accent glow on their fills.
            using (GraphicsPath panel = RoundRect(ToScreenRect(1044, 716, 240, 134), 6 * pixelScale))
            {
                using (SolidBrush plate = new SolidBrush(Color.FromArgb(0xeb, 12, 14, 18)))
                    g.FillPath(plate, panel);
            }
            Font labelFont = GetFont("@tech", 13, FontStyle.Regular);
            Font valueFont = GetFont("@techbold", 15, FontStyle.Bold);
            // There are five row centers, so SpecLabels and Specs[selected] need at least five
            // entries. Each label box and value box spans 10 art px above and below its center.
            float[] rows = { 731f, 755f, 779f, 803f, 834f };
            using (StringFormat valueFmt = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            using (StringFormat labelFmt = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center })
            using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(0x96, 0xa0, 0xb2)))
            using (SolidBrush valueBrush = new SolidBrush(Color.White))
            {
                for (int row = 0; row < rows.Length; row++)
                {
                    float rowY = rows[row];
                    g.DrawString(Translate(SpecLabels[row]), labelFont, labelBrush, ToScreenRect(1056, rowY - 10, 120, 20), labelFmt);
                    // Values are right-aligned in a box ending at x = 1276, while labels start at
                    // 1056.
                    g.DrawString(Translate(Specs[selected][row]), valueFont, valueBrush, ToScreenRect(1096, rowY - 10, 180, 20), valueFmt);
                    // Only rows 1 to 3 get bars, read from SpecBars[selected] at row - 1, so each
                    // car's SpecBars needs three entries.
                    if (row >= 1 && row <= 3)
                    {
                        float pct = SpecBars[selected][row - 1];
                        using (SolidBrush track = new SolidBrush(Color.FromArgb(0x1e, 255, 255, 255)))
                        using (GraphicsPath trackPath = RoundRect(ToScreenRect(1056, rowY + 9f, 220, 3.5f), 1.7f * pixelScale))
                            g.FillPath(track, trackPath);
                        // A pct of 1 fills the 220-wide track, and 0.5 gives 110. The glow is 6.5
                        // tall and starts 1.5 above the 3.5-tall fill, so it overhangs the fill by
                        // 1.5 above and below.
                        using (SolidBrush glow = new SolidBrush(Color.FromArgb(70, accent)))
                        using (GraphicsPath glowPath = RoundRect(ToScreenRect(1056, rowY + 7.5f, 220 * pct, 6.5f), 3 * pixelScale))
                            g.FillPath(glow, glowPath);
                        using (SolidBrush fill = new SolidBrush(accent))
                        using (GraphicsPath fillPath = RoundRect(ToScreenRect(1056, rowY + 9f, 220 * pct, 3.5f), 1.7f * pixelScale))
                            g.FillPath(fill, fillPath);
                    }
                }
            }

            // The car's description, centered and ellipsized at a word.
            Font bodyFont = GetFont("@text", 18.5f, FontStyle.Regular);
            using (SolidBrush copyBrush = new SolidBrush(Color.FromArgb(0xe4, 0xe8, 0xf0)))
            using (StringFormat copyFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord })
                g.DrawString(Translate(Texts[selected]), bodyFont, copyBrush, ToScreenRect(1328, 690, 296, 150), copyFmt);
        }

        private float TextWidth(Graphics g, string text, float px)
        {
            // Unlike the measure in PaintBadge, this uses the typographic format, so the bold
            // width carries no GDI+ padding; it is returned in art pixels.
            Font font = GetFont("@bold", px, FontStyle.Bold);
            using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
                return g.MeasureString(text, font, 10000, sf).Width / pixelScale;
        }
    }
}

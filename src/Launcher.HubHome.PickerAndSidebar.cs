/*
 * Paints the launcher home control's Gran Turismo 2 mode picker, its left menu sidebar, the dark
 * seams around the view and the cross-fading game background. Positions are given in layout units
 * and mapped to the screen through PlaceRect, PlacePoint, ToScreenPoint and ToScreenRect, then
 * scaled by pixelScale. ScaledBackground keeps one resized bitmap per game, and it clears these
 * whenever the view size changes. PaintBackground draws the cached bitmap directly, or, while a
 * fade runs, draws the old bitmap under the new one as the new one zooms in and fades in through
 * DrawFaded. The sidebar and SpacedText use Unstretched so that icons and letters are not
 * distorted by stretchX and stretchY.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal sealed partial class Launcher : Form {
 private sealed partial class HubHome : Control {
  /// <summary>
  /// Layers are painted back to front, so later steps cover earlier ones: gradient backdrop,
  /// slanted stripes, red glow, arc of cog faces, logo and title, the two mode cards, and finally
  /// the control hint row.
  /// </summary>
  void PaintGt2Picker(Graphics g) {
   using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(view, Color.FromArgb(255, 16, 17, 20), Color.FromArgb(255, 6, 7, 9), System.Drawing.Drawing2D.LinearGradientMode.Vertical)) g.FillRectangle(b, view);
   using (var stripe = new Pen(Color.FromArgb(14, 255, 255, 255), Math.Max(1f, 2 * pixelScale))) {
    // The stripes are clipped to the top-right box and the previous clip is put back afterwards;
    // the saved region is disposed once it has been reassigned.
    var clip = g.Clip; g.SetClip(PlaceRect(1250, -60, 760, 300));
    // Lines start every 18 units from x 1250 up to 2096, which gives 48 lines, and each one runs
    // 300 units left over its 360-unit drop.
    for (float sx = 1250; sx < 2100; sx += 18f) g.DrawLine(stripe, PlacePoint(sx, -60), PlacePoint(sx - 300, 300));
    g.Clip = clip; clip.Dispose();
   }
   using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
    path.AddEllipse(PlaceRect(-500, 560, 1300, 420));
    using (var b = new System.Drawing.Drawing2D.PathGradientBrush(path)) { b.CenterColor = Color.FromArgb(60, 160, 18, 26); b.SurroundColors = new[] { Color.FromArgb(0, 160, 18, 26) }; g.FillPath(b, path); }
   }
   using (var seat = new Pen(Color.FromArgb(55, 150, 150, 160), Math.Max(1f, 2.5f * pixelScale))) g.DrawBezier(seat, PlacePoint(1520, 560), PlacePoint(1600, 610), PlacePoint(1380, 600), PlacePoint(1180, 700));
   // t from 0 to 1 sweeps the angle from 0.42 to 1.32 radians, and r is the distance up and left
   // of the centre point (2060, 1290), so every face lies on one arc.
   Func<float, float, PointF> cog = (t, r) => { double a = 0.42 + t * 0.9; return PlacePoint(2060 - (float)(Math.Cos(a) * r), 1290 - (float)(Math.Sin(a) * r)); };
   const int faces = 14;
   // Each face is a quad from the outer radius 800 inward by a depth that shrinks from 120 at t=0
   // to 45 at t=1; for face 0 the depth goes from 120 at its start to about 114.6 at its end.
   for (int f = 0; f < faces; f++) {
    float a = f / (float)faces, b = (f + 1) / (float)faces;
    float y1 = 120 - 75 * a, y2 = 120 - 75 * b;
    var pts = new[] { cog(a, 800), cog(b, 800), cog(b, 800 - y2), cog(a, 800 - y1) };
    // Opacity falls along the arc from 190 at the first face to 78 at the last (a = 13/14), and
    // faces alternate red and grey by parity.
    int alpha = (int)(190 - 120 * a);
    using (var tooth = new SolidBrush(f % 2 == 0 ? Color.FromArgb(alpha, 168, 26, 32) : Color.FromArgb(alpha, 196, 196, 200))) g.FillPolygon(tooth, pts);
   }
   var hero = Launcher.Hero.Logo2;
   // Only the source region 885×450 at pixel (55, 50) of the logo is drawn, squeezed into the
   // 150×80 box.
   if (hero != null) g.DrawImage(hero, PlaceRect(104, 50, 150, 80), new RectangleF(55, 50, 885, 450), GraphicsUnit.Pixel);
   Font titleFont = GetFont("@bold", 57.59499f, FontStyle.Bold);
   Italic(g, "Gran Turismo 2", titleFont, Brushes.White, PlacePoint(282, 46), 0.2f);
   using (var underline = new System.Drawing.Drawing2D.LinearGradientBrush(PlaceRect(885, 92, 1000, 4), Color.FromArgb(230, GranTurismo2Color), Color.FromArgb(0, GranTurismo2Color), System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) g.FillRectangle(underline, PlaceRect(885, 93, 1000, 3));
   Font cardTitle = GetFont("@bold", 59.340294f, FontStyle.Bold), cardText = GetFont("@text", 28.797495f, FontStyle.Regular), cardState = GetFont("@textsemi", 26.17954f, FontStyle.Regular);
   // Card 0 (Arcade) sits at x 78 and card 1 (Simulation) at x 978; the card equal to gt2Mode gets
   // the glow, the red fill and the thicker accent border.
   for (int c = 0; c < 2; c++) {
    var cr = Gt2ModeBounds(c);
    var rr = ToScreenRect(cr.X, cr.Y, cr.Width, cr.Height);
    float bx = c == 0 ? 78 : 978;
    bool on = c == gt2Mode;
    using (var p = RoundRect(rr, 12 * pixelScale)) {
     // Four strokes all at opacity 28 go from the widest (e = 4) to the narrowest, so overlapping
     // strokes build brightness toward the card edge.
     if (on) for (int e = 4; e >= 1; e--) using (var glow = new Pen(Color.FromArgb(28, GranTurismo2Color), e * 7 * pixelScale)) g.DrawPath(glow, p);
     using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(rr, on ? Color.FromArgb(92, 14, 20) : Color.FromArgb(26, 30, 36), on ? Color.FromArgb(24, 8, 10) : Color.FromArgb(14, 16, 20), System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal)) g.FillPath(fill, p);
     // The clip is intersected with the rounded card so the flag or wheel art cannot spill outside
     // it, and it is restored before the border is stroked.
     var save = g.Clip; g.SetClip(p, System.Drawing.Drawing2D.CombineMode.Intersect);
     if (c == 0) PaintFlag(g, bx, on); else PaintWheel(g, bx, on);
     g.Clip = save; save.Dispose();
     using (var border = new Pen(on ? GranTurismo2Color : Color.FromArgb(58, 64, 74), (on ? 3 : 2) * pixelScale)) g.DrawPath(border, p);
    }
    Italic(g, Launcher.Translate(c == 0 ? "Arcade" : "Simulação"), cardTitle, Brushes.White, PlacePoint(bx + 62, 236), 0.17f);
    using (var txt = new SolidBrush(Color.FromArgb(206, 210, 218))) g.DrawString(Launcher.Translate(c == 0 ? "Corrida rápida e Time Trial" : "Carreira, licenças e garagem"), cardText, txt, PlacePoint(bx + 58, 326));
    Color mark = on ? GranTurismo2Color : Color.FromArgb(120, 128, 140);
    using (var fill = new SolidBrush(mark)) g.FillRectangle(fill, PlaceRect(bx + 60, 396, 106, 5));
    using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(PlaceRect(bx + 166, 396, 90, 5), Color.FromArgb(120, mark), Color.FromArgb(0, mark), System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) g.FillRectangle(fill, PlaceRect(bx + 166, 396, 90, 5));
    // The card index is offset by one, so Arcade checks installedDiscs[1] and Simulation checks
    // installedDiscs[2]; the result only picks the status text and its colour.
    bool available = System.IO.File.Exists(owner.installedDiscs[c + 1]);
    using (var disc = new Pen(Color.FromArgb(220, 224, 230), 2.2f * pixelScale))
    using (var d = RoundRect(PlaceRect(bx + 61, 438, 44, 30), 7 * pixelScale)) { g.DrawPath(disc, d); g.DrawLine(disc, PlacePoint(bx + 61, 456), PlacePoint(bx + 105, 456)); using (var hole = new SolidBrush(Color.FromArgb(220, 224, 230))) g.FillEllipse(hole, PlaceRect(bx + 92, 459, 6, 6)); }
    using (var txt = new SolidBrush(available ? Color.White : Color.FromArgb(255, 120, 120))) g.DrawString(Launcher.Translate(available ? "Disco disponível" : "Disco ausente"), cardState, txt, PlacePoint(bx + 122, 436));
   }
   Font hint = GetFont("@textsemi", 26.17954f, FontStyle.Regular);
   // The hint row is laid out left to right in layout units; after each entry x advances by glyph
   // width, a 12-unit gap, the text width and 24 more, plus 26 after each of the first two
   // separators.
   float x = 80.28393f, y = 628.8862f;
   using (var textBrush = new SolidBrush(Color.FromArgb(206, 212, 222)))
   using (var separator = new Pen(Color.FromArgb(110, 200, 210, 225), Math.Max(1f, 1.3f * pixelScale))) {
    // A device name starting with "Controle" selects the triangle arrows; any other device gets
    // the keyboard arrows.
    bool controller = device.StartsWith("Controle");
    string[] labels = { "Selecionar", "Jogar", "Voltar" };
    for (int i = 0; i < labels.Length; i++) {
     float glyphW;
     if (i == 0) {
      string arrows = controller ? "◀ ▶" : "← →";
      var arrowSize = g.MeasureString(arrows, hint);
      // The arrows and the labels are centred vertically on y by subtracting half of their
      // measured height.
      g.DrawString(arrows, hint, Brushes.White, ToScreenPoint(x, 0).X, ToScreenPoint(0, y).Y - arrowSize.Height / 2f);
      // Widths are divided by pixelScale to turn screen pixels back into layout units before x
      // advances.
      glyphW = arrowSize.Width / pixelScale;
     } else glyphW = PaintGlyph(g, i == 1 ? PadConfirm : PadBack, x, y);
     var txtSize = g.MeasureString(Launcher.Translate(labels[i]), hint);
     g.DrawString(Launcher.Translate(labels[i]), hint, textBrush, ToScreenPoint(x + glyphW + 12, 0).X, ToScreenPoint(0, y).Y - txtSize.Height / 2f);
     x += glyphW + 12 + txtSize.Width / pixelScale + 24;
     if (i < 2) { g.DrawLine(separator, ToScreenPoint(x, y - 13), ToScreenPoint(x, y + 13)); x += 26; }
    }
   }
  }
  /// <summary>
  /// The checkerboard has 7 rows by 9 columns and skips cells whose row plus column is odd, so 32
  /// of the 63 cells are filled.
  /// </summary>
  void PaintFlag(Graphics g, float ox, bool on) {
   for (int r = 0; r < 7; r++) for (int c = 0; c < 9; c++) if ((r + c) % 2 == 1) continue;
    else {
     // A grid corner maps to u = column/9 and v = row/7, skewed so rows climb to the right, with a
     // sine ripple of up to 26 units added to y.
     Func<int, int, PointF> p = (cc, rr) => { float u = cc / 9f, v = rr / 7f, wave = (float)Math.Sin(u * 5.5 + v * 2f) * 26; return PlacePoint(ox + 470 + u * 440 + v * 120, 170 + v * 330 - u * 180 + wave); };
     var pts = new[] { p(c, r), p(c + 1, r), p(c + 1, r + 1), p(c, r + 1) };
     // Opacity grows with the square of the column: column 0 gives 10 and column 8 gives 144; an
     // unselected card halves it.
     float rise = (float)c / 9; int alpha = (int)(170 * rise * rise + 10);
     using (var red = new SolidBrush(Color.FromArgb(on ? alpha : alpha / 2, 230, 214, 214))) g.FillPolygon(red, pts);
    }
  }
  /// <summary>
  /// The wheel is a thick rim with a hub and two spokes, plus a small circle centred at (ox+795,
  /// 325) with nine ticks and a needle; it is drawn at opacity 150 when selected and 110 when not.
  /// </summary>
  void PaintWheel(Graphics g, float ox, bool on) {
   int a = on ? 150 : 110;
   using (var charcoal = new Pen(Color.FromArgb(a, 70, 74, 82), 22.688936f * pixelScale))
   using (var hub = new SolidBrush(Color.FromArgb(a, 34, 36, 42)))
   using (var edge = new Pen(Color.FromArgb(a, 120, 124, 132), 2 * pixelScale)) {
    g.DrawEllipse(charcoal, PlaceRect(ox + 580, 210, 360, 360));
    g.FillEllipse(hub, PlaceRect(ox + 700, 370, 130, 120));
    g.DrawLine(charcoal, PlacePoint(ox + 600, 420), PlacePoint(ox + 705, 420));
    g.DrawLine(charcoal, PlacePoint(ox + 765, 480), PlacePoint(ox + 765, 560));
    g.DrawEllipse(edge, PlaceRect(ox + 700, 230, 190, 190));
    // Tick angles step by 0.16π from 0.85π to 2.13π; the radii are already in screen pixels, so
    // each tick runs from 74 px inward to 61 px around the circle's screen centre.
    for (int s = 0; s < 9; s++) { double ang = Math.PI * (0.85 + s * 0.16); PointF c = PlacePoint(ox + 795, 325); float inner = 74.17536f * pixelScale, outer = 61.085594f * pixelScale; g.DrawLine(edge, c.X + (float)Math.Cos(ang) * inner, c.Y + (float)Math.Sin(ang) * inner, c.X + (float)Math.Cos(ang) * outer, c.Y + (float)Math.Sin(ang) * outer); }
    using (var rest = new Pen(Color.FromArgb(a, GranTurismo2Color), 2.5f * pixelScale)) g.DrawLine(rest, PlacePoint(ox + 795, 325), PlacePoint(ox + 850, 300));
   }
  }
  /// <summary>
  /// The client size is divided by the stretch factors so it shares the coordinate space of view;
  /// only the sides where view leaves a gap are filled.
  /// </summary>
  void PaintSeams(Graphics g) {
   float w = ClientSize.Width / stretchX, h = ClientSize.Height / stretchY;
   using (var seam = new SolidBrush(Color.FromArgb(3, 5, 9))) {
    if (view.X > 0) g.FillRectangle(seam, 0, 0, view.X, h);
    if (view.Right < w) g.FillRectangle(seam, view.Right, 0, w - view.Right, h);
    if (view.Y > 0) g.FillRectangle(seam, 0, 0, w, view.Y);
    if (view.Bottom < h) g.FillRectangle(seam, 0, view.Bottom, w, h - view.Bottom);
   }
  }
  /// <summary>
  /// A background that is missing falls back to background 0 but is cached under the requested
  /// index; the result is null only when both backgrounds are missing.
  /// </summary>
  Bitmap ScaledBackground(int game, Rectangle area) {
   // A new area size disposes both cached bitmaps so they are rebuilt at the new size on demand.
   if (scaledSize != area.Size) {
    for (int i = 0; i < 2; i++) { if (scaledBackgrounds[i] != null) { scaledBackgrounds[i].Dispose(); scaledBackgrounds[i] = null; } }
    scaledSize = area.Size;
   }
   var source = backgrounds[game] ?? backgrounds[0];
   if (source == null) return null;
   if (scaledBackgrounds[game] == null) {
    scaledBackgrounds[game] = new Bitmap(area.Width, area.Height);
    using (var g = Graphics.FromImage(scaledBackgrounds[game])) {
     g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
     g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
     g.DrawImage(source, new Rectangle(0, 0, area.Width, area.Height));
    }
   }
   return scaledBackgrounds[game];
  }
  void PaintBackground(Graphics g) {
   var area = Rectangle.Round(view);
   var current = ScaledBackground(selected, area); if (current == null) return;
   // Fade progress runs from 0 to 1 over FadeMs after fadeStart, and is 1 when fadeFrom is
   // negative, meaning no fade is under way. At 325 ms, t is 0.5.
   float t = fadeFrom < 0 ? 1 : Math.Min(1, (Environment.TickCount - fadeStart) / (float)FadeMs);
   // With no fade running, the cached bitmap already matches the area and is drawn unscaled at the
   // view origin.
   if (t >= 1) { g.DrawImageUnscaled(current, area.X, area.Y); return; }
   var before = ScaledBackground(fadeFrom, area); if (before != null) g.DrawImageUnscaled(before, area.X, area.Y);
   // Smoothstep eases t, and the zoom factor goes from 1.045 down to 1; at t = 0.5 the eased value
   // is 0.5, m is 1.0225 and the rectangle grows 2.25% about its centre.
   t = t * t * (3 - 2 * t); float m = 1 + .045f * (1 - t);
   var r = new RectangleF(area.X - area.Width * (m - 1) / 2f, area.Y - area.Height * (m - 1) / 2f, area.Width * m, area.Height * m);
   // The clip keeps the oversized zoom frame inside the area, and the saved state undoes both the
   // clip and the interpolation change.
   var clip = g.Save(); g.SetClip(area); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
   DrawFaded(g, current, r, t); g.Restore(clip);
  }
  /// <summary>
  /// Matrix33 scales the alpha channel by the clamped alpha; the three points give the top-left,
  /// top-right and bottom-left corners of the target, and the whole image is used when no source is
  /// given.
  /// </summary>
  static void DrawFaded(Graphics g, Image image, RectangleF target, float alpha, RectangleF? source = null) {
   using (var a = new System.Drawing.Imaging.ImageAttributes()) {
    a.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = Math.Max(0, Math.Min(1, alpha)) });
    var s = source ?? new RectangleF(0, 0, image.Width, image.Height);
    var points = new[] { target.Location, new PointF(target.Right, target.Top), new PointF(target.Left, target.Bottom) };
    g.DrawImage(image, points, s, GraphicsUnit.Pixel, a);
   }
  }
  /// <summary>
  /// The slab's right edge leans left as it goes down: x is 336 at y 228, and each unit lower moves
  /// it 0.295 left, so y 328 gives 306.5.
  /// </summary>
  static float SlabRight(float y) { return 336f - 0.295f * (y - 228f); }
  void PaintSidebar(Graphics g) {
   // The slab reaches 9 units past the top plate and the bottom plate.
   float top = MenuY[0] - MenuHalfHeight - 9, bottom = MenuY[MenuY.Length - 1] + MenuHalfHeight + 9;
   var slab = new[] { new PointF(22, top), new PointF(SlabRight(top), top),
    new PointF(SlabRight(bottom), bottom), new PointF(22, bottom) };
   using (var path = ChamferedPolygon(slab, 8)) {
    using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(ToScreenPoint(22, top), ToScreenPoint(22, bottom), Color.FromArgb(248, 14, 16, 21), Color.FromArgb(252, 7, 9, 13)))
    using (var etch = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkDownwardDiagonal, Color.FromArgb(14, 255, 255, 255), Color.Transparent))
    using (var edge = new Pen(Color.FromArgb(68, 130, 142, 162), Math.Max(1f, 1.15f * pixelScale)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Miter }) {
     g.FillPath(brush, path); g.FillPath(etch, path); g.DrawPath(edge, path);
    }
   }
   for (int i = 0; i < MenuNames.Length; i++) {
    float cy = MenuY[i], y0 = cy - MenuHalfHeight, y1 = cy + MenuHalfHeight;
    // The highlight follows the hovered entry when there is one and otherwise the chosen menu;
    // firm marks the chosen entry so it keeps a tinted border while another entry is hovered.
    bool active = i == (hoverMenu >= 0 ? hoverMenu : menu), firm = i == menu;
    string label = Launcher.Translate(MenuNames[i]);
    // limit is the usable right edge, taken from the slope 12 units below the row centre, minus
    // the inset and 9 more.
    float glyphX = 71, labelX = 114, limit = SlabRight(cy + 12) - MenuRightInset - 9, labelPx = 23;
    float width = SpacedWidth(g, label, "@textsemi", labelPx, 0f) / stretchX;
    // A label that is too long first moves left, but no further than x 98; then its size drops in
    // steps of 0.5 until it fits or reaches 14.
    if (width > limit - labelX) labelX = Math.Max(98, limit - width);
    while (labelPx > 14 && SpacedWidth(g, label, "@textsemi", labelPx, 0f) / stretchX > limit - labelX) labelPx -= 0.5f;
    float plateRight = SlabRight(y0) - MenuRightInset;
    var plate = MenuPlateCorners(i);
    using (var path = ChamferedPolygon(plate, 6)) {
     // The wide faint stroke is drawn first and the narrower, brighter one over it.
     if (active) for (int pass = 2; pass >= 1; pass--)
        using (var glow = new Pen(Color.FromArgb(pass == 2 ? 24 : 48, Accent), (pass * 5.5f + 2) * pixelScale) { LineJoin = System.Drawing.Drawing2D.LineJoin.Miter })
         g.DrawPath(glow, path);
     // Fills, hatch, glint and rail are clipped to the chamfered plate; the restore comes before
     // the border so the border is not clipped.
     var save = g.Save(); g.SetClip(path, System.Drawing.Drawing2D.CombineMode.Intersect);
     if (active) using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(ToScreenPoint(MenuLeft, cy), ToScreenPoint(plateRight, cy),
         Mix(Color.FromArgb(20, 23, 30), Accent, 0.43f), Mix(Color.FromArgb(14, 16, 22), Accent, 0.27f))) g.FillPath(fill, path);
     else using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(ToScreenPoint(MenuLeft, y0), ToScreenPoint(MenuLeft, y1), Color.FromArgb(28, 31, 38), Color.FromArgb(12, 14, 18))) g.FillPath(fill, path);
     using (var machined = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkDownwardDiagonal,
         Color.FromArgb(active ? 24 : 16, 255, 255, 255), Color.Transparent)) g.FillPath(machined, path);
     using (var glint = new Pen(Color.FromArgb(active ? 95 : 40, 225, 234, 248), Math.Max(1f, 1.1f * pixelScale)))
      g.DrawLine(glint, ToScreenPoint(39, y0 + 1.2f), ToScreenPoint(plateRight - 8, y0 + 1.2f));
     float rail = active ? 6 : 3.2f;
     using (var highlight = new SolidBrush(active ? Accent : Color.FromArgb(95, Accent))) g.FillRectangle(highlight, ToScreenRect(MenuLeft, y0, rail, y1 - y0));
     if (active) using (var bright = new SolidBrush(Mix(Accent, Color.White, 0.42f))) g.FillRectangle(bright, ToScreenRect(MenuLeft, y0 + 8, 2.2f, y1 - y0 - 16));
     g.Restore(save);
     // The border is light accent when active, an accent-grey mix for the chosen but non-hovered
     // entry, and plain grey otherwise.
     var border = active ? Mix(Accent, Color.White, .25f) : firm ? Mix(Accent, Color.FromArgb(84, 92, 106), .45f) : Color.FromArgb(84, 92, 106);
     using (var edge = new Pen(border, Math.Max(1f, (active ? 1.85f : 1.15f) * pixelScale)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Miter })
      g.DrawPath(edge, path);
    }
    var iconColor = active ? Color.White : Color.FromArgb(218, 222, 230);
    // The icon and the label are each drawn with the stretch undone around their own anchor, and
    // the state is restored before the next one.
    var unstretched = Unstretched(g, glyphX, cy);
    PaintIcon(g, i, glyphX, cy, active ? Mix(Color.White, Accent, 0.12f) : iconColor, 0.74f);
    g.Restore(unstretched);
    unstretched = Unstretched(g, labelX, cy);
    SpacedText(g, label, "@textsemi", labelPx, labelX, cy, iconColor, 0);
    g.Restore(unstretched);
   }
  }
  /// <summary>
  /// Scaling by the inverse stretch between two opposite translations keeps the screen point of (x,
  /// y) fixed; the caller must Restore the returned state.
  /// </summary>
  GraphicsState Unstretched(Graphics g, float x, float y) {
   var state = g.Save();
   var p = ToScreenPoint(x, y); g.TranslateTransform(p.X, p.Y); g.ScaleTransform(1 / stretchX, 1 / stretchY); g.TranslateTransform(-p.X, -p.Y);
   return state;
  }
  /// <summary>
  /// Characters are drawn one at a time with typographic formatting and vertically centred on cy;
  /// each advance is the measured glyph width plus spacing times pixelScale, and a space advances
  /// 0.34 of the font size.
  /// </summary>
  float SpacedText(Graphics g, string text, string family, float px, float x, float cy, Color color, float spacing) {
   var font = GetFont(family, px, FontStyle.Regular);
   using (var f = System.Drawing.StringFormat.GenericTypographic)
   using (var b = new SolidBrush(color)) {
    float h = font.GetHeight(g), cx = ToScreenPoint(x, 0).X, ty = ToScreenPoint(0, cy).Y - h / 2f;
    float space = font.Size * .34f;
    foreach (char ch in text) {
     if (ch == ' ') { cx += space + spacing * pixelScale; continue; }
     string s = ch.ToString();
     g.DrawString(s, font, b, cx, ty, f);
     cx += g.MeasureString(s, font, 10000, f).Width + spacing * pixelScale;
    }
    // The loop also adds spacing after the last character, so one spacing is taken off; the screen
    // width is divided by pixelScale to give layout units.
    return (cx - ToScreenPoint(x, 0).X) / pixelScale - spacing;
   }
  }
 }
}

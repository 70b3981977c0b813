/*
 * Paints the settings control: a header of two logos and a right-aligned word mark, a tab strip, a
 * subheader with game pills or a badge plus a status line, a clipped scrolling list of rows, and a
 * right-hand column of cards. Each paint also rebuilds the hit rectangles in tabAreas, gameAreas,
 * rowAreas and thumbAreas, so hit testing reflects the last paint. The methods share the control's
 * section, game, focus, hover and scroll state, and every size is multiplied by UiScale. Frame
 * images come through BezelImage, which caches one bitmap per game, style key and pixel size in
 * bezelCache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed partial class Launcher : Form
{
    private sealed partial class TvSettings : Control
    {
        private void PaintHeader(Graphics g)
        {
            // At UiScale 1 each logo box is 136 by 56 units and sits 18 units from the top; every
            // header size scales by the same factor.
            var logoTop = 18 * UiScale;
            var logoHeight = 56 * UiScale;
            var logoWidth = 136 * UiScale;
            // When PerGame is set, the logo of the game that is not selected is drawn with factor
            // 0.30 instead of 1, so the chosen game stands out.
            DrawLogo(g, Hero.Logo, new RectangleF(pad, logoTop, logoWidth, logoHeight), PerGame && game != 1 ? 0.30f : 1f);
            // The second logo sits 18 units to the right of the first and is faded unless game is
            // 2.
            DrawLogo(g, Hero.Logo2, new RectangleF(pad + logoWidth + 18 * UiScale, logoTop, logoWidth, logoHeight), PerGame && game != 2 ? 0.30f : 1f);
            // The word, right-aligned.
            var word = GetFont(26, FontStyle.Bold | FontStyle.Italic, "Segoe UI");
            // The right edge stays inside the same padding used on the left.
            var right = ClientSize.Width - pad;
            var wordWidth = TextWidth(g, "RECOMP", word);
            var gtWidth = TextWidth(g, "GT", word);
            // Centres the word vertically against the logo box. Example at scale 1: logo height 56
            // and font height 36 give a top of 18 + 10 = 28.
            var wordTop = logoTop + (logoHeight - word.GetHeight(g)) / 2f;
            // The first word ends 4 units short of the right edge.
            DrawAt(g, "RECOMP", word, SecondaryAccent, right - wordWidth - 4 * UiScale, wordTop);
            // The second word goes to the left of the first; its offset of 14 minus the first
            // word's 4 leaves a 10-unit gap between them.
            DrawAt(g, "GT", word, Color.White, right - wordWidth - 14 * UiScale - gtWidth, wordTop);
        }

        private void PaintTabs(Graphics g)
        {
            // Rebuilt on every paint. One entry is added per section name, hidden ones included,
            // so an index into tabAreas equals a section index.
            tabAreas.Clear();
            var rowTop = headerBottom;
            var rowHeight = tabsBottom - headerBottom;
            var available = ClientSize.Width - 2 * pad;
            // Drawing the glyphs at x -1000 keeps them off screen; only the widths they return are
            // used, plus 34 units of spacing around them.
            var chevronsWidth = Glyph(g, ButtonName(PadPrevious), -1000, 0, 0.8f) + Glyph(g, ButtonName(PadNext), -1000, 0, 0.8f) + 34 * UiScale;
            var size = 19f;
            var tabFont = GetFont(size, FontStyle.Regular, "@title");
            // Strip width is 40 units plus, for each visible name, its text width and 22 units of
            // spacing.
            Func<Font, float> stripWidth = f =>
            {
                var width = 40 * UiScale;
                for (var index = 0; index < TvSectionNames.Length; index++)
                {
                    if (!TabHidden(index)) width += TextWidth(g, TvSectionNames[index], f) + 22f * UiScale;
                }
                return width;
            };
            // Scaling down rather than truncating a name.
            while (size > 13 && stripWidth(tabFont) + chevronsWidth > available)
                tabFont = GetFont(--size, FontStyle.Regular, "@title");
            // The font stops shrinking at size 13 even if the strip still does not fit. The
            // chevrons then appear only when no single section is soloed and the strip plus
            // chevrons fit. Example: strip 900 plus chevrons 100 against 950 available shrinks the
            // font until the sum is 950 or less.
            var showChevrons = soloSection < 0 && stripWidth(tabFont) + chevronsWidth <= available;
            var start = pad;
            var center = rowTop + rowHeight / 2f;
            if (showChevrons)
                start += Glyph(g, ButtonName(PadPrevious), start, center, 0.8f) + 16 * UiScale;
            var tabTextHeight = tabFont.GetHeight(g);
            for (var index = 0; index < TvSectionNames.Length; index++)
            {
                // Hidden tabs still add an empty rectangle, keeping tabAreas aligned with section
                // indices.
                if (TabHidden(index)) { tabAreas.Add(RectangleF.Empty); continue; }
                // An extra 20-unit gap before the fourth tab splits the strip into two groups; it
                // is skipped in solo mode.
                if (index == 3 && soloSection < 0) start += 20 * UiScale;
                var width = TextWidth(g, TvSectionNames[index], tabFont);
                // The hit rectangle extends 6 units past the text on each side and covers the full
                // row height.
                tabAreas.Add(new RectangleF(start - 6 * UiScale, rowTop, width + 12 * UiScale, rowHeight));
                // The selected tab is white, the hovered one light grey-blue, and the rest use
                // Dim.
                var color = index == section ? Color.White : index == hoverTab ? Color.FromArgb(210, 218, 232) : Dim;
                DrawAt(g, TvSectionNames[index], tabFont, color, start, center - tabTextHeight / 2f);
                // The selected tab gets a 3-unit accent underline, 4 units below its text and as
                // wide as the name.
                if (index == section) using (var fill = new SolidBrush(Accent))
                        g.FillRectangle(fill, start, center + tabTextHeight / 2f + 4 * UiScale, width, 3 * UiScale);
                // Advances past the name plus the same 22 units that stripWidth counts.
                start += width + 22 * UiScale;
            }
            if (showChevrons)
                Glyph(g, ButtonName(PadNext), start - 6 * UiScale, center, 0.8f);
            // A faint hairline along tabsBottom, at least one pixel wide at any scale.
            using (var rule = new Pen(Color.FromArgb(22, 255, 255, 255), Math.Max(1f, UiScale)))
                g.DrawLine(rule, 0, tabsBottom, ClientSize.Width, tabsBottom);
        }

        private void PaintSubheader(Graphics g)
        {
            var top = tabsBottom + 12 * UiScale;
            var pillHeight = 40 * UiScale;
            var x = pad;
            // Cleared first so that, outside per-game mode, clicks cannot land on pills drawn by
            // an earlier paint.
            gameAreas[0] = gameAreas[1] = RectangleF.Empty;
            if (PerGame)
            {
                // The previous-game glyph sits before the pills, centred on the pill row; x then
                // moves past it plus 10 units.
                x += Glyph(g, ButtonName(PadGamePrevious), x, top + pillHeight / 2f, 0.8f) + 10 * UiScale;
                for (var index = 0; index < 2; index++)
                {
                    // Each pill is 124 units wide and reaches 3 units above and below the row
                    // height.
                    var pill = new RectangleF(x, top - 3 * UiScale, 124 * UiScale, pillHeight + 6 * UiScale);
                    gameAreas[index] = pill;
                    var active = game == index + 1;
                    // The active pill gets an accent tint at alpha 40 and a 2-unit accent outline;
                    // inactive pills are faint with a hairline.
                    Fill(g, pill, 9 * UiScale, active ? Color.FromArgb(40, Accent) : Color.FromArgb(8, 255, 255, 255));
                    Outline(g, pill, 9 * UiScale, active ? Accent : Color.FromArgb(30, 255, 255, 255), active ? 2 * UiScale : Math.Max(1, UiScale));
                    var art = RectangleF.Inflate(pill, -10 * UiScale, -5 * UiScale);
                    // The logo fills the pill minus 10 units of horizontal and 5 of vertical
                    // inset, and is faded to 0.35 when inactive.
                    DrawLogo(g, index == 0 ? Hero.Logo : Hero.Logo2, art, active ? 1f : 0.35f);
                    x += pill.Width + 10 * UiScale;
                }
                x += Glyph(g, ButtonName(PadGameNext), x, top + pillHeight / 2f, 0.8f) + 16 * UiScale;
                // Badge returns the badge's right edge, so x ends after the last drawn element and
                // the message can start after it.
                x = Badge(g, Launcher.Translate(game == 2 ? "SÓ GRAN TURISMO 2" : "SÓ GRAN TURISMO"), x, top + pillHeight / 2f, true);
            }
            else x = Badge(g, Launcher.Translate("OS DOIS JOGOS"), x, top + pillHeight / 2f, false);
            // The latest status message while it is fresh, otherwise the graphics summary on the first section.
            var message = "";
            var color = Soft;
            // A status text counts as fresh for 8000 ms after statusShownAt, measured with
            // Environment.TickCount. After that, only section 0 shows anything here: the graphics
            // summary.
            if (!string.IsNullOrEmpty(owner.status.Text) && Environment.TickCount - owner.statusShownAt < 8000)
            {
                message = owner.status.Text;
                color = Color.FromArgb(225, 232, 243);
            }
            else if (section == 0)
                message = owner.GraphicsSummary();
            if (message != "")
            {
                // The message starts 24 units after the badge and is right-aligned up to the
                // padding; Math.Max keeps its box at least 10 units wide when the badge reaches
                // near the edge.
                var messageLeft = x + 24 * UiScale;
                Draw(g, message, Fit(g, message, 13, FontStyle.Regular, ClientSize.Width - pad - messageLeft, null),
                    color, new RectangleF(messageLeft, top, Math.Max(10, ClientSize.Width - pad - messageLeft), pillHeight), AlignRight);
            }
        }

        // A pill with its label on it, returning the right edge.
        private float Badge(Graphics g, string text, float x, float centerY, bool colored)
        {
            // The pill is at least 26 units tall, or the font height plus 8 if that is larger. A
            // corner radius of 13 is half the minimum height, so the ends come out round.
            var font = GetFont(12, FontStyle.Regular, "@title");
            var height = Math.Max(26 * UiScale, font.GetHeight(g) + 8 * UiScale);
            // Width is the text plus 12 units of padding on each side.
            var pill = new RectangleF(x, centerY - height / 2f, TextWidth(g, text, font) + 24 * UiScale, height);
            Fill(g, pill, 13 * UiScale, colored ? Color.FromArgb(40, Accent) : Color.FromArgb(14, 255, 255, 255));
            Outline(g, pill, 13 * UiScale, colored ? Color.FromArgb(150, Accent) : Color.FromArgb(30, 255, 255, 255), Math.Max(1, UiScale));
            Draw(g, text, font, colored ? Color.FromArgb(235, 240, 248) : Soft, pill, AlignCenter);
            return pill.Right;
        }

        private RectangleF ValueArea(int index, RectangleF row)
        {
            // Uses the row's own width from valueWidths when the index is in range, otherwise
            // choiceWidth. The value box ends 14 units inside the row's right edge.
            var width = index >= 0 && index < valueWidths.Count ? valueWidths[index] : choiceWidth;
            return new RectangleF(row.Right - width - 14 * UiScale, row.Y, width, row.Height);
        }

        private void PaintList(Graphics g)
        {
            // One rectangle is added per row, including rows scrolled out of view, so rowAreas
            // indices match rows indices.
            rowAreas.Clear();
            // The saved state is restored before the scrollbar is drawn, so the scrollbar is not
            // clipped to the list.
            var saved = g.Save();
            // The clip reaches 4 units past the list so the 2-unit focus outline at its edges is
            // not cut off.
            g.SetClip(RectangleF.Inflate(listArea, 4 * UiScale, 4 * UiScale));
            var small = GetFont(12.5f, FontStyle.Regular, "@small");
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // The row top is the list top plus index × (rowH + gap) minus scroll, rounded to
                // whole pixels. Example: rowH 60, gap 8, index 3 and scroll 100 give listArea.Y +
                // 104.
                var area = new RectangleF(listArea.X, (float)Math.Round(listArea.Y + index * (rowH + gap) - scroll), listArea.Width, rowH);
                rowAreas.Add(area);
                // Rows wholly outside the padded clip are skipped for painting, but their area was
                // already recorded above.
                if (area.Bottom < listArea.Y - 4 * UiScale || area.Top > listArea.Bottom + 4 * UiScale) continue;
                var on = row.Enabled();
                // mine is the focused row while the control has keyboard focus; parked is the same
                // row after the control loses focus, drawn with a weaker tint.
                var mine = index == focus && Focused;
                var parked = index == focus && !Focused;
                // The first matching case wins: info rows, then the focused row, the parked row,
                // the hovered row, and finally the default.
                var back = row.Info ? Color.FromArgb(5, 255, 255, 255)
                    : mine ? Color.FromArgb(235, Mix(Ink, Accent, .32f))
                    : parked ? Color.FromArgb(160, Mix(Ink, Accent, .20f))
                    : index == hover ? Color.FromArgb(18, 255, 255, 255)
                    : Color.FromArgb(9, 255, 255, 255);
                Fill(g, area, 7 * UiScale, back);
                if (mine)
                    Outline(g, RectangleF.Inflate(area, -1 * UiScale, -1 * UiScale), 7 * UiScale, Accent, 2 * UiScale);
                // Disabled rows draw their text at alpha 132.
                var main = on ? Color.White : Color.FromArgb(132, 255, 255, 255);
                // Group rows show only their title, in the accent colour, inset 16 units on each
                // side.
                if (row.Group)
                {
                    var header = GetFont(15, FontStyle.Bold, "@bold");
                    Draw(g, row.Title, header, Accent, new RectangleF(area.X + 16 * UiScale, area.Y, area.Width - 32 * UiScale, area.Height), AlignLeft);
                }
                else if (row.Regions != null)
                {
                    // Three fixed columns: the first four units wide, the other two three each.
                    var gutter = 16 * UiScale;
                    // Four plus three plus three units make ten. Example: area width 1032 with
                    // 16-unit gutters gives a unit of 100 and columns of 400, 300 and 300.
                    var unit = (area.Width - 2 * gutter) / 10f;
                    var cells = new[] { row.Title, row.Regions[0], row.Regions[1] };
                    var left = area.X + gutter;
                    for (var column = 0; column < cells.Length; column++)
                    {
                        var width = (column == 0 ? 4 : 3) * unit;
                        // Each cell's text box leaves 8 units before the next column and is never
                        // narrower than 1.
                        var clip = new RectangleF(left, area.Y, Math.Max(1, width - 8 * UiScale), area.Height);
                        // The first row is the header: its second and third columns are coloured.
                        var cellColor = index == 0 && column > 0
                            ? (column == 1 ? Color.FromArgb(119, 179, 255) : Color.FromArgb(255, 138, 152))
                            : main;
                        // The header row starts Fit at size 13.5 and the others at 16, each
                        // against the cell width.
                        Draw(g, cells[column], Fit(g, cells[column], index == 0 ? 13.5f : 16, FontStyle.Bold, clip.Width, "@bold"),
                            cellColor, clip, AlignLeft);
                        left += width;
                    }
                }
                else
                {
                    var value = ValueArea(index, area);
                    var help = row.Help();
                    // Space for the badge art: the smaller of 42 units and the row height minus 6,
                    // plus an 8-unit margin. It is 0 without a BadgeKey. Example: rowH 60 at scale
                    // 1 gives min(42, 54) + 8 = 50.
                    var badge = row.BadgeKey == null ? 0 : Math.Min(42 * UiScale, area.Height - 6 * UiScale) + 8 * UiScale;
                    if (row.BadgeKey != null)
                    {
                        var art = owner.AchievementBadge(row.BadgeKey);
                        // The art is square, the badge width minus its margin, and vertically
                        // centred. Nothing is drawn when AchievementBadge returns null, but the
                        // space stays reserved.
                        var artSize = badge - 8 * UiScale;
                        if (art != null)
                            g.DrawImage(art, new RectangleF(area.X + 12 * UiScale, area.Y + (area.Height - artSize) / 2f, artSize, artSize));
                    }
                    // The title's room is whatever TitleRoom gives for this row, less the badge
                    // space, and at least 1.
                    var titleWidth = Math.Max(1, TitleRoom(index) - badge);
                    var title = Fit(g, row.Title, 16.5f, FontStyle.Regular, titleWidth, "@semi");
                    var titleHeight = title.GetHeight(g);
                    var smallHeight = small.GetHeight(g);
                    if (!string.IsNullOrEmpty(help))
                    {
                        // Title and help are centred together in the row.
                        var block = titleHeight + helpLines * smallHeight * 1.08f;
                        var top = area.Y + (area.Height - block) / 2f;
                        Draw(g, row.Title, title, main, new RectangleF(area.X + 22 * UiScale + badge, top, titleWidth, titleHeight + 2), AlignLeft);
                        Draw(g, help, small, on ? Soft : Color.FromArgb(120, Soft),
                            new RectangleF(area.X + 22 * UiScale + badge, top + titleHeight, titleWidth, helpLines * smallHeight * 1.08f + 2),
                            helpLines > 1 ? Wrap : AlignLeft);
                    }
                    else Draw(g, row.Title, title, main, new RectangleF(area.X + 22 * UiScale + badge, area.Y, titleWidth, area.Height), AlignLeft);
                    var current = row.Value();
                    // Rows with a Change action that are not toggles show a value between left and
                    // right arrows.
                    if (row.Change != null && !row.Toggle)
                    {
                        // Arrows are brighter on the focused row; a disabled row overrides either
                        // brightness with alpha 40.
                        var arrowColor = mine ? Color.FromArgb(230, 255, 255, 255) : Color.FromArgb(120, 255, 255, 255);
                        arrowColor = on ? arrowColor : Color.FromArgb(40, 255, 255, 255);
                        Arrow(g, value.Left + 14 * UiScale, area.Y + area.Height / 2f, -1, arrowColor);
                        Arrow(g, value.Right - 14 * UiScale, area.Y + area.Height / 2f, 1, arrowColor);
                        // The value text keeps 30 units on each side clear for the arrows.
                        var inner = new RectangleF(value.Left + 30 * UiScale, area.Y, value.Width - 60 * UiScale, area.Height);
                        var label = Fit(g, current, 17, FontStyle.Bold, inner.Width, "@bold");
                        // Rows with a level draw the value above a bar filled to that level.
                        if (row.Level != null)
                        {
                            // The value is raised 6 units to leave room for the bar beneath it.
                            Draw(g, current, label, main, new RectangleF(inner.X, area.Y - 6 * UiScale, inner.Width, area.Height), AlignCenter);
                            // The bar is 4 units tall, 17 units above the row bottom and inset 10
                            // units from the text box.
                            var bar = new RectangleF(inner.X + 10 * UiScale, area.Y + area.Height - 17 * UiScale, inner.Width - 20 * UiScale, 4 * UiScale);
                            Fill(g, bar, 2 * UiScale, Color.FromArgb(40, 255, 255, 255));
                            // Level() is read as a percentage of the bar width. Example: a
                            // 200-unit bar at level 50 fills 100 units.
                            Fill(g, new RectangleF(bar.X, bar.Y, bar.Width * row.Level() / 100, bar.Height), 2 * UiScale, Accent);
                        }
                        else Draw(g, current, label, main, inner, AlignCenter);
                    }
                    else if (row.Toggle)
                    {
                        // The switch shows as on only when the value text is exactly "Ligado"; any
                        // other text draws the off position.
                        var switchedOn = current == "Ligado";
                        // The switch is 42 by 22 units, 6 units in from the value box's right edge
                        // and vertically centred.
                        var switchBox = new RectangleF(value.Right - 48 * UiScale, area.Y + area.Height / 2f - 11 * UiScale, 42 * UiScale, 22 * UiScale);
                        Fill(g, switchBox, 11 * UiScale, !on ? Color.FromArgb(30, 255, 255, 255) : (switchedOn ? Accent : Color.FromArgb(60, 255, 255, 255)));
                        var dot = 16 * UiScale;
                        // The 16-unit knob sits 3 units inside the track, on the right when on. A
                        // radius of half its size makes it a circle.
                        Fill(g, new RectangleF(switchedOn ? switchBox.Right - dot - 3 * UiScale : switchBox.X + 3 * UiScale, switchBox.Y + 3 * UiScale, dot, dot), dot / 2, on ? Color.White : Color.FromArgb(120, 255, 255, 255));
                        // The value text is right-aligned to end 58 units before the value box's
                        // right edge, which keeps it clear of the switch.
                        Draw(g, current, Fit(g, current, 15.5f, FontStyle.Bold, value.Width - 62 * UiScale, "@bold"), main,
                            new RectangleF(value.Left, area.Y, value.Width - 58 * UiScale, area.Height), AlignRight);
                    }
                    else
                    {
                        // Only enabled rows with an Activate action and no StatePath count as
                        // clickable. They get a trailing chevron and a bold size-17 start for Fit.
                        var clickable = row.Activate != null && row.StatePath == null && on;
                        var words = current + (clickable ? "  ›" : "");
                        // Info rows and rows with a StatePath draw their value in Soft.
                        Draw(g, words, Fit(g, words, clickable ? 17 : 15, clickable ? FontStyle.Bold : FontStyle.Regular, value.Width - 12 * UiScale, clickable ? "@bold" : null),
                            row.Info || row.StatePath != null ? Soft : main,
                            new RectangleF(value.Left, area.Y, value.Width - 8 * UiScale, area.Height), AlignRight);
                    }
                }
            }
            // Restores the clip from before the list so the scrollbar can sit outside listArea.
            g.Restore(saved);
            // The scrollbar: a track and a thumb on the right, only while the list is longer than the space it has.
            if (ContentHeight > listArea.Height + 1)
            {
                // The thumb is proportional to the visible share, at least 30 units. Example: list
                // 500, content 1000 gives a 250 thumb; scroll 250 of a possible 500 puts it (500 −
                // 250) × 250 / 500 = 125 down.
                var travel = listArea.Height;
                var thumbHeight = Math.Max(30 * UiScale, travel * listArea.Height / ContentHeight);
                // Math.Max(1, …) guards the division when the content barely exceeds the list.
                var thumb = (travel - thumbHeight) * scroll / Math.Max(1, ContentHeight - listArea.Height);
                // The track is 4 units wide, 8 units to the right of the list, and as tall as the
                // list.
                Fill(g, new RectangleF(listArea.Right + 8 * UiScale, listArea.Y, 4 * UiScale, travel), 2 * UiScale, Color.FromArgb(18, 255, 255, 255));
                Fill(g, new RectangleF(listArea.Right + 8 * UiScale, listArea.Y + thumb, 4 * UiScale, thumbHeight), 2 * UiScale, Color.FromArgb(110, 255, 255, 255));
            }
        }

        private void Arrow(Graphics g, float x, float y, int direction, Color color)
        {
            // The triangle's tip is half the width from x, pointing left for a negative direction
            // and right otherwise. height is used as a half-height, so the triangle is 8 units
            // wide and 18 tall.
            var width = 8 * UiScale;
            var height = 9 * UiScale;
            using (var brush = new SolidBrush(color))
            {
                if (direction < 0) g.FillPolygon(brush, new[] { new PointF(x - width / 2, y), new PointF(x + width / 2, y - height), new PointF(x + width / 2, y + height) });
                else g.FillPolygon(brush, new[] { new PointF(x + width / 2, y), new PointF(x - width / 2, y - height), new PointF(x - width / 2, y + height) });
            }
        }

        // A card with an optional heading. Returns the rectangle inside it.
        private RectangleF CardBox(Graphics g, RectangleF r, string title)
        {
            // Card corners use a 12-unit radius with a faint fill and a hairline.
            Fill(g, r, 12 * UiScale, Color.FromArgb(12, 255, 255, 255));
            Outline(g, r, 12 * UiScale, Color.FromArgb(22, 255, 255, 255), Math.Max(1, UiScale));
            // Content starts below the title strip, or 16 units down when there is no title.
            var top = title != null ? CardTitleHeight(g) : 16 * UiScale;
            if (title != null)
                Draw(g, title, Fit(g, title, 16, FontStyle.Regular, r.Width - 40 * UiScale, "@title"),
                    Color.White, new RectangleF(r.X + 20 * UiScale, r.Y + 12 * UiScale, r.Width - 40 * UiScale, GetFont(16, FontStyle.Regular, "@title").GetHeight(g) + 2), AlignLeft);
            // The inner rectangle is inset 20 units on each side and 14 at the bottom, and is
            // never less than 1 unit tall.
            return new RectangleF(r.X + 20 * UiScale, r.Y + top, r.Width - 40 * UiScale, Math.Max(1, r.Height - top - 14 * UiScale));
        }

        // The title strip's own height, from one source for the card's painting and measuring.
        private float CardTitleHeight(Graphics g)
        {
            // Rounded to a whole pixel: 12 units above, the title font height, then 12 below.
            // PaintSide adds this same value when sizing cards, so the measured and painted
            // heights agree.
            return (float)Math.Round(12 * UiScale + GetFont(16, FontStyle.Regular, "@title").GetHeight(g) + 12 * UiScale);
        }

        // The right-hand column: the frame picker or memory cards on their sections, otherwise the
        // PC card on the first section, the focused row's help, and the button hints on the controls section.
        private void PaintSide(Graphics g)
        {
            // Only the frame section fills thumbAreas; every other section leaves it empty after
            // this paint.
            thumbAreas.Clear();
            var side = sideArea;
            // The frame and memory sections replace the whole column and return early.
            if (section == 3)
            {
                PaintBezelSide(g, side);
                return;
            }
            if (section == 4)
            {
                PaintMemorySide(g, side);
                return;
            }
            // y tracks the next free position; each card placed adds its height plus a 14-unit
            // gap.
            var y = side.Y;
            if (section == 0)
            {
                // The machine values are indexed 0 to 3 in the same order as the labels.
                var machine = owner.TvMachine();
                var labels = new[] { "Processador", "Placa de vídeo", "Tela", "Escala do Windows" };
                var labelFont = GetFont(11.5f, FontStyle.Regular, null);
                var labelHeight = labelFont.GetHeight(g);
                var valueHeight = GetFont(15.5f, FontStyle.Bold, "@bold").GetHeight(g);
                var tileHeight = labelHeight + valueHeight + 12 * UiScale;
                var profileHeight = GetFont(15.5f, FontStyle.Bold, "@bold").GetHeight(g) + GetFont(12.5f, FontStyle.Regular, null).GetHeight(g) + 6 * UiScale;
                var drawing = Launcher.LastDrawing();
                // An empty string counts as absent, so no blank line is reserved for it.
                if (string.IsNullOrEmpty(drawing)) drawing = null;
                var drawingHeight = drawing != null ? GetFont(12.5f, FontStyle.Regular, null).GetHeight(g) + 2 : 0f;
                // The card height is the sum of the title strip, two tile rows with an 8-unit gap,
                // a 14-unit gap, the profile lines, the optional drawing line and 18 units at the
                // bottom. It must stay in step with the positions used below.
                var cardHeight = CardTitleHeight(g) + 2 * tileHeight + 8 * UiScale + 14 * UiScale + profileHeight + drawingHeight + 18 * UiScale;
                var inner = CardBox(g, new RectangleF(side.X, y, side.Width, cardHeight), "Seu PC");
                var tileWidth = (inner.Width - 12 * UiScale) / 2f;
                for (var index = 0; index < 4; index++)
                {
                    // A 2×2 grid: index % 2 picks the column and index / 2 the row. Example: index
                    // 3 lands at column 1, row 1.
                    var tile = new RectangleF(inner.X + index % 2 * (tileWidth + 12 * UiScale), inner.Y + index / 2 * (tileHeight + 8 * UiScale), tileWidth, tileHeight);
                    Fill(g, tile, 7 * UiScale, Color.FromArgb(14, 255, 255, 255));
                    var room = tile.Width - 20 * UiScale;
                    Draw(g, labels[index], Fit(g, labels[index], 11.5f, FontStyle.Regular, room, null), Soft,
                        new RectangleF(tile.X + 10 * UiScale, tile.Y + 5 * UiScale, room, labelHeight + 1), AlignLeft);
                    Draw(g, machine[index], Fit(g, machine[index], 15.5f, FontStyle.Bold, room, "@bold"), Color.White,
                        new RectangleF(tile.X + 10 * UiScale, tile.Y + 5 * UiScale + labelHeight, room, valueHeight + 2), AlignLeft);
                }
                var profile = Launcher.RecommendedProfile();
                // RecommendedProfile's result is used directly as an index into TvProfileNames.
                var verdict = "Perfil indicado: " + Launcher.TvProfileNames[profile];
                var verdictFont = Fit(g, verdict, 15.5f, FontStyle.Bold, inner.Width, "@bold");
                // The verdict sits below both tile rows, their 8-unit gap and the 14-unit gap, the
                // same sum counted in cardHeight.
                var verdictArea = new RectangleF(inner.X, inner.Y + 2 * tileHeight + 8 * UiScale + 14 * UiScale, inner.Width, verdictFont.GetHeight(g) + 2);
                Draw(g, verdict, verdictFont, Color.FromArgb(127, 224, 160), verdictArea, AlignLeft);
                var reasonFont = Fit(g, Launcher.recommendedReason, 12.5f, FontStyle.Regular, inner.Width, null);
                Draw(g, Launcher.recommendedReason, reasonFont, Soft,
                    new RectangleF(inner.X, verdictArea.Bottom, inner.Width, reasonFont.GetHeight(g) + 2), AlignLeft);
                if (drawing != null)
                {
                    var drawingFont = Fit(g, drawing, 12.5f, FontStyle.Regular, inner.Width, null);
                    // The drawing line goes directly below the reason line.
                    Draw(g, drawing, drawingFont, Soft,
                        new RectangleF(inner.X, verdictArea.Bottom + reasonFont.GetHeight(g) + 2, inner.Width, drawingFont.GetHeight(g) + 2), AlignLeft);
                }
                y += cardHeight + 14 * UiScale;
            }
            // The help card appears only for a valid focused row and only while at least 80 units
            // of the column remain.
            if (focus >= 0 && focus < rows.Count && y < side.Bottom - 80 * UiScale)
            {
                var row = rows[focus];
                var help = row.Help();
                if (string.IsNullOrEmpty(help))
                    help = "Valor atual: " + row.Value() + ".";
                var font = GetFont(15, FontStyle.Regular, null);
                var textHeight = TextHeight(g, help, font, Math.Max(10, side.Width - 40 * UiScale));
                // The card is clamped to the space left in the column.
                var cardHeight = Math.Min(side.Bottom - y, CardTitleHeight(g) + textHeight + 20 * UiScale);
                var inner = CardBox(g, new RectangleF(side.X, y, side.Width, cardHeight), row.Title);
                // The text box reaches 6 units into the card's bottom margin so a final wrapped
                // line is not cut.
                Draw(g, help, font, Color.FromArgb(214, 222, 235), new RectangleF(inner.X, inner.Y, inner.Width, inner.Height + 6 * UiScale), Wrap);
                y += cardHeight + 14 * UiScale;
            }
            // Button hints appear only on section 2 and need 120 units free; the card is at most
            // 170 units tall.
            if (section == 2 && y < side.Bottom - 120 * UiScale)
            {
                var inner = CardBox(g, new RectangleF(side.X, y, side.Width, Math.Min(side.Bottom - y, 170 * UiScale)), "No launcher");
                var line = inner.Y + 4 * UiScale;
                var buttons = new[] { PadConfirm, PadBack, PadPrevious, PadGamePrevious };
                var hints = new[] { "Confirma ou liga e desliga", "Volta ao início", "Trocam de seção (com o seguinte)", "Escolhem o jogo na Moldura" };
                // Lines are 30 units apart. The loop stops once a 26-unit line would pass the
                // inner bottom by more than 10 units.
                for (var index = 0; index < buttons.Length && line + 26 * UiScale < inner.Bottom + 10 * UiScale; index++, line += 30 * UiScale)
                {
                    var width = Glyph(g, ButtonName(buttons[index]), inner.X, line + 12 * UiScale, 0.8f);
                    // The previous buttons are drawn paired with their next counterparts, and the
                    // hint text starts after both glyphs.
                    if (buttons[index] == PadPrevious)
                        width += Glyph(g, ButtonName(PadNext), inner.X + width + 4 * UiScale, line + 12 * UiScale, 0.8f) + 4 * UiScale;
                    if (buttons[index] == PadGamePrevious)
                        width += Glyph(g, ButtonName(PadGameNext), inner.X + width + 4 * UiScale, line + 12 * UiScale, 0.8f) + 4 * UiScale;
                    var room = inner.Width - width - 12 * UiScale;
                    Draw(g, hints[index], Fit(g, hints[index], 13.5f, FontStyle.Regular, room, null), Color.FromArgb(214, 222, 235),
                        new RectangleF(inner.X + width + 12 * UiScale, line, room, 24 * UiScale), AlignLeft);
                }
            }
        }

        // A frame rendered once per game, style and size, then kept; the cache is emptied past 40 images.
        private Bitmap BezelImage(string key, int width, int height)
        {
            // The key includes the game, the style key and the pixel size, so any resize creates
            // new entries.
            var cacheKey = game + "|" + key + "|" + width + "x" + height;
            Bitmap image;
            if (bezelCache.TryGetValue(cacheKey, out image)) return image;
            // Once the cache holds more than 40 images, a miss disposes all of them and starts
            // over. A returned bitmap must therefore not be kept past the next call.
            if (bezelCache.Count > 40)
            {
                foreach (var old in bezelCache.Values) old.Dispose();
                bezelCache.Clear();
            }
            // At least 1×1, because a Bitmap cannot have a zero dimension.
            image = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (var canvas = Graphics.FromImage(image))
            {
                canvas.SmoothingMode = SmoothingMode.AntiAlias;
                canvas.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The frame is painted at the requested size with antialiasing and bicubic
                // interpolation.
                owner.PaintTvBezel(canvas, new Rectangle(0, 0, width, height), game, key);
            }
            bezelCache.Add(cacheKey, image);
            return image;
        }

        private void PaintPreview(Graphics g, RectangleF r)
        {
            // The preview shows the current style for the current game. The panel size is
            // truncated to whole pixels, which also forms the cache key.
            var key = owner.TvBezelKey(game);
            var image = BezelImage(key, (int)r.Width, (int)r.Height);
            g.DrawImage(image, r.X, r.Y, r.Width, r.Height);
            Outline(g, r, 6 * UiScale, Color.FromArgb(40, 255, 255, 255), Math.Max(1, UiScale));
            // The name, on a dark strip at the foot of the image.
            var strip = new RectangleF(r.X, r.Bottom - 40 * UiScale, r.Width, 40 * UiScale);
            // The gradient runs from transparent to black at alpha 190, darkening the foot of the
            // image so the white label reads.
            using (var veil = new LinearGradientBrush(strip, Color.FromArgb(0, 0, 0, 0), Color.FromArgb(190, 0, 0, 0), LinearGradientMode.Vertical))
                g.FillRectangle(veil, strip);
            var label = new RectangleF(r.X + 10 * UiScale, r.Bottom - 34 * UiScale, r.Width - 20 * UiScale, 26 * UiScale);
            // A game suffix is added unless game is 2, followed by a note about a 16:9 screen.
            Draw(g, Launcher.TvBezelName(key) + (game == 2 ? "" : " · GT1") + " — como fica numa tela 16:9", GetFont(13, FontStyle.Bold, null), Color.White, label, AlignLeft);
        }

        // The selected style's preview on top, the styles as 16:9 thumbnails with their names beneath.
        private void PaintBezelSide(Graphics g, RectangleF side)
        {
            const int columns = 4;
            var gap = 10 * UiScale;
            // Four thumbnails share the width with 10-unit gaps, each 16:9.
            var thumb = (side.Width - (columns - 1) * gap) / columns;
            var thumbH = thumb * 9 / 16;
            // The preview is the full width at 16:9, capped by what remains after two thumbnail
            // rows (each row the thumbnail plus 26 for its name) and a 16-unit gap, and at least
            // 40 units. Example at scale 1 with a 400×600 column: the thumbnails are 92.5×52.0,
            // the remainder is 427.9, so the preview is 225 tall.
            var previewH = Math.Max(40 * UiScale, Math.Min(side.Width * 9 / 16, side.Height - 2 * (thumbH + 26 * UiScale) - 16 * UiScale));
            if (previewH + 2 * (thumbH + 26 * UiScale) + 16 * UiScale > side.Height)
            {
                // When even that does not fit, the thumbnails shrink instead, to at least 20 units
                // tall, and their width follows at 16:9.
                thumbH = Math.Max(20 * UiScale, (side.Height - previewH - 16 * UiScale) / 2 - 26 * UiScale);
                thumb = thumbH * 16 / 9;
            }
            // The preview panel is centred horizontally at 16:9 for its height.
            var panel = new RectangleF(side.X + (side.Width - previewH * 16 / 9) / 2, side.Y, previewH * 16 / 9, previewH);
            PaintPreview(g, panel);
            var y = panel.Bottom + 16 * UiScale;
            var current = owner.TvBezelKey(game);
            for (var index = 0; index < Launcher.BezelStyles.Length; index++)
            {
                // For game 2 each style key gets that game's suffix, so it matches TvBezelKey's
                // result and the cache stays separate per game.
                var style = game == 2 ? Launcher.BezelStyles[index] + "-gt2" : Launcher.BezelStyles[index];
                // Thumbnails wrap every four columns into rows of thumbnail height plus 26 units
                // for the name.
                var cell = new RectangleF(side.X + (index % columns) * (thumb + gap), y + (index / columns) * (thumbH + 26 * UiScale),
                    thumb, thumbH);
                // Stops at the first thumbnail whose name would pass the bottom; later styles are
                // neither drawn nor added to thumbAreas.
                if (cell.Bottom + 20 * UiScale > side.Bottom + 2) break;
                g.DrawImage(BezelImage(style, (int)thumb, (int)thumbH), cell);
                // A thumbnail is selected when its key, suffix included, equals the current style
                // key; it gets a 3-unit accent outline.
                var selected = style == current;
                Outline(g, cell, 5 * UiScale, selected ? Accent : Color.FromArgb(30, 255, 255, 255), selected ? 3 * UiScale : Math.Max(1, UiScale));
                var name = Fit(g, Launcher.BezelStyleNames[index], 12, selected ? FontStyle.Bold : FontStyle.Regular, cell.Width + 8 * UiScale, null);
                Draw(g, Launcher.BezelStyleNames[index], name, selected ? Color.White : Soft,
                    new RectangleF(cell.X - 6 * UiScale, cell.Bottom + 2 * UiScale, cell.Width + 12 * UiScale, name.GetHeight(g) + 2), AlignCenter);
                // Each cell is recorded with its style key for hit testing.
                thumbAreas.Add(new KeyValuePair<RectangleF, string>(cell, style));
            }
        }
    }
}

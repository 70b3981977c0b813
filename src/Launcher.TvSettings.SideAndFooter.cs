/*
 * Paints the settings screen's memory card side panel and the footer, maps pad actions to button
 * labels for the current input device, and handles the login buttons and the main row action. The
 * side panel draws up to two memory cards, each with a 15-block usage grid and up to four save
 * rows, then a preview of the focused row's save-state image in the space left below. The footer
 * measures its hints and the play button before drawing them, shrinks or drops hint labels until
 * they fit, and stores playArea and backArea. Glyph draws one button icon and returns its width,
 * so callers can move x forward along a line of hints.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed partial class Launcher : Form {
    private sealed partial class TvSettings : Control {
        /// <summary>
        /// PrimaryAccent colours game 1 saves and SecondaryAccent colours game 2 saves in the
        /// memory card grid and rows.
        /// </summary>
        static readonly Color PrimaryAccent = Color.FromArgb(47, 140, 255);
        static readonly Color SecondaryAccent = Color.FromArgb(229, 48, 58);
        static readonly Color Ink = Color.FromArgb(9, 12, 18);
        static readonly Color Dim = Color.FromArgb(146, 157, 178);
        static readonly Color Soft = Color.FromArgb(176, 190, 210);
        static readonly Color InputBack = Color.FromArgb(26, 32, 44);
        static readonly Color ErrorText = Color.FromArgb(255, 138, 138);
        /// <summary>
        /// The single-line formats never wrap and cut overflowing text with an ellipsis; Wrap
        /// allows wrapping and trims at a word.
        /// </summary>
        static readonly StringFormat AlignLeft = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        static readonly StringFormat AlignCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        static readonly StringFormat AlignRight = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        static readonly StringFormat Wrap = new StringFormat { Trimming = StringTrimming.EllipsisWord };
        /// <summary>
        /// Focusable surface that claims arrows, Return and Escape as input keys, so they reach its
        /// key events instead of being used for focus movement or dialog keys.
        /// </summary>
        private sealed class LoginSurface : Control {
            public LoginSurface() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = true;
            }
            protected override bool IsInputKey(Keys keyData) {
                switch (keyData & Keys.KeyCode) {
                    case Keys.Up: case Keys.Down:
                    case Keys.Left: case Keys.Right:
                    case Keys.Return: case Keys.Escape:
                        return true;
                }
                return base.IsInputKey(keyData);
            }
        }
        private void PaintMemorySide(Graphics g, RectangleF side) {
            float y = side.Y;
            Font rowFont = GetFont(13.5f, FontStyle.Regular, null);
            // The slot size is capped at 24 and shrinks so that 15 blocks fit; 84 is the 14 gaps
            // of 6 between them. For example, a width of 400 at scale 1 gives (400 - 40 - 84) / 15
            // = 18.4.
            float rowHeight = rowFont.GetHeight(g) + 4f * UiScale, slot = Math.Min(24f * UiScale, (side.Width - 40f * UiScale - 84f * UiScale) / 15f);
            for (int i = 1; i <= 2; i++) {
                string path = MemoryCardPath(i);
                List<CardSave> saves = owner.ReadCardSaves(path);
                // An unreadable card (null saves) gets no rows, and an empty card still gets one
                // row for "Vazio". Otherwise the count is clamped to between 1 and 4.
                int rows = saves == null ? 0 : Math.Max(1, Math.Min(4, saves.Count));
                float card = CardTitleHeight(g) + slot + 12f * UiScale + rows * rowHeight + 18f * UiScale;
                // A card that would spill past the panel stops the loop, so card 2 is skipped when
                // there is no room for it.
                if (y + card > side.Bottom) break;
                RectangleF box = CardBox(g, new RectangleF(side.X, y, side.Width, card), "Cartão " + i);
                int used = saves == null ? 0 : saves.Sum(save => save.Blocks.Count);
                // The status text tells three cases apart: no file yet, a file that could not be
                // read (null), and the number of blocks used out of 15.
                string state = !File.Exists(path) ? "Ainda não criado" : saves == null ? "Danificado" : used + " de 15 blocos";
                Font small = GetFont(13f, FontStyle.Regular, null); Draw(g, state, small, Soft, new RectangleF(box.X, y + 12f * UiScale, box.Width, small.GetHeight(g) + 2f), AlignRight);
                Color[] slots = new Color[16];
                // Slots are indexed by block cell number, and the grid reads indices 1 to 15; a
                // slot left at its default colour has alpha 0 and is drawn as an empty block.
                if (saves != null) foreach (CardSave save in saves) foreach (int cell in save.Blocks) slots[cell] = save.Game == 1 ? PrimaryAccent : save.Game == 2 ? SecondaryAccent : Color.FromArgb(150, 160, 178);
                for (int block = 0; block < 15; block++) Fill(g, new RectangleF(box.X + block * (slot + 6f * UiScale), box.Y + 2f * UiScale, slot, slot), 4f * UiScale, slots[block + 1].A > 0 ? slots[block + 1] : Color.FromArgb(22, 255, 255, 255));
                float rowY = box.Y + slot + 12f * UiScale;
                if (saves != null && saves.Count == 0) Draw(g, "Vazio", rowFont, Soft, new RectangleF(box.X, rowY, box.Width, rowHeight), AlignLeft);
                if (saves != null) for (int row = 0; row < saves.Count && row < rows; row++) {
                    // When there are more saves than rows, the last row becomes a summary. For
                    // example, 6 saves with 4 rows show three names and then "+ 3 saves" (6 - 4 +
                    // 1), which counts every save not listed.
                    CardSave save = saves[row]; string text = row == rows - 1 && saves.Count > rows ? "+ " + (saves.Count - rows + 1) + " saves" : SaveName(save) + " · " + save.Blocks.Count + (save.Blocks.Count == 1 ? " bloco" : " blocos");
                    Color color = save.Game == 1 ? PrimaryAccent : save.Game == 2 ? SecondaryAccent : Color.FromArgb(150, 160, 178);
                    Fill(g, new RectangleF(box.X, rowY + rowHeight / 2f - 4f * UiScale, 8f * UiScale, 8f * UiScale), 4f * UiScale, color);
                    Draw(g, text, Fit(g, text, 13.5f, FontStyle.Regular, box.Width - 16f * UiScale, null), Color.FromArgb(214, 222, 235), new RectangleF(box.X + 16f * UiScale, rowY, box.Width - 16f * UiScale, rowHeight), AlignLeft);
                    rowY += rowHeight;
                }
                y += card + 12f * UiScale;
            }
            // The preview uses whatever height remains, up to three quarters of the panel width,
            // and is drawn only when the image loaded and that height exceeds 60 scaled pixels.
            if (focus >= 0 && focus < rows.Count && rows[focus].StatePath != null) {
                Bitmap state = StateImage(rows[focus].StatePath);
                float card = Math.Min(side.Bottom - y, side.Width * 3f / 4f);
                if (state != null && card > 60f * UiScale) {
                    RectangleF box = CardBox(g, new RectangleF(side.X, y, side.Width, card), rows[focus].Title);
                    // A single scale factor keeps the image's aspect ratio; the image is centred
                    // horizontally and aligned to the top of the box.
                    float fit = Math.Min(box.Width / state.Width, box.Height / state.Height);
                    g.DrawImage(state, box.X + (box.Width - state.Width * fit) / 2f, box.Y, state.Width * fit, state.Height * fit);
                }
            }
        }
        /// <summary>
        /// Loads path + ".bmp" once per path and caches the result, including null for a missing or
        /// unreadable file, so painting never retries the disk. The bitmap is copied so the file
        /// handle held by Image.FromFile is released. IO, out-of-memory (GDI+ reports bad image
        /// data this way) and argument errors give null; any other exception propagates.
        /// </summary>
        private Bitmap StateImage(string path) {
            if (stateCache.TryGetValue(path, out Bitmap image)) return image;
            image = null;
            try { if (File.Exists(path + ".bmp")) using (Image source = Image.FromFile(path + ".bmp")) image = new Bitmap(source); }
            catch (Exception ex) { if (ex is IOException || ex is OutOfMemoryException || ex is ArgumentException) { } else throw; }
            stateCache[path] = image;
            return image;
        }
        /// <summary>
        /// Sets playArea and backArea as side effects while drawing the footer.
        /// </summary>
        private void PaintFooter(Graphics g) {
            using (var rule = new Pen(Color.FromArgb(22, 255, 255, 255), Math.Max(1f, UiScale))) g.DrawLine(rule, 0, footerTop, ClientSize.Width, footerTop);
            float centerY = footerTop + (ClientSize.Height - footerTop) / 2f;
            // The button is dimmed while the owner is busy. Its label opens the GT2 mode picker
            // when GT2 is shown, and otherwise asks for a disc when nothing is installed.
            bool ready = !owner.busy; string label = ShownGame == 2 ? "Selecionar modo do GT2" : !owner.installed ? "Selecionar disco" : "Jogar Gran Turismo";
            Font actionFont = GetFont(17f, FontStyle.Bold, "@bold");
            // Glyph is called at x = -1000 only to measure its width off screen. The inset covers
            // the start glyph (controller only), the play triangle and the padding that come
            // before the label.
            float leftInset = ready ? (Keyboard ? 22f * UiScale + 20f * UiScale : 22f * UiScale + Glyph(g, ButtonName(PadStart), -1000f, 0f, 0.72f) + 26f * UiScale) : 22f * UiScale;
            float playWidth = Math.Max(230f * UiScale, leftInset + TextWidth(g, label, actionFont) + 22f * UiScale);
            // The button never takes more than 45% of the width between the side pads.
            playWidth = Math.Min(playWidth, (ClientSize.Width - 2f * pad) * 0.45f);
            float playHeight = Math.Max(46f * UiScale, actionFont.GetHeight(g) + 18f * UiScale);
            playArea = new RectangleF(ClientSize.Width - pad - playWidth, centerY - playHeight / 2f, playWidth, playHeight);
            TvRow current = focus >= 0 && focus < rows.Count ? rows[focus] : null;
            var hints = new List<KeyValuePair<string, string>>();
            // The hint names the action Enter will actually take on the row under the cursor.
            if (current != null && current.Change != null && current.Enabled()) hints.Add(new KeyValuePair<string, string>(Keyboard ? "← →" : "◀▶", "Alterar"));
            if (current != null && current.Activate != null && current.Enabled() && current.StatePath == null) hints.Add(new KeyValuePair<string, string>(ButtonName(PadConfirm), current.Toggle ? "Ligar/desligar" : current.Change != null ? "Próximo" : "Confirmar"));
            if (section == 0 || section == 3) hints.Add(new KeyValuePair<string, string>(ButtonName(PadSettings), "Padrão"));
            hints.Add(new KeyValuePair<string, string>(ButtonName(PadBack), "Voltar"));
            float available = playArea.X - pad - 16f * UiScale;
            float px = 15f; bool labels = true;
            // Total hint width at font size px, with or without labels, counting the glyph, an
            // 8-pixel gap, the label and 18 pixels of spacing per hint.
            Func<float> width = () => { float total = 0f; Font f = GetFont(px, FontStyle.Regular, null); foreach (KeyValuePair<string, string> h in hints) total += Glyph(g, h.Key, -1000f, 0f, 1f) + (labels ? 8f * UiScale + TextWidth(g, h.Value, f) : 0f) + 18f * UiScale; return total; };
            while (px > 12f && width() > available) px--;
            // If the hints still overflow at 12 points, only the glyphs are drawn.
            if (width() > available) labels = false;
            Font font = GetFont(px, FontStyle.Regular, null); Color color = Color.FromArgb(200, 209, 223);
            float x = pad; backArea = RectangleF.Empty;
            foreach (KeyValuePair<string, string> h in hints) {
                float start = x;
                x += Glyph(g, h.Key, x, centerY, 1f);
                if (labels) {
                    x += 8f * UiScale; float w = TextWidth(g, h.Value, font);
                    DrawAt(g, h.Value, font, color, x, centerY - font.GetHeight(g) / 2f); x += w;
                }
                // The "Voltar" hint is always added, so backArea is always reset here to its glyph
                // and label, padded by 4 pixels on each side.
                if (h.Value == "Voltar") backArea = new RectangleF(start - 4f * UiScale, centerY - 18f * UiScale, x - start + 8f * UiScale, 36f * UiScale);
                x += 18f * UiScale;
            }
            Fill(g, playArea, 8f * UiScale, ready ? Accent : Color.FromArgb(44, 255, 255, 255));
            float textStart = playArea.X + 22f * UiScale;
            if (ready) {
                // On a controller, the start glyph is drawn at 0.72 scale before the triangle,
                // matching the width measured for leftInset.
                if (!Keyboard) textStart += Glyph(g, ButtonName(PadStart), playArea.X + 14f * UiScale, centerY, 0.72f) + 6f * UiScale;
                using (var mark = new SolidBrush(Color.White)) g.FillPolygon(mark, new [] { new PointF(textStart, centerY - 7f * UiScale), new PointF(textStart + 11f * UiScale, centerY), new PointF(textStart, centerY + 7f * UiScale) });
                textStart += 20f * UiScale;
            }
            float textWidth = playArea.Right - textStart - 12f * UiScale;
            Draw(g, label, Fit(g, label, 17f, FontStyle.Bold, textWidth, "@bold"), ready ? Color.White : Color.FromArgb(150, 255, 255, 255), new RectangleF(textStart, playArea.Y, textWidth, playArea.Height), AlignLeft);
        }
        /// <summary>
        /// Any device string other than these three is given the A/B/Y style labels in ButtonName.
        /// </summary>
        private bool Keyboard { get { return device == "Teclado e mouse"; } }
        private bool PlayStation { get { return device == "Controle PlayStation"; } }
        private bool Generic { get { return device == "Controle genérico"; } }
        /// <summary>
        /// Action codes are the pad bits (PadConfirm, PadBack, PadSettings, PadPrevious, PadNext,
        /// PadGamePrevious, PadGameNext); anything else falls to the start or menu button.
        /// </summary>
        private string ButtonName(int action) {
            // For the keyboard, any code not in the list falls back to "Enter", the same as
            // confirm.
            if (Keyboard) switch (action) {
                case PadConfirm: return "Enter"; case PadBack: return "Esc"; case PadSettings: return "R"; case PadPrevious: return "PgUp"; case PadNext: return "PgDn"; case PadGamePrevious: return "1"; case PadGameNext: return "2"; default: return "Enter"; }
            bool ps = PlayStation;
            switch (action) {
                case PadConfirm: return ps ? "ps:cross" : Generic ? "1" : "A";
                case PadBack: return ps ? "ps:circle" : Generic ? "2" : "B";
                case PadSettings: return ps ? "ps:triangle" : Generic ? "4" : "Y";
                case PadPrevious: return ps ? "L1" : Generic ? "L1" : "LB";
                case PadNext: return ps ? "R1" : Generic ? "R1" : "RB";
                case PadGamePrevious: return ps ? "L2" : Generic ? "L2" : "LT";
                case PadGameNext: return ps ? "R2" : Generic ? "R2" : "RT";
                default: return ps ? "ps:options" : "ps:menu"; }
        }
        /// <summary>
        /// Draws one button icon centred on centerY at x and returns the width it used. PlayStation
        /// and single-character face labels become circles, menu and options become a pill with
        /// three bars, "◀▶" becomes a pill with two arrows, and anything else becomes a rounded
        /// badge widened to fit its text.
        /// </summary>
        private float Glyph(Graphics g, string name, float x, float centerY, float scale) {
            Font small = GetFont(12f * scale, FontStyle.Bold, null);
            float size = Math.Max(26f * UiScale * scale, small.GetHeight(g) + 8f * UiScale * scale);
            // Keyboard "1" and "2" also match here and are drawn as round grey buttons, while "R",
            // "Esc" or "PgUp" take the badge path.
            if (name.StartsWith("ps:") || name.Length == 1 && "AB Y1234".Contains(name)) {
                var round = new RectangleF(x, centerY - size / 2f, size, size);
                Color fill = name == "A" ? Color.FromArgb(31, 122, 58) : name == "B" ? Color.FromArgb(154, 39, 48) : name == "Y" ? Color.FromArgb(160, 122, 16) : Color.FromArgb(46, 54, 74);
                if (name == "ps:menu" || name == "ps:options") {
                    var pill = new RectangleF(x, centerY - size * 0.36f, size * 1.1f, size * 0.72f);
                    Fill(g, pill, size * 0.2f, Color.FromArgb(46, 54, 74));
                    using (var bars = new Pen(Color.White, 1.6f * UiScale * scale)) for (int i = -1; i <= 1; i++) g.DrawLine(bars, pill.X + pill.Width * 0.3f, centerY + i * 4 * UiScale * scale, pill.Right - pill.Width * 0.3f, centerY + i * 4 * UiScale * scale);
                    return pill.Width;
                }
                using (var brush = new SolidBrush(fill)) g.FillEllipse(brush, round);
                float cx = x + size / 2f, r = size * 0.22f;
                using (var pen = new Pen(Color.White, 2f * UiScale * scale)) {
                    if (name == "ps:cross") { pen.Color = Color.FromArgb(124, 178, 232); g.DrawLine(pen, cx - r, centerY - r, cx + r, centerY + r); g.DrawLine(pen, cx - r, centerY + r, cx + r, centerY - r); }
                    else if (name == "ps:circle") { pen.Color = Color.FromArgb(255, 110, 110); g.DrawEllipse(pen, cx - r, centerY - r, r * 2f, r * 2f); }
                    else if (name == "ps:triangle") { pen.Color = Color.FromArgb(70, 220, 160); g.DrawPolygon(pen, new [] { new PointF(cx, centerY - r * 1.1f), new PointF(cx + r * 1.1f, centerY + r * 0.8f), new PointF(cx - r * 1.1f, centerY + r * 0.8f) }); }
                    else Draw(g, name, small, Color.White, round, AlignCenter);
                }
                return size;
            }
            if (name == "◀▶") {
                var pill = new RectangleF(x, centerY - size / 2f, size * 1.5f, size);
                Fill(g, pill, size / 2f, Color.FromArgb(46, 54, 74));
                Arrow(g, pill.X + pill.Width * 0.3f, centerY, -1, Color.White); Arrow(g, pill.Right - pill.Width * 0.3f, centerY, 1, Color.White);
                return pill.Width;
            }
            float labelWidth = TextWidth(g, name, small);
            var badge = new RectangleF(x, centerY - size / 2f, Math.Max(size, labelWidth + 12f * UiScale * scale), size);
            Fill(g, badge, 6f * UiScale * scale, Color.FromArgb(46, 54, 74));
            if (Keyboard) Outline(g, badge, 6f * UiScale * scale, Color.FromArgb(70, 255, 255, 255), Math.Max(1f, UiScale));
            Draw(g, name, small, Color.White, badge, AlignCenter); return badge.Width;
        }
        /// <summary>
        /// Repaints on focus changes so the focused look updates.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                foreach (Font font in fonts.Values) font.Dispose();
                foreach (Bitmap image in bezelCache.Values) image.Dispose();
                // The state cache can hold null entries, since StateImage caches failed loads.
                foreach (Bitmap image in stateCache.Values) if (image != null) image.Dispose();
                foreach (Bitmap image in logoCache.Values) image.Dispose();
                if (backdrop != null) backdrop.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Dispatches on loginFocus: 0 moves to field 1, 2 shows or hides the password, 4 closes
        /// the login, 5 opens the sign-up page, and any other focus submits unless a login is
        /// already running.
        /// </summary>
        private async void OnLoginButton() {
            if (loginEditor == null) return;
            if (loginFocus == 0) LoginSelect(1);
            else if (loginFocus == 2) LoginToggleShow();
            else if (loginFocus == 4) CloseLogin();
            else if (loginFocus == 5) {
                try { Process.Start("https://retroachievements.org/createaccount.php"); }
                catch (Exception) { LoginReport(Translate("Não foi possível abrir o navegador. Acesse retroachievements.org."), true); }
            }
            else if (!loginBusy) {
                // The editor is captured so the busy callback checks the same instance it started
                // with; loginBusy set through that callback blocks a second submit.
                TextBox editor = loginEditor;
                await owner.ConnectAchievements(loginUser.Text.Trim(), loginPassword.Text, editor, LoginReport, delegate(bool busy) {
                    if (!editor.IsDisposed) { loginBusy = busy; editor.Invalidate(); }
                }, loginGame);
            }
        }
        private async void ActivateRow() {
            // While the owner is busy the action is ignored. When GT2 is shown the disc list
            // opens, and otherwise the owner's primary action runs.
            if (owner.busy) return;
            if (ShownGame == 2) owner.ShowGt2Discs();
            else await owner.PrimaryAction(-1, false);
        }
    }
}

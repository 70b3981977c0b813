/*
 * Partial pieces of the launcher form: small handler objects that start a preview or open a page,
 * the home hub's accessible actions and menu routing, and a custom-drawn title bar with three
 * caption buttons. Home actions are numbered 0 to 4 for menu plates, 5 and 6 for game cards and 7
 * upward for GT2 mode options; `DoDefaultAction` sends each range to menu activation, game
 * selection or a GT2 start. The title bar answers the non-client hit test so only its buttons take
 * the mouse. A press and release on the same button is passed to `owner.TitleButton`. It repaints
 * from a cached backdrop bitmap that is rebuilt when the size changes.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Launcher : Form
{
    /// <summary>
    /// Holds the form and an optional mode for a click handler. `Owner` must be set before the
    /// event fires.
    /// </summary>
    private sealed class PreviewStarter {
        public Launcher Owner;
        public int? previewMode;

        /// <summary>
        /// Moves to the startup monitor, then refreshes installed discs and the device list
        /// concurrently. Only after both finish does it run the primary action, and only when a
        /// mode was given.
        /// </summary>
        public async void OnPreviewRequested(object sender, EventArgs e) {
            Owner.ApplyStartupMonitor();
            await Task.WhenAll(new Task[] {
                Owner.RefreshInstalledDiscs(false),
                Owner.ListDevices(),
            });
            // The form can close while the two refreshes are awaited, so it is checked again
            // before launching.
            if (previewMode.HasValue && !Owner.IsDisposed)
                await Owner.PrimaryAction(previewMode.Value, true);
        }
    }
    /// <summary>
    /// Binds one page index to a click handler. `Starter` and its `Owner` must both be set before
    /// the event fires.
    /// </summary>
    private sealed class PageShortcut {
        public PreviewStarter Starter;
        public int index;

        public void OnPageClicked(object sender, EventArgs e) {
            Starter.Owner.ShowPage(index);
        }
    }
    private sealed partial class HubHome : Control {
        private sealed partial class HomeAction : AccessibleObject
        {
            /// <summary>
            /// Screen rectangle of this action for accessibility clients. It is derived from
            /// art-space coordinates, then scaled and stretched like the painted hub.
            /// </summary>
            public override Rectangle Bounds
            {
                get
                {
                    // `RectangleToScreen` needs a window handle, so an action with no handle, or
                    // an invisible one, reports an empty rectangle.
                    if ((State & AccessibleStates.Invisible) != 0 || !home.IsHandleCreated)
                        return Rectangle.Empty;
                    RectangleF logical;
                    if (index >= 7) {
                        logical = Gt2ModeBounds(index - 7);
                    } else {
                        // Menu plates and game cards are polygons, and the bounding box of their
                        // corners is reported.
                        PointF[] corners = index < 5 ? home.MenuPlateCorners(index) : Cards[index - 5];
                        logical = RectangleF.FromLTRB(
                            corners.Min(delegate(PointF p) { return p.X; }), corners.Min(delegate(PointF p) { return p.Y; }),
                            corners.Max(delegate(PointF p) { return p.X; }), corners.Max(delegate(PointF p) { return p.Y; }));
                    }
                    RectangleF viewport = home.Viewport;
                    // Art units map to viewport pixels by width. For example, with a viewport 960
                    // wide at X 40 and an ArtWidth of 1920, scale is 0.5, and logical X 100
                    // becomes (40 + 50) times `stretchX`. The stretch also multiplies the viewport
                    // offset.
                    float scale = viewport.Width / ArtWidth;
                    return home.RectangleToScreen(Rectangle.Round(new RectangleF(
                        (viewport.X + logical.X * scale) * home.stretchX, (viewport.Y + logical.Y * scale) * home.stretchY,
                        logical.Width * scale * home.stretchX, logical.Height * scale * home.stretchY)));
                }
            }

            public override void DoDefaultAction()
            {
                if ((State & AccessibleStates.Invisible) != 0 || home.IsDisposed)
                    return;
                // Accessibility clients may call from another thread. The call is reposted to the
                // UI thread, where the invisible and disposed checks run again.
                if (home.InvokeRequired) {
                    home.BeginInvoke(new Action(DoDefaultAction));
                    return;
                }
                // Menu actions first set the current menu and restore focus, so `ActivateMenu`
                // acts on the plate that was invoked.
                if (index < 5) {
                    home.menu = index;
                    home.RestoreFocus();
                    home.ActivateMenu();
                } else if (index < 7) {
                    home.SelectGame(index - 5);
                } else {
                    // The mode is picked before starting because `StartGt2` launches whatever
                    // `gt2Mode` holds.
                    home.PickGt2Mode(index - 7);
                    home.StartGt2();
                }
            }
        }

        /// <summary>
        /// Shows the GT2 mode picker for game 1, starting from the owner's current disc. Reorder
        /// tells accessibility clients that the child actions changed. The disc refresh runs last,
        /// so the picker appears without waiting for it.
        /// </summary>
        internal async void OpenGt2Picker() {
            SelectGame(1);
            gt2Mode = owner.selectedGt2Disc;
            gt2Picker = true;
            Focus();
            AccessibilityNotifyClients(AccessibleEvents.Reorder, -1);
            NotifyHomeFocus();
            Invalidate();
            await owner.RefreshInstalledDiscs(false);
        }

        /// <summary>
        /// `confirmingGt2` blocks a second start while the refresh is awaited. The `finally` clears
        /// it even when the launch throws or returns early.
        /// </summary>
        internal async void StartGt2() {
            if (confirmingGt2 || owner.busy)
                return;
            confirmingGt2 = true;
            try {
                await owner.RefreshInstalledDiscs(false);
                // The picker may have been closed, the control disposed, or another action started
                // during the await. Any of these cancels the start.
                if (IsDisposed || !gt2Picker || owner.busy)
                    return;
                // The picker is closed before launching, so the launch is not shown on top of the
                // picker.
                CloseGt2Picker();
                await owner.PrimaryAction(gt2Mode, true);
            } finally {
                confirmingGt2 = false;
            }
        }

        /// <summary>
        /// Dispatches on the highlighted plate. Menu values outside 0 to 4 do nothing.
        /// </summary>
        internal async void ActivateMenu() {
            switch (menu) {
            case 0:
                // With game 1 selected, the play plate opens the mode picker instead of launching
                // directly.
                if (selected == 1) {
                    OpenGt2Picker();
                    return;
                }
                await owner.PrimaryAction(-1, false);
                break;
            case 1:
                // `selected` is zero-based, and the achievements view receives it plus one.
                owner.ShowAchievements(selected + 1);
                break;
            case 2:
                owner.ShowPage(1);
                break;
            case 3:
                owner.ShowPage(6);
                break;
            case 4:
                owner.Close();
                break;
            }
        }

        internal async void PlayImportedDisc() {
            // Both values are read before `DismissDiscImport`, which runs first when the import
            // succeeded. A negative mode selects game 0, and any other mode selects game 1.
            int mode = owner.discImportMode;
            bool succeeded = owner.discImportSucceeded;
            SelectGame((mode < 0) ? 0 : 1);
            if (succeeded)
                DismissDiscImport();
            await owner.PrimaryAction(mode, false);
        }
    }
    private sealed class CarbonTitleBar : Control
    {
        private readonly Launcher owner;
        private Bitmap backdrop;
        /// <summary>
        /// -1 means no button. Otherwise the value is a button index from 0 to 2, counted left to
        /// right.
        /// </summary>
        private int hover = -1;
        private int pressed = -1;
        private static readonly Color StripeBlue = Color.FromArgb(28, 84, 240);
        private static readonly Color StripeRed = Color.FromArgb(228, 30, 36);

        public CarbonTitleBar(Launcher owner)
        {
            this.owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            AccessibleName = Translate("Barra de título");
        }

        /// <summary>
        /// Buttons are 1.3 times the bar height wide. At height 30 each one is 39 pixels.
        /// </summary>
        private int ButtonWidth { get { return (int)Math.Round(Height * 1.3); } }

        /// <summary>
        /// Counts buttons inward from the right edge. With Width 400 and button width 39: X 399 and
        /// X 361 give 2, X 360 gives 1, X 322 gives 0, and anything further left gives -1. Points
        /// at or past the right edge also give -1.
        /// </summary>
        internal int ButtonAt(Point formPoint)
        {
            if (formPoint.Y < 0 || formPoint.Y >= Height)
                return -1;
            int fromRight = Width - formPoint.X;
            if (fromRight <= 0)
                return -1;
            int index = 2 - (fromRight - 1) / ButtonWidth;
            return index < 0 ? -1 : index;
        }

        /// <summary>
        /// Index 0 starts three button widths from the right edge, and index 2 ends at the right
        /// edge.
        /// </summary>
        private Rectangle ButtonRect(int index) { return new Rectangle(Width - (3 - index) * ButtonWidth, 0, ButtonWidth, Height); }

        protected override void WndProc(ref Message message)
        {
            // 0x84 is WM_NCHITTEST. LParam packs signed 16-bit screen X and Y, and the casts to
            // short keep negative coordinates on monitors left of or above the primary one.
            if (message.Msg == 0x84) {
                long lp = message.LParam.ToInt64();
                Point formPoint = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                // Returning HTTRANSPARENT (-1) passes the hit test to the form beneath, so it can
                // handle caption dragging. The top 4 scaled pixels are passed through even over
                // buttons when not maximized, leaving room for the resize edge.
                if (ButtonAt(formPoint) < 0 || (formPoint.Y < ScaleForDpi(4) && owner.WindowState == FormWindowState.Normal)) {
                    message.Result = new IntPtr(-1);
                    return;
                }
            }
            base.WndProc(ref message);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = ButtonAt(e.Location);
            // Repaints only when the hovered button changes.
            if (index == hover)
                return;
            hover = index;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover == -1 && pressed == -1)
                return;
            hover = pressed = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) {
                // Records the press even when it is off all buttons (-1), so a release over a
                // button does not count as a click.
                pressed = ButtonAt(e.Location);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int wasPressed = pressed;
            // The press is cleared before the callback so the pressed highlight is removed. The
            // click counts only if the release is over the same button that was pressed.
            pressed = -1;
            Invalidate();
            if (e.Button == MouseButtons.Left && wasPressed >= 0 && wasPressed == ButtonAt(e.Location))
                owner.TitleButton(wasPressed);
        }

        private Bitmap Backdrop()
        {
            // Reused while the size matches. Otherwise the old bitmap is disposed, and the new one
            // is at least 1×1 because a bitmap cannot have a zero dimension.
            if (backdrop != null && backdrop.Width == Width && backdrop.Height == Height)
                return backdrop;
            if (backdrop != null)
                backdrop.Dispose();
            backdrop = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (Graphics g = Graphics.FromImage(backdrop)) {
                Rectangle bounds = new Rectangle(0, 0, backdrop.Width, backdrop.Height);
                using (HatchBrush weave = new HatchBrush(HatchStyle.DarkDownwardDiagonal, Color.FromArgb(36, 39, 45), Color.FromArgb(12, 14, 17)))
                    g.FillRectangle(weave, bounds);
                using (Pen highlight = new Pen(Color.FromArgb(185, 192, 202)))
                    g.DrawLine(highlight, 0, 0, Width, 0);
                // The lower chrome band is one DPI-scaled pixel plus one row tall, and sits just
                // above the bottom shadow row.
                int striped = Math.Max(1, ScaleForDpi(1));
                Rectangle lowerLimb = new Rectangle(0, Height - striped - 1, Width, striped + 1);
                // The brush rectangle is one pixel tall and spans the width. The horizontal blend
                // repeats down every row of the band.
                using (LinearGradientBrush sheen = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), 1), Color.Black, Color.Black, LinearGradientMode.Horizontal)) {
                    ColorBlend blend = new ColorBlend(5);
                    blend.Colors = new Color[] { Color.FromArgb(120, 124, 132), Color.FromArgb(236, 238, 242), Color.FromArgb(150, 154, 162), Color.FromArgb(222, 225, 230), Color.FromArgb(110, 114, 122) };
                    blend.Positions = new float[] { 0, 0.18f, 0.5f, 0.78f, 1 };
                    sheen.InterpolationColors = blend;
                    g.FillRectangle(sheen, lowerLimb);
                }
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                    g.FillRectangle(shadow, 0, Height - 1, Width, 1);
            }
            return backdrop;
        }

        // A bar leaning forward, lighter at its top.
        private static void Stripe(Graphics g, float x, float y, float w, float h, Color color)
        {
            // The top edge is shifted right by 45% of the height to make the slant. The gradient
            // rectangle is widened by the lean and padded a pixel above and below so the polygon
            // stays inside one gradient span.
            float lean = h * 0.45f;
            var points = new[] { new PointF(x + lean, y), new PointF(x + w + lean, y), new PointF(x + w, y + h), new PointF(x, y + h) };
            using (var brush = new LinearGradientBrush(new RectangleF(x, y - 1, w + lean, h + 2), ControlPaint.Light(color, 0.45f), color, LinearGradientMode.Vertical))
                g.FillPolygon(brush, points);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.DrawImageUnscaled(Backdrop(), 0, 0);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int striped = Math.Max(1, ScaleForDpi(1));
            int top = Height - striped - 1;
            // Layout is in units of a 33-pixel band. For example, height 36 with a 1-pixel stripe
            // gives top 34 and s of about 1.03.
            float s = top / 33f;
            float stripeX = 10 * s, stripeH = 9 * s, stripeW = 15 * s;
            Stripe(g, stripeX, (top - stripeH) / 2, stripeW, stripeH, StripeBlue);
            Stripe(g, stripeX + stripeW + 3 * s, (top - stripeH) / 2, stripeW, stripeH, StripeRed);

            // A slanted chrome plate behind the caption buttons, edged by blue and red stripes.
            float y = 4 * s, bottom = top - 3 * s;
            float left = ButtonRect(0).Left - 12 * s;
            float right = Width - 5 * s;
            float lean = bottom - y;
            // The plate is skipped when the bar is too short or too narrow to hold it.
            if (lean > 1 && left < right - 20 * s) {
                using (var plate = new GraphicsPath()) {
                    plate.AddPolygon(new[] {
                        new PointF(left + lean * 0.58f, y), new PointF(right - 5 * s, y), new PointF(right, y + 4 * s),
                        new PointF(right, bottom - 5 * s), new PointF(right - 6 * s, bottom), new PointF(left, bottom) });
                    using (var fill = new LinearGradientBrush(new RectangleF(left, y, right - left, lean), Color.FromArgb(50, 54, 61), Color.FromArgb(13, 16, 20), 90)) {
                        g.FillPath(fill, plate);
                    }
                    // Clipping keeps the stripes and highlights inside the slanted plate. The
                    // state is restored before the outline is drawn so the edge is not clipped.
                    GraphicsState plateState = g.Save();
                    g.SetClip(plate);
                    Stripe(g, left + s, y + s, 6 * s, lean - 2 * s, StripeBlue);
                    Stripe(g, left + 8 * s, y + s, 6 * s, lean - 2 * s, StripeRed);
                    for (int i = 0; i < 3; i++) {
                        Rectangle rect = ButtonRect(i);
                        if (i == hover || i == pressed) {
                            // Close highlights in red and the other buttons in white, and a press
                            // is more opaque than a hover.
                            Color tone = i == 2 ? Color.FromArgb(pressed == i ? 180 : 125, StripeRed) : Color.FromArgb(pressed == i ? 75 : 42, Color.White);
                            // The minimize highlight is inset, keeping it off the plate's slanted
                            // left end and its stripes.
                            int inset = i == 0 ? Math.Max(1, (int)(8 * s)) : 0;
                            using (var brush = new SolidBrush(tone))
                                g.FillRectangle(brush, rect.Left + inset, y, rect.Width - inset, lean);
                        }
                        if (i > 0) {
                            using (var separator = new Pen(Color.FromArgb(116, 123, 133)))
                                g.DrawLine(separator, rect.Left, y + 3 * s, rect.Left, bottom - 3 * s);
                        }
                    }
                    g.Restore(plateState);
                    using (var edge = new Pen(Color.FromArgb(172, 180, 192), Math.Max(1, s)))
                        g.DrawPath(edge, plate);
                }
            }

            // Flat vector glyphs for minimize, maximize/restore, and close.
            for (int i = 0; i < 3; i++) {
                Rectangle rect = ButtonRect(i);
                // Glyphs are centred above the lower chrome band, not over the full height.
                rect.Height = top;
                int cx = rect.Left + rect.Width / 2, cy = rect.Top + rect.Height / 2;
                int arm = (int)Math.Round(top * 0.15f);
                using (var icon = new Pen(Color.FromArgb(232, 234, 240), Math.Max(1, top / 30f))) {
                    if (i == 0) {
                        g.DrawLine(icon, cx - arm, cy, cx + arm, cy);
                    } else if (i == 1) {
                        // When maximized, the glyph is two offset squares: a front square and the
                        // visible corner of the one behind it.
                        if (owner.WindowState == FormWindowState.Maximized) {
                            int offset = Math.Max(2, arm / 3);
                            g.DrawRectangle(icon, cx - arm, cy - arm + offset, 2 * arm - offset, 2 * arm - offset);
                            g.DrawLines(icon, new[] { new Point(cx - arm + offset, cy - arm + offset), new Point(cx - arm + offset, cy - arm), new Point(cx + arm, cy - arm), new Point(cx + arm, cy + arm - offset), new Point(cx + arm - offset, cy + arm - offset) });
                        } else {
                            g.DrawRectangle(icon, cx - arm, cy - arm, 2 * arm, 2 * arm);
                        }
                    } else {
                        g.DrawLine(icon, cx - arm, cy - arm, cx + arm, cy + arm);
                        g.DrawLine(icon, cx - arm, cy + arm, cx + arm, cy - arm);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The cached backdrop belongs to this control and is released with it.
            if (disposing && backdrop != null)
                backdrop.Dispose();
            base.Dispose(disposing);
        }
    }

    private async void OnPrimaryActionClick(object sender, EventArgs e)
    {
        // Same launch as the home play plate when game 1 is not selected: mode -1, with false as
        // the second argument.
        await PrimaryAction(-1, false);
    }
}

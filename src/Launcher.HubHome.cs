/*
 * Builds the two-game home screen control, preloading art for the two games (index 0 named gt1,
 * index 1 named gt2) into paired arrays at construction. Two WinForms timers drive it: the
 * animation timer calls Animate about thirty times a second, and the toast timer clears the toast
 * message once its deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

internal sealed partial class Launcher : Form {
    private sealed partial class HubHome : Control {
        private const float ArtWidth = 1672f;
        private const float ArtHeight = 941f;
        private const float MenuHalfHeight = 33.9f;
        private const float MenuLeft = 31f;
        private const float MenuRightInset = 9.38f;
        private const int FadeMs = 650;
        private const float MaxStretch = 1.12f;
        private const float ArtScale = 0.87265134f;
        private const float ArtOffsetY = 112.27662f;
        private readonly Launcher owner;
        /// <summary>
        /// Every array has one slot per game, index 0 for gt1 and index 1 for gt2, and these
        /// indices line up with selected.
        /// </summary>
        private readonly Bitmap[] backgrounds = new Bitmap[2], cards = new Bitmap[2], logos = new Bitmap[2], lines = new Bitmap[2], brands = new Bitmap[2], scaledBackgrounds = new Bitmap[2];
        private Size scaledSize;
        /// <summary>
        /// fadeFrom starts at -1, meaning no fade is under way.
        /// </summary>
        private int fadeFrom = -1, fadeStart, selected, menu;
        private bool started;
        private string toast;
        private int toastUntil;
        private int lastControllerInput;
        private bool gt2Picker;
        private bool confirmingGt2;
        private int gt2Mode;
        private readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 33 };
        private int hoverMenu = -1, hoverCard = -1, hoverHint = -1;
        private string device = "Teclado e mouse";
        private Point mouseAnchor = Cursor.Position;
        private readonly System.Windows.Forms.Timer toastTimer = new System.Windows.Forms.Timer { Interval = 250 };
        private readonly RectangleF[] hintAreas = new RectangleF[4];
        private readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private float fontScale = -1f;
        private float stretchX = 1f;
        private float stretchY = 1f;
        private RectangleF view;
        private float pixelScale;
        private static FontFamily techSemi, techBold, textMedium, textSemi;
        private static bool hubFontsReady;
        private RectangleF discImportAction;
        private bool discImportFocused;
        /// <summary>
        /// Index 1 is the GT2 slot in every per-game array.
        /// </summary>
        internal bool IsGt2Selected { get { return selected == 1; } }
        public HubHome(Launcher owner) {
            this.owner = owner;
            // Double buffering with AllPaintingInWmPaint keeps the full-screen redraws from
            // flickering, and Selectable lets the control take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            RefreshLanguage();
            for (int i = 0; i < 2; i++) {
                string name = i == 0 ? "gt1" : "gt2";
                backgrounds[i] = LoadArt(name + "-fundo.jpg");
                cards[i] = LoadArt("cartao-" + name + ".png");
                lines[i] = LoadArt("linhas-" + name + ".png");
                brands[i] = LoadArt("marca-" + name + ".png");
                // The logo is copied into a new Bitmap so that it stays valid after the resource
                // stream and the source image are disposed; a missing resource leaves that logo
                // null.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(i == 0 ? "GT1.Logo" : "GT2.Logo"))
                    if (stream != null) using (Image source = Image.FromStream(stream)) logos[i] = new Bitmap(source);
            }
            animation.Tick += delegate { Animate(); };
            // The deadline is compared by subtracting tick counts, so the check still works when
            // Environment.TickCount wraps past int.MaxValue.
            toastTimer.Tick += delegate { if (toast != null && Environment.TickCount - toastUntil >= 0) { toast = null; toastTimer.Stop(); Invalidate(); } };
        }
    }
}

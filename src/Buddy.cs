/*
 * Shows one desktop character as a layered window, drawn from 3072×1792 sprite sheets of 256-pixel
 * cells (12 animation columns by 7 mood rows), with optional costume and accessory sheets laid
 * over the body. The shared PairContext owner supplies the clock, settings, random source and
 * scene state. Step is called once per tick: it delivers queued speech, ends timed moods, walks
 * toward a pin target, starts gestures and wandering, and then moves the layer. It repaints
 * through Present only when a string key of everything Draw reads has changed. Mouse handlers turn
 * a left press into either a drag or a pat, and turn a right click into the context menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    internal sealed class Buddy : AlphaForm
    {
        /// <summary>
        /// Indexed by owner.Settings.Size in ApplySize, then multiplied by the DPI factor, the
        /// per-character ratio and the life size percentage.
        /// </summary>
        internal static readonly double[] SizeFactors = new double[] { 0.67, 0.82, 1.02 };
        private readonly PairContext owner;
        /// <summary>
        /// The body atlas is loaded in the constructor; the costume and accessory sheets stay null
        /// while nothing is worn.
        /// </summary>
        private Bitmap atlas, accessoryAtlas, costumeAtlas;
        /// <summary>
        /// Starts at -1 so that even a first LoadCostume(0) runs and records 0.
        /// </summary>
        private int loadedCostume = -1;
        private string loadedOutfit = "";
        private string loadedAccessory = "";
        private readonly string assetName;
        private ContextMenuStrip buddyMenu;
        private readonly double relativeSize;
        /// <summary>
        /// X and Y hold the position in screen pixels as doubles, and MoveLayer copies them to the
        /// window. NextWalk and ReachUntil are times on owner.Now.
        /// </summary>
        internal double X, Y, Scale, NextWalk, ReachUntil;
        internal int Direction = 1;
        internal bool Dragging, Following;
        private Mood mood = Mood.Idle;
        /// <summary>
        /// since is when the current mood began and drives the animation column. until is when that
        /// mood expires, with 0 meaning it never does. pendingAt and pendingDuration describe a
        /// queued line.
        /// </summary>
        private double nextGesture = 9, since, until, sayUntil, pendingAt, pendingDuration;
        private string words = "";
        private bool moved;
        private Point down;
        private Point offset;
        /// <summary>
        /// Key of the last presented frame; an empty string forces the next Step to repaint.
        /// </summary>
        private string lastFrame = "";
        private readonly FacePreview facePreview = new FacePreview();
        private string pendingWords = "";

        /// <summary>
        /// True only when the buddy is not held, asleep or being dragged, no bubble is showing and
        /// no line is queued.
        /// </summary>
        internal bool ChatterReady { get { return !Dragging && mood != Mood.Sleep && mood != Mood.Drag && owner.Now >= sayUntil && pendingWords.Length == 0; } }
        /// <summary>
        /// until &lt;= 0 marks an open-ended mood, which never blocks following.
        /// </summary>
        internal bool CanFollow { get { return !Dragging && mood != Mood.Sleep && (until <= 0 || owner.Now >= until); } }
        internal int Face {
            get {
                // An active preview overrides everything; with expressive faces off the face is 0.
                int preview = facePreview.Active(owner.Now);
                if (preview >= 0) return preview;
                if (!Appearance.Current.ExpressiveFaces) return 0;
                return ExpressionRules.Choose((int)mood, owner.MoodFor(this), owner.SceneMoment, owner.RoutineKind, owner.SceneWeather, Name == "Felix" ? 0 : 1, owner.MomentElapsed);
            }
        }
        /// <summary>
        /// React runs before facePreview.Start because SetMood clears the preview; started
        /// afterwards, it survives.
        /// </summary>
        internal void PreviewFace(int face) { React(Mood.Idle, 8, face == 0 ? "Back to being myself." : "Preview: " + ExpressionRules.Names[face]); facePreview.Start(face, owner.Now); InvalidateFrame(); }
        internal void LoadCostume(int id)
        {
            // Id 0 means no costume; asking for the id already loaded does nothing.
            if (id == loadedCostume) return;
            Bitmap next = id == 0 ? null : new Bitmap(Wardrobe.CostumeAtlas(assetName, id));
            // The new sheet is checked before the swap, and the old one is disposed only after
            // costumeAtlas points elsewhere.
            if (next != null && (next.Width != 3072 || next.Height != 1792)) { next.Dispose(); throw new InvalidOperationException("Damaged costume artwork."); }
            Bitmap old = costumeAtlas;
            costumeAtlas = next;
            loadedCostume = id;
            if (old != null) old.Dispose();
            InvalidateFrame();
        }
        protected override bool Passive { get { return true; } }
        internal Point Center { get { return new Point((int)(X + Width / 2.0), (int)(Y + Height * 0.7)); } }

        internal Buddy(PairContext context, string label, string asset, double ratio)
        {
            owner = context;
            Name = label;
            Text = label + " desktop buddy";
            relativeSize = ratio;
            assetName = asset;
            // The outfit has to load here because the size check below reads atlas.
            LoadOutfit(label == "Felix" ? owner.Settings.FelixOutfit : owner.Settings.RaviOutfit);
            LoadAccessory(label == "Felix" ? owner.Settings.FelixAccessory : owner.Settings.RaviAccessory);
            if (atlas.Width != 3072 || atlas.Height != 1792)
                throw new InvalidOperationException("The " + label + " animation sheet is damaged.");
            Cursor = Cursors.Hand;
            NextWalk = owner.Now + 6;
            TopMost = owner.Settings.OnTop;
        }

        internal void LoadOutfit(string key)
        {
            // The atlas null check lets the first call load even when the key equals the initial
            // empty string.
            if (loadedOutfit == key && atlas != null) return;
            Bitmap next = new Bitmap(Wardrobe.Atlas(assetName, key));
            if (next.Width != 3072 || next.Height != 1792)
            {
                next.Dispose();
                throw new InvalidOperationException("This outfit's animation sheet is damaged.");
            }
            Bitmap previous = atlas;
            atlas = next;
            loadedOutfit = key;
            if (previous != null) previous.Dispose();
            InvalidateFrame();
        }

        internal void LoadAccessory(string key)
        {
            // Normalizing first means the equality check and the stored key both use Wardrobe's
            // form; "none" leaves no overlay.
            key = Wardrobe.Accessory(key);
            if (loadedAccessory == key) return;
            Bitmap next = key == "none" ? null : new Bitmap(Wardrobe.AccessoryAtlas(assetName, key));
            if (next != null && (next.Width != 3072 || next.Height != 1792))
            {
                next.Dispose();
                throw new InvalidOperationException("This accessory's animation sheet is damaged.");
            }
            Bitmap previous = accessoryAtlas;
            accessoryAtlas = next;
            loadedAccessory = key;
            if (previous != null) previous.Dispose();
            InvalidateFrame();
        }

        internal void ApplySize()
        {
            // Keeps the bottom edge and horizontal centre so that resizing grows or shrinks around
            // the feet.
            double bottom = Y + Height, center = X + Width / 2.0;
            Scale = SizeFactors[owner.Settings.Size] * Art.Dpi * relativeSize * (owner.State == null ? 1.0 : ((Name == "Felix" ? owner.State.Life.FelixSize : owner.State.Life.RaviSize) / 100.0));
            // Logical canvas is 256×330. Example: size index 1, DPI factor 1, ratio 1, life size
            // 100 gives Scale 0.82 and a 210×271 window.
            Size = new Size((int)Math.Ceiling(256 * Scale), (int)Math.Ceiling(330 * Scale));
            // When the bottom edge is at 0 or above it, the position is left unchanged.
            if (bottom > 0) { Y = bottom - Height; X = center - Width / 2.0; }
            InvalidateFrame();
        }

        internal void InvalidateFrame() { lastFrame = ""; }
        /// <summary>
        /// Changing mood cancels any face preview and restarts the animation from column 0.
        /// </summary>
        internal void SetMood(Mood value, double duration) { facePreview.Clear(); mood = value; since = owner.Now; until = duration > 0 ? since + duration : 0; InvalidateFrame(); }
        internal void EnsureMood(Mood value) { if (mood != value) SetMood(value, 0); }
        /// <summary>
        /// A direct line replaces whatever was queued.
        /// </summary>
        internal void Say(string line, double duration) { pendingWords = ""; words = line; sayUntil = owner.Now + duration; InvalidateFrame(); }
        internal void ClearSpeech() { words = ""; pendingWords = ""; sayUntil = 0; InvalidateFrame(); }
        internal void ShortenSpeech(double duration) { sayUntil = owner.Now + duration; }
        /// <summary>
        /// Hides the current line and moves it to the queue, so it reappears after delay for
        /// duration seconds.
        /// </summary>
        internal void DelaySpeech(double delay, double duration) { pendingWords = words; words = ""; sayUntil = 0; pendingAt = owner.Now + delay; pendingDuration = duration; InvalidateFrame(); }
        internal void QueueSpeech(string line, double delay, double duration) { pendingWords = line; words = ""; sayUntil = 0; pendingAt = owner.Now + delay; pendingDuration = duration; InvalidateFrame(); }
        /// <summary>
        /// Wandering may resume 4 seconds after the reaction ends.
        /// </summary>
        internal void React(Mood value, double duration, string line) { SetMood(value, duration); Say(line, duration); NextWalk = owner.Now + duration + 4; }
        internal void Clamp()
        {
            // Uses the screen under Center, so the screen is chosen by where the feet are.
            Rectangle area = Screen.FromPoint(Center).WorkingArea;
            // The inner Max keeps the upper bound at or above Left, so a window wider than the
            // area sticks to the left edge.
            X = Math.Max(area.Left, Math.Min(Math.Max(area.Left, area.Right - Width), X));
            // The bottom bound lets the window hang 12·Scale pixels below the working area.
            Y = Math.Max(area.Top, Math.Min(Math.Max(area.Top, area.Bottom - Height + 12 * Scale), Y));
            InvalidateFrame();
        }
        internal void SyncPosition() { MoveLayer(X, Y); Present(); }

        /// <summary>
        /// Moves toward (x, y) at 120 pixels per second, scaled by DPI and Pace, and returns true
        /// on arrival. Example: at dt 0.05 with both factors 1 the step is 6, so a target 5 away is
        /// snapped to. A sleeping buddy stays put and returns false.
        /// </summary>
        internal bool Approach(double x, double y, double dt)
        {
            if (mood == Mood.Sleep) return false;
            double dx = x - X, dy = y - Y;
            double d = Math.Sqrt(dx * dx + dy * dy), step = 120f * Art.Dpi * owner.Pace * dt;
            // Snapping within max(2, step) prevents overshoot and guarantees d is at least 2
            // below, so the division is safe.
            if (d < Math.Max(2, step)) { X = x; Y = y; return true; }
            Direction = dx >= 0 ? 1 : -1;
            X += dx / d * step;
            Y += dy / d * step;
            return false;
        }

        internal void Step(double dt, bool coordinated)
        {
            double now = owner.Now;
            // A queued line becomes a normal bubble once its delay has passed.
            if (pendingWords.Length > 0 && now >= pendingAt)
            {
                string line = pendingWords;
                pendingWords = "";
                Say(line, pendingDuration);
            }
            // An expired timed mood returns to idle, and the next walk comes 3 to 7 seconds later.
            if (!Dragging && until > 0 && now >= until) { SetMood(Mood.Idle, 0); NextWalk = now + 3 + owner.Random.NextDouble() * 4; }
            if (!Dragging && !coordinated && mood != Mood.Sleep && owner.Pinned(this))
            {
                double[] target = owner.PinTarget(this);
                // Walks toward the pin target while it is more than 70·DPI pixels away; on arrival
                // walking stops and wandering waits 12 seconds.
                if (Math.Sqrt(Math.Pow(target[0] - X, 2) + Math.Pow(target[1] - Y, 2)) > 70 * Art.Dpi) { EnsureMood(Mood.Walk); Approach(target[0], target[1], dt); }
                else if (mood == Mood.Walk) { SetMood(Mood.Idle, 0); NextWalk = now + 12; }
            }
            if (!Dragging && !coordinated)
            {
                // Gestures and walks begin only from idle.
                if (mood == Mood.Idle && now >= nextGesture)
                {
                    // The next gesture comes 24 to 42 seconds later, even if this one changes
                    // nothing.
                    nextGesture = now + 24 + owner.Random.NextDouble() * 18;
                    int affectionMood = owner.MoodFor(this);
                    // An event mood overrides affection: gesture 1 is happy and any other value
                    // idles, and both say a line for 3.2 seconds.
                    if (owner.State.Life.HalloweenEnabled && owner.State.Life.EventMood > 0)
                    {
                        int gesture = owner.State.Life.EventMood;
                        SetMood(gesture == 1 ? Mood.Happy : Mood.Idle, 3.2);
                        Say(FestivalRules.IdleLine(Name == "Felix" ? 0 : 1, gesture), 3.2);
                    }
                    else if (affectionMood == 2) SetMood(Mood.Sleep, 4);
                    else if (affectionMood == 1) SetMood(Mood.Happy, 2.5);
                }
                // Starts a walk of 2 to 5 seconds in a random direction.
                if (mood == Mood.Idle && owner.Settings.Wander && !owner.Pinned(this) && now >= NextWalk) { Direction = owner.Random.Next(2) == 0 ? -1 : 1; SetMood(Mood.Walk, 2 + owner.Random.NextDouble() * 3); }
                if (mood == Mood.Walk && owner.Settings.Wander && !owner.Pinned(this))
                {
                    // Speed is 27·Scale pixels per second, times Pace and the mood speed; reaching
                    // either edge of the work area clamps X and turns around.
                    X += Direction * 27 * Scale * owner.Pace * LifeRules.Speed(owner.MoodFor(this)) * dt;
                    Rectangle area = Screen.FromPoint(Center).WorkingArea;
                    if (X < area.Left) { X = area.Left; Direction = 1; }
                    if (X > area.Right - Width) { X = Math.Max(area.Left, area.Right - Width); Direction = -1; }
                }
            }
            MoveLayer(X, Y);
            // Holds every value Draw depends on. The column (now − since)·8 mod 12 animates at 8
            // frames per second. During a hug a 12-per-second counter is added so the transforms
            // repaint.
            string frame = Face + ":" + owner.SceneWeather + ":" + (int)mood + ":" + ((int)((now - since) * 8) % 12) + ":" + Direction + ":" + (now < sayUntil ? words : "") + ":" + owner.MoodFor(this) + ":" + owner.Affection + ":" + owner.Settings.Names + ":" + owner.Settings.Speech + ":" + owner.Effect + ":" + (owner.Hug > 0 ? ((int)(now * 12)).ToString() : "");
            if (frame != lastFrame) { Present(); lastFrame = frame; }
        }

        protected override void Draw(Graphics g)
        {
            PixelArt.Configure(g);
            // Everything below is in 256×330 logical units; the state is saved after scaling, so
            // Restore keeps the scale.
            g.ScaleTransform((float)Scale, (float)Scale);
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            double stretch = mood == Mood.Idle ? LifeRules.Stretch(owner.Now, Name == "Felix" ? 0 : 1, owner.Quiet) : 0;
            // Squashes and stretches around (128, 303), near the feet, so the feet stay planted.
            if (stretch > 0) { g.TranslateTransform(128, 303); g.ScaleTransform((float)(1 - 0.035 * stretch), (float)(1 + 0.025 * stretch)); g.TranslateTransform(-128, -303); }
            if (owner.Hug > 0)
            {
                int affection = owner.Affection, who = Name == "Felix" ? 0 : 1;
                g.TranslateTransform((float)(LifeRules.AffectionShift(affection, who) * owner.Hug), 0);
                g.TranslateTransform(128, 303);
                g.RotateTransform((float)(owner.Hug * LifeRules.AffectionLean(affection, who)));
                g.TranslateTransform(-128, -303);
            }
            // Mirrors the character for left-facing, inside the saved state only.
            if (Direction < 0) { g.TranslateTransform(256, 0); g.ScaleTransform(-1, 1); }
            // Quiet freezes on column 0.
            int movingFrame = owner.Quiet ? 0 : Math.Max(0, (int)((owner.Now - since) * 8) % 12);
            // Source row is the mood and column the frame. The body is drawn from y 64, leaving
            // the top band for the speech bubble.
            g.DrawImage(atlas, new Rectangle(0, 64, 256, 256), new Rectangle(movingFrame * 256, (int)mood * 256, 256, 256), GraphicsUnit.Pixel);
            // Layers go body, face, costume, accessory, then props, so each one covers the one
            // before it.
            ExpressionArt.Draw(g, assetName, Face, (int)mood, movingFrame, new RectangleF(0, 64, 256, 256));
            if (costumeAtlas != null) g.DrawImage(costumeAtlas, new Rectangle(0, 64, 256, 256), new Rectangle(movingFrame * 256, (int)mood * 256, 256, 256), GraphicsUnit.Pixel);
            if (accessoryAtlas != null) g.DrawImage(accessoryAtlas, new Rectangle(0, 64, 256, 256), new Rectangle(movingFrame * 256, (int)mood * 256, 256, 256), GraphicsUnit.Pixel);
            if (this == owner.Ravi && WeatherRules.Umbrella(owner.SceneWeather)) ExpressionArt.Umbrella(g, new RectangleF(0, 64, 256, 256));
            if (mood == Mood.Snack && owner.CookieFlavor > 0) PixelArt.Snack(g, assetName, owner.CookieFlavor, movingFrame, new RectangleF(0, 64, 256, 256));
            if (owner.Affection == 8 || owner.Now < ReachUntil) PixelArt.Reach(g, assetName, loadedOutfit, new RectangleF(0, 64, 256, 256));
            if (owner.MoodFor(this) == 3 || owner.Affection == 9) PixelArt.Blush(g, assetName, new RectangleF(0, 64, 256, 256));
            g.Restore(state);
            // After Restore, the world props, name, effects and bubble are neither mirrored,
            // stretched nor hug-shifted.
            if (owner.RoutineKind == 2 || owner.RoutineKind == 5) PixelArt.World(g, "blanket", new RectangleF(70, 252, 119, 45));
            if (owner.RoutineKind == 3 && !owner.Quiet) PixelArt.World(g, "sparkle", new RectangleF(172, 226, 38, 34));
            if (owner.RoutineKind == 6)
            {
                double bounce = owner.Quiet ? 0 : Math.Sin(owner.MomentElapsed * 1.8);
                // Felix draws the ball while bounce is non-negative and the other buddy while it
                // is negative. The ball moves up to 53 units outward with |bounce|, so a single
                // ball appears to pass between the two windows.
                if ((this == owner.Felix) == (bounce >= 0)) PixelArt.World(g, "ball", new RectangleF(this == owner.Felix ? 141 + (float)Math.Abs(bounce) * 53 : 79 - (float)Math.Abs(bounce) * 53, 282, 35, 35));
            }
            if (owner.RoutineKind == 7) PixelArt.World(g, "plushie", new RectangleF(this == owner.Felix ? 149 : 46, 252, 61, 61));
            if (owner.Settings.Names) Art.Text(g, Name, 11, Color.FromArgb(220, 156, 126, 174), new RectangleF(40, 307, 176, 18), FontStyle.Bold);
            DrawEffects(g);
            if (owner.Settings.Speech && owner.Now < sayUntil) RetroSpeech.Draw(g, new RectangleF(6, 0, 244, 63), Name, words, 11);
        }

        /// <summary>
        /// Draws three icons spaced 79 units apart, each rising 55 units per cycle of about 2.2
        /// seconds of MomentElapsed. Phase offsets of 0.31 stagger them. "hearts" draws hearts; any
        /// other value except "none" draws notes.
        /// </summary>
        private void DrawEffects(Graphics g) { string effect = owner.Effect; if (effect == "none") return; for (int i = 0; i < 3; i++) { double phase = (owner.MomentElapsed * 0.45 + i * 0.31) % 1; float x = (float)(37 + i * 79 + Math.Sin(owner.Now * 1.5 + i) * 6); float y = (float)(154 - phase * 55); PixelArt.World(g, effect == "hearts" ? "heart" : "note", new RectangleF(x - 10, y, 20, 24)); } }


        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            owner.Interrupt();
            Dragging = true;
            moved = false;
            down = Cursor.Position;
            // The grab offset keeps the window from jumping so the cursor holds its point.
            offset = new Point(down.X - (int)X, down.Y - (int)Y);
            // Capturing keeps move and up events coming when the cursor leaves the small window.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!Dragging) return;
            Point current = Cursor.Position;
            // The press counts as a drag only after the cursor moves more than 6·DPI pixels
            // (horizontal plus vertical); anything less ends as a pat.
            if (!moved && (Math.Abs(current.X - down.X) + Math.Abs(current.Y - down.Y) > 6 * Art.Dpi))
            {
                moved = true;
                owner.NoticeDrag(this);
                SetMood(Mood.Drag, 0);
                Say(Name == "Felix" ? "We have liftoff!" : "A dramatic entrance, then.", 2);
            }
            if (moved) { X = current.X - offset.X; Y = current.Y - offset.Y; MoveLayer(X, Y); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right)
            {
                // The menu is built lazily and rebuilt if it has been disposed.
                if (buddyMenu == null || buddyMenu.IsDisposed) buddyMenu = owner.MenuFor(this);
                buddyMenu.Show(Cursor.Position);
                return;
            }
            if (e.Button != MouseButtons.Left || !Dragging) return;
            // Dragging is cleared before releasing capture, so OnMouseCaptureChanged returns early
            // for a normal release.
            Dragging = false;
            Capture = false;
            if (moved)
            {
                Clamp();
                React(Mood.Idle, 1.5, Name == "Felix" ? "A new listening spot." : "This lighting will do.");
                // Only a real drag stores a new anchor and saves.
                owner.SaveAnchor(this);
                owner.Save();
            }
            else
            {
                CozyAudio.Play("pat");
                React(Mood.Happy, 3.5, Name == "Felix" ? "Okay, that was a happy noise." : "I could get used to this. :3");
            }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Handles capture lost mid-drag: it finishes the drag quietly, with no pat or reaction
            // line.
            if (Capture || !Dragging) return;
            Dragging = false;
            Clamp();
            if (moved) owner.SaveAnchor(this);
            SetMood(Mood.Idle, 0);
            NextWalk = owner.Now + 4;
            owner.Save();
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_DISPLAYCHANGE = 126, WM_SETTINGCHANGE = 26;
            if (m.Msg == WM_DISPLAYCHANGE || m.Msg == WM_SETTINGCHANGE)
                if (owner != null && Scale > 0) Clamp();
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (buddyMenu != null) { buddyMenu.Dispose(); buddyMenu = null; } atlas.Dispose(); if (accessoryAtlas != null) accessoryAtlas.Dispose(); if (costumeAtlas != null) costumeAtlas.Dispose(); }
            base.Dispose(disposing);
        }
    }
}

/*
 * Renders character faces, two-character preview images and a window weather scene with GDI+, and
 * hosts a form for expression and weather settings. ExpressionArt keeps face atlases in a small
 * most-recently-used cache and draws one 152x112 cell from them into the head area of a character
 * rectangle. Preview and FestivalArt.Preview stack body, face, costume and accessory layers, in
 * that order, into a 512x256 image with one 256x256 cell per character. ExpressionPanel shows that
 * preview, saves settings through Appearance, and passes previews to the PairContext before
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ZalveRia {
    internal static class ExpressionArt {
        /// <summary>
        /// Keyed by "actor/face". The cache owns these bitmaps and disposes each one when it is
        /// evicted.
        /// </summary>
        static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Use order for the cache, oldest first. The last entry is the most recently requested
        /// key.
        /// </summary>
        static readonly List<string> recent = new List<string>();
        /// <summary>
        /// A bitmap returned here can be disposed later, once four other keys have been requested
        /// after it. Callers draw with it right away and never dispose it themselves.
        /// </summary>
        private static Bitmap Atlas(string actor, int face) {
            string key = actor + "/" + face;
            Bitmap image;
            if (cache.TryGetValue(key, out image)) {
                // On a hit the key moves to the end of the list, which marks it as the newest.
                recent.Remove(key); recent.Add(key); return image;
            }
            image = new Bitmap(Paths.Asset("expressions/" + ExpressionRules.Keys[face] + "/" + actor + "-faces.png"));
            // 1824 = 12 columns × 152 and 784 = 7 rows × 112, matching the frame wrap and pose
            // clamp in Draw. A mis-sized image is disposed before the throw, so it is never
            // cached.
            if (image.Width != 1824 || image.Height != 784) { image.Dispose(); throw new InvalidOperationException("Expression artwork is incomplete."); }
            cache.Add(key, image); recent.Add(key);
            // Trims the cache to four entries. Loading a fifth key disposes and drops recent[0].
            while (recent.Count > 4) { string old = recent[0]; recent.RemoveAt(0); cache[old].Dispose(); cache.Remove(old); }
            return image;
        }
        internal static void Draw(Graphics g, string actor, int face, int pose, int frame, RectangleF destination) {
            // Face 0, or any index outside ExpressionRules.Keys, draws nothing. This is how a
            // Portrait result of 0 leaves no face layer.
            if (face <= 0 || face >= ExpressionRules.Keys.Length) return;
            // Pose selects a row and is clamped to rows 0..6 of the atlas.
            pose = Math.Max(0, Math.Min(6, pose));
            // Wraps any frame, including negative ones, into the columns 0..11. For example, -1
            // gives -1 % 12 = -1, then (-1 + 12) % 12 = 11.
            frame = ((frame % 12) + 12) % 12;
            Bitmap source = Atlas(actor, face);
            // The head area is a fixed fraction of the character rectangle. For a 256x256
            // destination it is (56, 72, 152, 112), so the cell is drawn at 1:1 scale.
            RectangleF head = new RectangleF(destination.X + destination.Width * 56F / 256F,
                destination.Y + destination.Height * 72F / 256F,
                destination.Width * 152F / 256F, destination.Height * 112F / 256F);
            g.DrawImage(source, head, new Rectangle(frame * 152, pose * 112, 152, 112), GraphicsUnit.Pixel);
        }
        /// <summary>
        /// Returns 0 when expressive faces are turned off, so Draw skips the face. Otherwise the
        /// mood comes from the life state, the current local hour and the interaction count. Here
        /// actor is the index 0 or 1 that Preview passes.
        /// </summary>
        internal static int Portrait(EconomyState s, int actor) {
            if (!Appearance.Current.ExpressiveFaces) return 0;
            int life = LifeRules.Mood(s.Life, actor, DateTime.Now.Hour, s.Interactions);
            return ExpressionRules.Choose(0, life, 0, 0, -1, actor, 0);
        }
        internal static Bitmap Preview(EconomyState s, int face) {
            // Two 256x256 cells side by side, the first for felix and the second for ravi.
            Bitmap result = new Bitmap(512, 256, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Nearest-neighbour sampling keeps pixel edges hard if the image is scaled.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                for (int who = 0; who < 2; who++) {
                    string actor = who == 0 ? "felix" : "ravi";
                    string outfit = who == 0 ? s.FelixOutfit : s.RaviOutfit;
                    string accessory = who == 0 ? s.FelixAccessory : s.RaviAccessory;
                    Rectangle destination = new Rectangle(who * 256, 0, 256, 256);
                    // Layers are drawn in a fixed order: body, face, costume, accessory. Later
                    // layers cover earlier ones. Each loaded image is disposed right after it is
                    // drawn.
                    using (Image body = Image.FromFile(Wardrobe.Atlas(actor, outfit))) g.DrawImage(body, destination, new Rectangle(0, 0, 256, 256), GraphicsUnit.Pixel);
                    // Face 0 from the combo box means automatic, so each character gets its own
                    // Portrait.
                    int portrait = face == 0 ? Portrait(s, who) : face;
                    Draw(g, actor, portrait, 0, 0, destination);
                    int costume = who == 0 ? s.Life.FelixCostume : s.Life.RaviCostume;
                    if (costume > 0) using (Image ensemble = Image.FromFile(Wardrobe.CostumeAtlas(actor, costume))) g.DrawImage(ensemble, destination, new Rectangle(0, 0, 256, 256), GraphicsUnit.Pixel);
                    // The string "none" means the character wears no accessory layer.
                    if (accessory != "none") using (Image add = Image.FromFile(Wardrobe.AccessoryAtlas(actor, accessory)))
                        g.DrawImage(add, destination, new Rectangle(0, 0, 256, 256), GraphicsUnit.Pixel);
                }
            }
            // The caller owns the returned bitmap. RefreshFace disposes the previous one.
            return result;
        }
        /// <summary>
        /// Loaded on first use and kept for the rest of the process.
        /// </summary>
        static Bitmap umbrella;
        internal static void Umbrella(Graphics g, RectangleF character) {
            if (umbrella == null) umbrella = new Bitmap(Paths.Asset("weather/umbrella.png"));
            // Same size as the character, shifted up by 32/256 of its height.
            g.DrawImage(umbrella, new RectangleF(character.X, character.Y - character.Height * 32F / 256F, character.Width, character.Height));
        }

        /// <summary>
        /// A negative weather index draws nothing. Each index picks the gradient colours, the disc
        /// colour, clouds or stars, and the particles or fog drawn below.
        /// </summary>
        internal static void Sky(Graphics g, int weather, double time, bool quiet) {
            if (weather < 0) return;
            // The state is saved so the clip set next can be undone by the Restore at the end.
            System.Drawing.Drawing2D.GraphicsState before = g.Save();
            // Everything drawn up to the Restore is confined to this rounded window shape.
            using (System.Drawing.Drawing2D.GraphicsPath clip = Art.Round(new RectangleF(83, 102, 189, 208), 92)) g.SetClip(clip);
            Color top = weather == 5 ? Color.FromArgb(30, 49, 90) : weather == 4 || weather == 6 ? Color.FromArgb(160, 174, 190)
                : weather == 1 || weather == 3 ? Color.FromArgb(113, 128, 153) : Color.FromArgb(164, 214, 237);
            Color bottom = weather == 5 ? Color.FromArgb(99, 123, 165) : weather == 1 || weather == 3 ? Color.FromArgb(177, 189, 207) : Color.FromArgb(229, 245, 252);
            using (System.Drawing.Drawing2D.LinearGradientBrush sky = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(83, 102, 189, 208), top, bottom, 90))
                g.FillRectangle(sky, 83, 102, 189, 208);
            using (Brush sun = new SolidBrush(weather == 5 ? Color.FromArgb(255, 241, 198) : Color.FromArgb(255, 225, 134))) {
                g.FillEllipse(sun, 210, 123, 32, 32);
                // A disc in the top colour, 11 px right and 5 px up, covers most of the pale disc
                // and leaves a crescent.
                if (weather == 5) using (Brush occlude = new SolidBrush(top)) g.FillEllipse(occlude, 221, 118, 31, 31);
            }
            if (weather != 5) using (Brush cloud = new SolidBrush(Color.FromArgb(210, 238, 242, 247))) {
                g.FillEllipse(cloud, 94, 164, 83, 31); g.FillEllipse(cloud, 113, 149, 44, 39); g.FillEllipse(cloud, 200, 192, 85, 30);
            } else using (Brush star = new SolidBrush(Color.FromArgb(237, 240, 255))) {
                g.FillRectangle(star, 111, 139, 3, 3); g.FillRectangle(star, 157, 172, 3, 3); g.FillRectangle(star, 197, 252, 3, 3); g.FillRectangle(star, 128, 269, 3, 3);
            }
            if (weather == 1 || weather == 3 || weather == 2) {
                // The offset moves 22 px per unit of time and wraps every 40 px. When quiet is set
                // it stays at 0, so the particles stand still.
                float offset = quiet ? 0 : (float)(time * 22.0 % 40);
                using (Pen rain = new Pen(Color.FromArgb(200, 222, 237, 250), 2)) using (Brush flake = new SolidBrush(Color.FromArgb(240, 255, 255, 255))) {
                    for (int i = 0; i < 19; i++) {
                        // Spreads 19 particles with x in 89..268 and y in 150..304. For i = 7 with
                        // offset 0: x = 89 + 203 % 180 = 112, and y = 150 + 301 % 155 = 296.
                        float x = 89 + (i * 29 % 180), y = 150 + ((i * 43 + offset) % 155);
                        // Index 2 draws round flakes. Indexes 1 and 3 draw streaks slanting 4 px
                        // left over 11 px down.
                        if (weather == 2) g.FillEllipse(flake, x, y, 4, 4); else g.DrawLine(rain, x, y, x - 4, y + 11);
                    }
                }
            }
            if (weather == 6) using (Pen fog = new Pen(Color.FromArgb(150, 235, 239, 242), 12)) {
                g.DrawLine(fog, 86, 205, 270, 205); g.DrawLine(fog, 83, 243, 274, 243); g.DrawLine(fog, 87, 278, 269, 278);
            }
            // The window cross is drawn last so it sits over the sky, particles and fog.
            using (Pen window = new Pen(Color.FromArgb(249, 244, 239), 7)) {
                g.DrawLine(window, 177, 102, 177, 310); g.DrawLine(window, 84, 218, 271, 218);
            }
            g.Restore(before);
        }
    }

    /// <summary>
    /// PreviewStarted is set just before Close when a preview was handed to the pair.
    /// </summary>
    internal sealed class ExpressionPanel : Form {
        internal bool PreviewStarted;
        readonly PairContext pair; readonly PictureBox preview; readonly ComboBox face; readonly ComboBox weather; readonly Label note;
        internal ExpressionPanel(PairContext context) {
            pair = context; Text = "Expression viewer + weather moments"; Font = new Font("Tahoma", 10); ClientSize = new Size(600, 720); MinimumSize = new Size(470, 440);
            StartPosition = FormStartPosition.CenterParent; ShowIcon = false; TopMost = true;
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, Padding = new Padding(18) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); scroll.Controls.Add(root); Controls.Add(scroll);
            // Each call appends an auto-sized row, so controls appear in the order they are added.
            Action<Control> add = delegate(Control c) { c.Dock = DockStyle.Fill; c.Margin = new Padding(0, 4, 0, 8); int row = root.RowCount++; root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(c, 0, row); };
            Action<string> words = delegate(string text) { add(new Label { Text = text, AutoSize = true, ForeColor = SoftTheme.Ink }); };
            words("A little more on their faces."); words("Expressions follow head pats, outfits, shared moments and moods. Try a face below; it does not change their outfit or earn currency.");
            CheckBox automatic = new CheckBox { Text = "Automatic facial expressions", Checked = Appearance.Current.ExpressiveFaces, AutoSize = true }; add(automatic);
            automatic.CheckedChanged += delegate {
                // Saves a modified copy of the preferences, then invalidates both characters so
                // they redraw. If saving fails, the message is shown and the checkbox keeps its
                // new state.
                try { UiPreferences prefs = Appearance.Current.Copy(); prefs.ExpressiveFaces = automatic.Checked; Appearance.Save(prefs); pair.Felix.InvalidateFrame(); pair.Ravi.InvalidateFrame(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Expressions"); }
            };
            // Index 0 means automatic (see Preview). The form opens on index 2.
            face = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; face.Items.AddRange(ExpressionRules.Names); face.SelectedIndex = 2; add(face);
            preview = new PixelPictureBox { Height = 225, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, AccessibleName = "Felix and Ravi expression preview" }; add(preview);
            face.SelectedIndexChanged += delegate { RefreshFace(); };
            // Must run after preview is created, because RefreshFace reads and replaces
            // preview.Image.
            RefreshFace();
            FlowLayoutPanel previewButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            for (int previewWho = -1; previewWho < 2; previewWho++) {
                // Copied so each click handler captures its own value, -1, 0 or 1. The for
                // variable itself is shared across iterations.
                int who = previewWho;
                OverviewButton button = new OverviewButton { Text = who == -1 ? "Try on both" : who == 0 ? "Try on Felix" : "Try on Ravi", Width = 164, Height = 44 };
                previewButtons.Controls.Add(button);
                button.Click += delegate { pair.PreviewExpression(who, face.SelectedIndex); PreviewStarted = true; Close(); };
            }
            add(previewButtons);
            words("Weather at their window");
            CheckBox weatherOn = new CheckBox { Text = "Little weather moments · follows automatic meetings + routines", Checked = Appearance.Current.WeatherMoments, AutoSize = true }; add(weatherOn);
            weatherOn.CheckedChanged += delegate {
                try { UiPreferences prefs = Appearance.Current.Copy(); prefs.WeatherMoments = weatherOn.Checked; Appearance.Save(prefs);
                    // Turning weather off also cancels a scene that is running, which SceneWeather
                    // marks by being 0 or more.
                    if (!weatherOn.Checked && pair.SceneWeather >= 0) pair.CancelMoment(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Weather moments"); }
            };
            // A negative value means no weather city has been chosen.
            int city = Appearance.Weather();
            note = new Label { AutoSize = true, ForeColor = SoftTheme.Muted, Text = city < 0
                ? "Choose a weather city in Display properties. Automatic moments use a recent header reading; they make no extra network requests."
                : "Current city mood: " + WeatherRules.Names[city] + ". Only completed automatic moments can earn the normal sit-together reward." };
            add(note);
            words("Preview a weather scene · previews never award currency");
            weather = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; weather.Items.AddRange(WeatherRules.Names); weather.SelectedIndex = 1; add(weather);
            OverviewButton demo = new OverviewButton { Text = "Preview this weather moment", Height = 46, Filled = true, Glyph = 3 }; add(demo);
            demo.Click += delegate { pair.StartWeather(weather.SelectedIndex, true); PreviewStarted = true; Close(); };
            words("The room window follows recent city weather, too. Weather previews are make-believe and do not change the header or your saved weather.");
            // Disposes the last preview bitmap, since RefreshFace only disposes the ones it
            // replaces.
            FormClosed += delegate { if (preview.Image != null) preview.Image.Dispose(); };
            Shown += delegate {
                Native.StyleWindow(Handle);
                Rectangle area = Screen.FromControl(this).WorkingArea;
                // Shrinks the form to fit the screen's working area with a 12 px gap above and
                // below.
                if (Height > area.Height - 24) { Height = area.Height - 24; Top = area.Top + 12; }
            };
        }
        /// <summary>
        /// The new image is assigned before the old one is disposed, so the picture box never holds
        /// a disposed image.
        /// </summary>
        private void RefreshFace() {
            Image old = preview.Image;
            preview.Image = ExpressionArt.Preview(pair.Economy.Snapshot(), face.SelectedIndex);
            if (old != null) old.Dispose();
        }
    }

    internal static class FestivalArt {
        /// <summary>
        /// Renders both characters with their saved costumes, then copies out one 256x256 cell. The
        /// temporary pair image is disposed.
        /// </summary>
        internal static Bitmap Character(EconomyState s, int who) {
            using (Bitmap pair = Preview(s, -1, 0))
                return pair.Clone(new Rectangle(who * 256, 0, 256, 256), PixelFormat.Format32bppArgb);
        }
        /// <summary>
        /// Layering follows ExpressionArt.Preview, but the face always comes from Portrait and one
        /// character's costume can be overridden.
        /// </summary>
        internal static Bitmap Preview(EconomyState state, int who, int costume) {
            Bitmap result = new Bitmap(512, 256);
            using (Graphics g = Graphics.FromImage(result)) {
                PixelArt.Configure(g);
                for (int index = 0; index < 2; index++) {
                    string actor = index == 0 ? "felix" : "ravi"; string outfit = index == 0 ? state.FelixOutfit : state.RaviOutfit;
                    string accessory = index == 0 ? state.FelixAccessory : state.RaviAccessory;
                    // Only the character at index who gets the given costume. When who is -1,
                    // neither index matches and both keep their saved costumes.
                    int outfitCostume = index == who ? costume : index == 0 ? state.Life.FelixCostume : state.Life.RaviCostume;
                    using (Image atlas = Image.FromFile(Wardrobe.Atlas(actor, outfit))) g.DrawImage(atlas, new Rectangle(index * 256, 0, 256, 256), new Rectangle(0, 0, 256, 256), GraphicsUnit.Pixel);
                    ExpressionArt.Draw(g, actor, ExpressionArt.Portrait(state, index), 0, 0, new Rectangle(index * 256, 0, 256, 256));
                    if (outfitCostume > 0) using (Image ensemble = Image.FromFile(Wardrobe.CostumeAtlas(actor, outfitCostume)))
                        g.DrawImage(ensemble, new Rectangle(index * 256, 0, 256, 256), new Rectangle(0, 0, 256, 256), GraphicsUnit.Pixel);
                    if (accessory != "none") using (Image add = Image.FromFile(Wardrobe.AccessoryAtlas(actor, accessory)))
                        g.DrawImage(add, new Rectangle(index * 256, 0, 256, 256), new Rectangle(0, 0, 256, 256), GraphicsUnit.Pixel);
                }
            }
            // The caller owns and disposes the returned bitmap.
            return result;
        }
    }
}

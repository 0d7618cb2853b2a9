/*
 * Gives a desktop companion its Windows plumbing and its rules for mood, weather and possessions.
 * A message-only window turns global hotkeys into Pressed events, and Native handles window
 * styling and painting bitmaps onto layered windows. Pure rule tables choose a facial expression
 * from pose, moment, routine and weather, and turn weather codes into eight weather kinds, each
 * with its own dialogue lines. CozyExtras.Current holds persisted color, sound and chatter
 * settings that CozyAudio and ExtraPanel both read; saving clears the audio cache so a new volume
 * takes effect. EconomyState holds balances, outfits and an ownership bitmask, and ClosetRules
 * checks that bitmask before a style is applied.
 */
namespace ZalveRia {
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    /// <summary>
    /// Owns one hidden window for the life of the object; Register and Unregister act on its
    /// handle, so they only work between construction and Dispose.
    /// </summary>
    internal sealed class Hotkeys : NativeWindow, IDisposable {
        /// <summary>
        /// Raised on the thread that created the window, because NativeWindow only receives
        /// messages through that thread's message loop.
        /// </summary>
        internal event Action<int> Pressed;
        internal Hotkeys() {
            CreateParams p = new CreateParams();
            p.Caption = "ZalveRia shortcuts";
            // -3 is HWND_MESSAGE: a message-only window that receives WM_HOTKEY without ever
            // showing on screen or in the taskbar. Elsewhere a plain hidden window stands in.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) p.Parent = new IntPtr(-3);
            CreateHandle(p);
        }
        /// <summary>
        /// The caller's modifiers are always ORed with 0x4000, so callers cannot leave that flag
        /// out; the result is false when the key combination cannot be registered.
        /// </summary>
        internal bool Register(int id, uint modifiers, uint key) {
            return Native.RegisterHotKey(Handle, id, modifiers | 0x4000, key);
        }
        internal void Unregister(int id) { Native.UnregisterHotKey(Handle, id); }
        protected override void WndProc(ref Message m) {
            // For a 0x0312 message the wParam carries the id given to Register, so handlers can
            // tell hotkeys apart; base.WndProc still runs so default processing is not skipped.
            if (m.Msg == 0x0312 && Pressed != null) Pressed(m.WParam.ToInt32());
            base.WndProc(ref m);
        }
        /// <summary>
        /// Only hotkey id 1 is unregistered here; the handle must still exist when UnregisterHotKey
        /// runs, so it is destroyed afterwards. Mono's WinForms can only destroy a control's window,
        /// so elsewhere the plain window is released instead.
        /// </summary>
        public void Dispose() { if (Handle != IntPtr.Zero) { Unregister(1); if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyHandle(); else ReleaseHandle(); } }
    }
    internal static class Native {
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attribute, ref int value, int length);
        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint key);
        [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")]
        internal static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h); [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);[DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc); [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc); [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj); [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj); [DllImport("user32.dll", SetLastError=true)] static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dest, ref POINT position, ref SIZE size, IntPtr source, ref POINT origin, int color, ref BLEND blend, int flags); [StructLayout(LayoutKind.Sequential)] struct POINT { internal int X; internal int Y; internal POINT(int x,int y){X=x;Y=y;} } [StructLayout(LayoutKind.Sequential)] struct SIZE { internal int Width; internal int Height; internal SIZE(int w,int h){Width=w;Height=h;} } [StructLayout(LayoutKind.Sequential, Pack=1)] struct BLEND { internal byte Operation; internal byte Flags; internal byte Alpha; internal byte Format; }
        [DllImport("user32.dll", EntryPoint="GetWindowLong")] static extern int GetLong32(IntPtr h,int index); [DllImport("user32.dll", EntryPoint="GetWindowLongPtr")] static extern IntPtr GetLong64(IntPtr h,int index); [DllImport("user32.dll", EntryPoint="SetWindowLong")] static extern int SetLong32(IntPtr h,int index,int value); [DllImport("user32.dll", EntryPoint="SetWindowLongPtr")] static extern IntPtr SetLong64(IntPtr h,int index,IntPtr value);
        /// <summary>
        /// Applies the managed theme first when the handle belongs to a WinForms Form, then sets
        /// four window attributes through DWM, each passed as a 4-byte int.
        /// </summary>
        internal static void StyleWindow(IntPtr h) {
            Form form = Control.FromHandle(h) as Form;
            if (form != null) SoftTheme.Apply(form);
            try {
                // Both values are passed by ref because the native call reads them through a
                // pointer; their return codes are ignored.
                int dark = SoftTheme.Dark ? 1 : 0, corners = 1;
                DwmSetWindowAttribute(h,20,ref dark,4); DwmSetWindowAttribute(h,33,ref corners,4);
                // ColorTranslator.ToWin32 packs a Color into the int layout that the native
                // attribute expects.
                int border = System.Drawing.ColorTranslator.ToWin32(SoftTheme.Title), text = System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.White);
                DwmSetWindowAttribute(h,35,ref border,4); DwmSetWindowAttribute(h,36,ref text,4);
            } catch (DllNotFoundException) {} catch (EntryPointNotFoundException) {}
        }
        /// <summary>
        /// A 64-bit process (IntPtr.Size 8) must call the Ptr entry points; on 32-bit the value
        /// fits in an int, so the plain entry points are used and widened or narrowed to IntPtr.
        /// </summary>
        internal static IntPtr GetExtendedStyle(IntPtr h) { return IntPtr.Size == 8 ? GetLong64(h,-20) : new IntPtr(GetLong32(h,-20)); }
        internal static void SetExtendedStyle(IntPtr h,IntPtr v) { if (IntPtr.Size == 8) SetLong64(h,-20,v); else SetLong32(h,-20,v.ToInt32()); }
        /// <summary>
        /// Copies the whole bitmap onto a layered window and places its top-left corner at screen
        /// position x, y, taking the window's size from the bitmap. It throws Win32Exception if a
        /// memory DC cannot be made or the update fails.
        /// </summary>
        internal static void UpdateSurface(IntPtr window,System.Drawing.Bitmap bitmap,int x,int y) {
            IntPtr screen = GetDC(IntPtr.Zero), dc = IntPtr.Zero, source = IntPtr.Zero, old = IntPtr.Zero;
            try {
                dc = CreateCompatibleDC(screen);
                if (dc == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
                // SelectObject returns the bitmap that was in the DC before, and it is kept in old
                // so it can be put back before the new bitmap is deleted.
                source = bitmap.GetHbitmap(System.Drawing.Color.FromArgb(0)); old = SelectObject(dc,source);
                // The source origin is 0,0, so the whole bitmap is used; an Alpha of 255 applies
                // no extra fading on top of the bitmap's own pixels.
                POINT p = new POINT(x,y), origin = new POINT(0,0); SIZE s = new SIZE(bitmap.Width,bitmap.Height); BLEND blend = new BLEND(); blend.Alpha = 255; blend.Format = 0x01;
                // SetLastError=true on the import lets Marshal.GetLastWin32Error report why the
                // update failed.
                if (!UpdateLayeredWindow(window,screen,ref p,ref s,dc,ref origin,0,ref blend,2)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            } finally { if (dc != IntPtr.Zero && old != IntPtr.Zero) SelectObject(dc,old); if (source != IntPtr.Zero) DeleteObject(source); if (dc != IntPtr.Zero) DeleteDC(dc); if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero,screen); }
        }
    }
}
namespace ZalveRia {
    using System;
    using System.Text;
    using System.Windows.Forms;
    /// <summary>
    /// Names and Keys run in parallel, so a value returned by Choose indexes both; index 0 is the
    /// automatic choice.
    /// </summary>
    internal static class ExpressionRules {
        internal static readonly string[] Names = {"Automatic","Soft smile","Shy blush","Little pout","Surprised","Sleepy smile","Side-eye","Giggle","Wink"};
        internal static readonly string[] Keys = {"auto","smile","blush","pout","surprise","sleepy","sideeye","giggle","wink"};
        /// <summary>
        /// Checks run in a fixed order and the first match wins. Poses 5, 4 and 1 beat everything,
        /// then any weather of 0 or above beats every moment and routine, then moments, the
        /// routine, the other poses and finally the feeling. For example pose 2 with weather 1 and
        /// actor 0 gives 2 (Shy blush), not the pose's own result.
        /// </summary>
        internal static int Choose(int pose,int feeling,int moment,int routine,int weather,int actor,double elapsed) {
            if (pose==5) return 4;
            if (pose==4) return 5;
            if (pose==1) return 0;
            // Maps a weather kind to a face that depends on actor: for weather 1, actor 0 gets 2
            // (Shy blush) and any other actor gets 8 (Wink). Kinds 0 and 4, or any other value,
            // fall through to 1.
            if (weather>=0) { return weather==3?(actor==0?4:1):weather==1?(actor==0?2:8):(weather==2||weather==7)?(actor==0?3:1):weather==5?5:weather==6?(actor==0?4:1):1; }
            if (moment==5||moment==9) return 2;
            if (moment==8) return actor==0?2:1;
            if (moment==10) return 5;
            // Cycles in slots of 3.8 elapsed units and gives Side-eye in one slot of every three,
            // offset by actor. For elapsed 8, the slot is 2, so actor 0 gets (2+0)%3=2, which is
            // Soft smile, and actor 1 gets 0, which is Side-eye.
            if (moment==6) return ((int)(elapsed/3.8)+actor)%3==0?6:1;
            if (moment==7) return 5;
            if (routine==3) return actor==0?4:2;
            if (pose==2) return feeling==3?2:7;
            if (pose==6) return 8;
            if (pose==3) return 1;
            if (moment==3) return 1;
            // With nothing else matching, feeling 3 gives Shy blush, feeling 1 gives Soft smile
            // and any other feeling gives 0 (Automatic).
            return feeling==3?2:feeling==1?1:0;
        }
    }
    /// <summary>
    /// Holds one manually chosen expression for a short time; face 0 means no preview.
    /// </summary>
    internal sealed class FacePreview {
        private int face; private double started;
        /// <summary>
        /// Always clears first, so a rejected value stops any preview already running. Only indexes
        /// 1 to 8 and a finite now are accepted.
        /// </summary>
        internal void Start(int value,double now) { Clear(); if (value > 0 && value < ExpressionRules.Names.Length && !double.IsNaN(now) && !double.IsInfinity(now)) { face = value; started = now; } }
        /// <summary>
        /// Returns -1 when there is no preview, when now is earlier than the start, or once 8 has
        /// passed. For example Start(3,100) gives 3 at now 107.9 and -1 at now 108.
        /// </summary>
        internal int Active(double now) { return face > 0 && now >= started && now-started < 8 ? face : -1; }
        internal void Clear() { face = 0; started = 0; }
    }
    /// <summary>
    /// A weather kind is an index 0 to 7 into both Names and Lines, and -1 means no usable weather.
    /// </summary>
    internal static class WeatherRules {
        internal static readonly string[] Names = {"Sunny spot","One umbrella","Snow at the window","A dramatic cloud","Cloudy afternoon","Quiet night","Foggy morning","Extra scarf"};
        /// <summary>
        /// An invalid temperature is rejected before the code is looked at. Storm, snow, rain and
        /// fog codes are then matched; any other code outside 0 to 3 gives -1. For codes 0 to 3,
        /// c&lt;=10 gives 7 whatever the time of day. Otherwise daytime gives 0 for codes 0 and 1
        /// and 4 for codes 2 and 3, and night gives 5. For example code 2 at c=15 by day gives 4,
        /// and at c=5 gives 7.
        /// </summary>
        internal static int Classify(int code,double c,bool day) { if (!AppearanceRules.ValidTemperature(c)) return -1; if (code == 95 || code == 96 || code == 99) return 3; switch (code) { case 71: case 73: case 75: case 77: case 85: case 86: return 2; case 51: case 53: case 55: case 56: case 57: case 61: case 63: case 65: case 66: case 67: case 80: case 81: case 82: return 1; } if (code == 45 || code == 48) return 6; if (code < 0 || code > 3) return -1; if (c <= 10) return 7; return day ? (code < 2 ? 0 : 4) : 5; }
        /// <summary>
        /// Besides a fresh fetch, the observation time may be up to 900 ahead of now and up to 3600
        /// behind it. With now 10000, an observed 10800 passes, while 6300 fails because
        /// 10000-6300=3700.
        /// </summary>
        internal static bool Recent(long now,long fetched,long observed) { return AppearanceRules.Fresh(now,fetched) && observed > 0 && now >= observed - 900 && now - observed <= 3600; }
        /// <summary>
        /// An offer needs a new positive stamp, at least 45 of active time, and at least 300 since
        /// the previous offer. activeTime 400 after previousTime 120 fails because the gap is only
        /// 280.
        /// </summary>
        internal static bool Offer(int weather,long stamp,long previousStamp,double activeTime,double previousTime) { return weather >= 0 && weather < 8 && stamp > 0 && stamp != previousStamp && activeTime >= 45 && activeTime-previousTime >= 300; }
        internal static bool Umbrella(int weather) { return weather == 1 || weather == 3; }
        internal static bool Reward(bool preview,bool finished) { return !preview && finished; }
        /// <summary>
        /// The static constructor fills all eight slots, one four-line exchange per weather kind in
        /// Names order.
        /// </summary>
        internal static readonly string[][] Lines = new string[8][]; static WeatherRules() {
            Lines[0] = new[] { "Look, the sun found our window.", "It has excellent taste in company.", "Save the sunny spot for me?", "It already has your name on it." };
            Lines[1] = new[] { "Ravi... can I borrow your umbrella?", "Only if you stay under it with me.", "You saved me the warm side?", "I was saving it for you." };
            Lines[2] = new[] { "Is that snow? My ears are freezing.", "Come here. I brought an extra scarf.", "Can we watch from the warm window?", "That is exactly what I had in mind." };
            Lines[3] = new[] { "That cloud was... a little dramatic.", "You can sit as close as you like.", "Just until the storm passes.", "Of course. No need to move after." };
            Lines[4] = new[] { "Everything looks softer today.", "Even the sky knows when to rest.", "Then I am staying right here.", "I saved you the better cushion." };
            Lines[5] = new[] { "The sky is keeping the lights low.", "You can stop pretending you are awake.", "I am listening with my eyes closed.", "Naturally. Lean on me." };
            Lines[6] = new[] { "Where did the rest of the view go?", "It is taking a quiet morning.", "At least I can still find you.", "I am not going anywhere." };
            Lines[7] = new[] { "This feels like extra-scarf weather.", "Good. I brought one large enough for two.", "That sounds suspiciously convenient.", "I may have planned ahead. :3" };
        }
    }
    /// <summary>
    /// Public mutable fields with defaults. A fresh instance, also used when reading fails, starts
    /// with sounds off, volume 30, chatter on and pace 1.
    /// </summary>
    public sealed class ExtraSettings {
        public int RoomColor; public bool Sounds; public int Volume = 30; public bool Chatter = true; public int ChatterPace = 1;
    }
    /// <summary>
    /// Current is shared process-wide; CozyAudio and ExtraPanel read it directly, so Initialize
    /// should run before either.
    /// </summary>
    internal static class CozyExtras {
        internal static readonly string[] Keys = { "teal", "lavender", "cream" };
        internal static readonly string[] Labels = { "Classic teal", "Soft lavender", "Warm cream" };
        internal static ExtraSettings Current = new ExtraSettings();
        internal static void Initialize() {
            // Any read failure, such as a missing or malformed file, silently falls back to
            // default settings.
            try { Current = Storage.Read<ExtraSettings>(Paths.Config("cozy-extras.xml")); } catch (Exception) { Current = new ExtraSettings(); }
            // Clamping keeps RoomColor a valid index for Keys and Labels and ChatterPace valid for
            // the three pace choices, so the panel's SelectedIndex assignments cannot go out of
            // range.
            Current.RoomColor = Math.Max(0,Math.Min(2,Current.RoomColor)); Current.Volume = Math.Max(0,Math.Min(100,Current.Volume)); Current.ChatterPace = Math.Max(0,Math.Min(2,Current.ChatterPace));
        }
        internal static string RoomKey { get { return Keys[Current.RoomColor]; } }
        /// <summary>
        /// Cached players have the old volume written into their samples, so the cache is emptied
        /// after a successful write. If Write throws, Clear is skipped and the exception reaches
        /// the caller.
        /// </summary>
        internal static void Save() { Storage.Write(Paths.Config("cozy-extras.xml"), Current); CozyAudio.Clear(); }
    }
    /// <summary>
    /// Caches one SoundPlayer per key. The volume is applied to the sample bytes once, at load
    /// time, so the cache must be cleared when the volume changes.
    /// </summary>
    internal static class CozyAudio {
        private static readonly System.Collections.Generic.Dictionary<string,System.Media.SoundPlayer> players = new System.Collections.Generic.Dictionary<string,System.Media.SoundPlayer>();
        /// <summary>
        /// The backing streams are kept here so they live as long as their players and can be
        /// disposed in Clear.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.IO.MemoryStream> streams = new System.Collections.Generic.List<System.IO.MemoryStream>();
        /// <summary>
        /// Does nothing when sounds are off or the volume is 0. Otherwise the WAV for the key is
        /// loaded on first use and played asynchronously. Any failure in loading or playing is
        /// swallowed, so a missing file just means silence.
        /// </summary>
        internal static void Play(string key) {
            if (!CozyExtras.Current.Sounds || CozyExtras.Current.Volume == 0) return;
            try {
                System.Media.SoundPlayer player;
                if (!players.TryGetValue(key,out player)) {
                    // Chunk scanning starts at byte 12, just after the standard RIFF/WAVE header.
                    byte[] source = System.IO.File.ReadAllBytes(Paths.Asset("sounds/" + key + ".wav")); int pos = 12;
                    // Each chunk is a 4-byte id and a 4-byte little-endian size; a negative size
                    // or one running past the file ends the scan. In the data chunk every 16-bit
                    // sample is scaled in place, so 1000 at volume 30 becomes 300, written low
                    // byte first. Odd-sized chunks skip one pad byte.
                    while (pos + 8 <= source.Length) { int size = BitConverter.ToInt32(source,pos + 4); if (size < 0 || size > source.Length - pos - 8) break; if (Encoding.ASCII.GetString(source,pos,4) == "data") { for (int i = pos + 8; i + 1 < pos + 8 + size; i += 2) { short scaled=(short)(BitConverter.ToInt16(source,i)*CozyExtras.Current.Volume/100); source[i]=(byte)scaled; source[i+1]=(byte)(scaled>>8);} break; } pos += 8 + size + (size & 1); }
                    // Load reads the sound now rather than on first Play; the player is cached
                    // only after loading succeeds.
                    System.IO.MemoryStream stream = new System.IO.MemoryStream(source,false); player = new System.Media.SoundPlayer(stream); player.Load(); streams.Add(stream); players[key]=player;
                }
                player.Play();
            } catch (Exception) { }
        }
        /// <summary>
        /// Players are stopped and disposed before their streams, so no player is left reading a
        /// closed stream.
        /// </summary>
        internal static void Clear() { foreach (System.Media.SoundPlayer player in players.Values) { player.Stop(); player.Dispose(); } players.Clear(); foreach (System.IO.MemoryStream stream in streams) stream.Dispose(); streams.Clear(); }
    }
    /// <summary>
    /// A settings dialog that edits a new copy of the settings and only replaces CozyExtras.Current
    /// for good once saving succeeds.
    /// </summary>
    internal sealed class ExtraPanel : Form {
        internal ExtraPanel() {
            Text = "Room colors + little sounds"; Font = new System.Drawing.Font("Tahoma",10); ClientSize = new System.Drawing.Size(470,510); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; AutoScaleMode=AutoScaleMode.Dpi; Padding=new Padding(20);
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=0}; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); Controls.Add(root);
            // Each call appends an auto-sized row, so controls appear top to bottom in the order
            // they are added.
            Action<Control> add=delegate(Control c){int row=root.RowCount++; root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); c.Dock=DockStyle.Fill; c.Margin=new Padding(0,0,0,12); root.Controls.Add(c,0,row);};
            add(new Label{Text="A little color, a little sound.",AutoSize=true,Font=new System.Drawing.Font("Tahoma",16,System.Drawing.FontStyle.Bold)});
            add(new Label{Text="Room color · Halloween keeps its own toggle.",AutoSize=true});
            // SelectedIndex comes straight from the clamped settings; an index outside the three
            // items would throw here.
            ComboBox color=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList}; color.Items.AddRange(CozyExtras.Labels); color.SelectedIndex=CozyExtras.Current.RoomColor; add(color);
            CheckBox sound=new CheckBox{Text="Play gentle retro sounds",Checked=CozyExtras.Current.Sounds,AutoSize=true}; add(sound);
            Label volume=new Label{Text="Volume · "+CozyExtras.Current.Volume+"%",AutoSize=true}; add(volume);
            TrackBar bar=new TrackBar{Minimum=0,Maximum=100,Value=CozyExtras.Current.Volume,TickFrequency=10,Height=40}; bar.ValueChanged += delegate(object a2,EventArgs b2){ volume.Text="Volume · "+bar.Value+"%"; }; add(bar);
            CheckBox chatter=new CheckBox{Text="Idle thoughts + little conversations",Checked=CozyExtras.Current.Chatter,AutoSize=true}; add(chatter);
            ComboBox pace=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList}; pace.Items.AddRange(new object[]{"Chatty · 18–35 active seconds","Cozy · 34–59 active seconds","Occasional · 70–110 active seconds"}); pace.SelectedIndex=CozyExtras.Current.ChatterPace; add(pace);
            add(new Label{Text="They wait for quiet moments. Speech bubbles must be on.",AutoSize=true});
            OverviewButton save=new OverviewButton{Text="Save + preview sound",Height=42};
            // A new object is built rather than editing Current in place, so old can be put back
            // if Save throws. The click sound plays after Save has cleared the cache, so it loads
            // at the new volume.
            save.Click += delegate(object a, EventArgs b){ ExtraSettings old = CozyExtras.Current; CozyExtras.Current = new ExtraSettings { RoomColor=color.SelectedIndex, Sounds=sound.Checked, Volume=bar.Value, Chatter=chatter.Checked, ChatterPace=pace.SelectedIndex }; try { CozyExtras.Save(); CozyAudio.Play("click"); Close(); } catch(Exception ex){ CozyExtras.Current=old; MessageBox.Show(this,ex.Message,"Could not save these settings"); } };
            // The theme is applied once the handle exists and the form is shown, because
            // StyleWindow needs a real window handle.
            add(save); Shown+=delegate{Native.StyleWindow(Handle); SoftTheme.Apply(this);};
        }
    }
    /// <summary>
    /// A fixed-layout startup window whose Stage method reports progress.
    /// </summary>
    internal sealed class LoadingScreen : Form {
        private readonly Label status; private readonly ProgressBar progress;
        internal LoadingScreen() {
            Text="Felix + Ravi · starting up"; Font=new System.Drawing.Font("Tahoma",11); ClientSize=new System.Drawing.Size(460,390);
            FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterScreen; MaximizeBox=false; MinimizeBox=false; ControlBox=false; BackColor=SoftTheme.Dark ? System.Drawing.Color.FromArgb(32,37,46) : System.Drawing.Color.FromArgb(233,221,245); ForeColor=SoftTheme.Dark ? System.Drawing.Color.FromArgb(225,232,241) : System.Drawing.Color.FromArgb(74,55,95);
            PictureBox art = new PictureBox { Image = System.Drawing.Image.FromFile(Paths.Asset("pair-icon.png")), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new System.Drawing.Rectangle(130, 24, 200, 200) };
            Controls.Add(art);
            Controls.Add(new Label{Text="A little company is loading...",Bounds=new System.Drawing.Rectangle(22,236,416,36),TextAlign=System.Drawing.ContentAlignment.MiddleCenter});
            status=new Label{Text="Opening your little desktop",Bounds=new System.Drawing.Rectangle(22,278,416,30),TextAlign=System.Drawing.ContentAlignment.MiddleCenter}; Controls.Add(status);
            progress=new ProgressBar{Bounds=new System.Drawing.Rectangle(32,328,396,22),Minimum=0,Maximum=100}; Controls.Add(progress);
            // Image.FromFile keeps the file open until the image is disposed, so it is released
            // when the window closes.
            FormClosed += delegate { art.Image.Dispose(); };
        }
        /// <summary>
        /// The amount is clamped because ProgressBar.Value throws outside 0 to 100. Refresh
        /// repaints at once, so updates show even while the caller keeps the UI thread busy.
        /// </summary>
        internal void Stage(int amount,string text) { status.Text=text; progress.Value=Math.Max(0,Math.Min(100,amount)); Refresh(); }
    }
    internal static class DialogueLines {
        internal static readonly string[][] RaviRoutines=new[]{new string[0],new[]{"Felix, I left cookies on the table.","You saved some for me?","The bigger half, if you come over.","That is my favorite invitation."},new[]{"You look a little sleepy, Felix.","Is that a blanket for us?","Only if you make room beside you.","There is always room for you."},new[]{"Hold still, Felix. Your collar is crooked.","I thought it was a fashion choice.","There. A very fashionable fennec again.","You notice the smallest things. :3"},new[]{"I saved your favorite seat, Felix.","The one beside you?","Naturally. The best seat in the room.","Then I am staying for a while."},new[]{"Shall we get tucked in, Felix?","Only if you stay beside me.","Right here. No wandering away.","Goodnight, Ravi. :3"},new[]{"Felix, roll the ball this way.","Ready? Here it comes!","A perfect pass. Back to you.","One more? I like playing with you."},new[]{"Our plushie needs some company, Felix.","Then it can sit right between us.","A hug for it, and a hug for you.","There. Nobody left out. :3"}};
        /// <summary>
        /// When first is 1 the lines come from RaviRoutines, where slot 0 is empty and routines 1
        /// to 7 have four lines each; otherwise they come from LifeRules.
        /// </summary>
        internal static string[] Routine(LifeState h, int kind, int first) { return first == 1 ? RaviRoutines[kind] : LifeRules.RoutineLines(h, kind); }
        internal static readonly string[][] RaviWeather=new[]{new[]{"Felix, our city has a bright sky today.","Save the sunny seat for me?","I saved the one beside me.","The best place to spend a sunny day."},new[]{"Rain in our city. Share my umbrella, Felix?","Only if I can stay close.","That was part of the plan.","A very good rainy-day plan."},new[]{"Snow in our city, Felix. Come warm your paws.","Did you bring the extra scarf?","And a spot beside me.","I like your snow-day preparations."},new[]{"A storm in our city. Stay nearby, Felix.","Just until the thunder passes?","You may stay longer than that.","Then I will. :3"},new[]{"Cloudy skies in our city, Felix.","A quiet day for us, then?","A very good day to sit together.","I was hoping you would say that."},new[]{"A clear night in our city, Felix.","I wonder how many stars are out there.","We can imagine them from our cozy seat.","One little wish for us, then."},new[]{"Fog in our city, Felix. A little mystery.","You can still find me, right?","Those ears are rather recognizable.","Good. I am keeping close anyway."},new[]{"Chilly weather in our city, Felix.","Can I borrow your warm side?","Already reserved for you.","Then we are very well prepared."}};
        /// <summary>
        /// weather must be a kind from 0 to 7, because both tables have exactly eight entries.
        /// </summary>
        internal static string[] Weather(int weather,int first){ return first==1?RaviWeather[weather]:WeatherRules.Lines[weather]; }
    }
    /// <summary>
    /// Copy gives a fully separate snapshot for rollback, so callers can edit it without touching
    /// the original.
    /// </summary>
    public sealed class EconomyState {
        public long Balance;
        public long TotalEarned;
        public long Interactions;
        public string LastClaimDay = "";
        public string LastToken = "";
        public long DailyClaims;
        public long TotalSpent;
        public int OwnedItems;
        public int InteractionReward = 2;
        public int DailyReward = 20;
        /// <summary>
        /// Ten low bits are set, one flag per moment, and all start enabled.
        /// </summary>
        public int RewardedMoments = 0b1111111111;
        public bool DailyEnabled = true;
        public int[] ShopPrices = { 60, 80, 100, 24, 40, 20 };
        /// <summary>
        /// Six bits are set, one for each of the six entries in ShopPrices.
        /// </summary>
        public int ShopAvailable = 0b111111;
        public string FelixOutfit = "";
        public string RaviOutfit = "";
        public string FelixAccessory = "none";
        public string RaviAccessory = "none";
        public int Memories;
        public int PendingStyleReaction;
        public string[] MemoryDays = new string[8];
        public string Currency = "Coins";
        public LifeState Life = new LifeState();
        /// <summary>
        /// MemberwiseClone copies the fields only one level deep, so the two arrays and Life are
        /// duplicated by hand; strings need no copy because they cannot change.
        /// </summary>
        public EconomyState Copy() { EconomyState result = (EconomyState)MemberwiseClone(); result.ShopPrices = (int[])ShopPrices.Clone(); result.MemoryDays = (string[])MemoryDays.Clone(); result.Life = Life.Copy(); return result; }
    }
    /// <summary>
    /// A paid item's id is its index in ItemKeys and also its bit in EconomyState.OwnedItems.
    /// </summary>
    internal static class ClosetRules {
        internal static readonly string[] ItemKeys=new[]{"rain","hoodie","starry","scarf","bag","starclip"}; internal static readonly string[] FreeOutfits=new[]{"classic","cozy","cloud","checkered","overalls","cape","varsity"};
        /// <summary>
        /// Returns -1 for free choices that need no ownership, -2 for unknown keys or the wrong
        /// kind, and otherwise an id: 0 to 2 for outfits and 3 to 5 for accessories. For example
        /// "scarf" as an accessory gives 3, but as an outfit gives -2.
        /// </summary>
        internal static int Item(string key,bool accessory){
            if((accessory && (key=="none" || Array.IndexOf(Wardrobe.FreeAccessories,key)>=0)) || (!accessory && Array.IndexOf(FreeOutfits,key)>=0)) return -1;
            int id=Array.IndexOf(ItemKeys,key); return id<0||(accessory?id<3:id>=3)?-2:id;
        }
        /// <summary>
        /// Tests a single bit; ids outside 0 to 5 are never owned. With OwnedItems 0b001001, ids 0
        /// and 3 are owned.
        /// </summary>
        internal static bool Owns(EconomyState s,int id){ return id>=0&&id<6&&(s.OwnedItems&(1<<id))!=0; }
        internal static void RequireStyle(EconomyState s,string outfit,string accessory){
            // Unknown keys are checked before ownership, so a bad name raises ArgumentException
            // even if other items are locked. A locked paid item raises InvalidOperationException,
            // and free items always pass.
            int o=Item(outfit,false), a=Item(accessory,true); if(o==-2||a==-2) throw new ArgumentException("Choose a known outfit and accessory."); if((o>=0&&!Owns(s,o))||(a>=0&&!Owns(s,a))) throw new InvalidOperationException("Unlock that item in the shop first.");
        }
    }
}

/*
 * Keeps two desktop companions alive on a 33 ms timer and routes every tray and context-menu
 * command to them. Each Tick measures wall time, pauses entirely while the pair is hidden or any
 * menu, panel or overview is open, and otherwise advances a capped simulation clock. It then polls
 * outfit-change and foreground-app reactions, and runs either idle chatter with follow mode or the
 * meeting state machine. That machine waits (phase -1), walks both to their targets (phase 0),
 * plays the conversation (phase 1), then pays a reward in FinishMoment. Panel helpers count
 * nesting in dialogDepth and reset lastTick on close. Display settings persist through Save, while
 * wardrobe and life data are re-snapshotted from EconomyStore into State.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalveRia {
internal sealed class PairContext : ApplicationContext {
    internal readonly PairSettings Settings;
    internal readonly Buddy Felix;
    internal readonly Buddy Ravi;
    internal readonly MomentBook Book;
    private readonly Hotkeys hotkeys;
    private readonly NotifyIcon tray;
    private readonly Icon icon;
    private ContextMenuStrip trayMenu;
    private readonly Timer timer;
    /// <summary>
    /// Wall clock that lastTick samples. Now (simulationTime) is separate and only advances while
    /// Tick is not paused, so every schedule below uses paused-aware time.
    /// </summary>
    internal readonly Stopwatch Clock = Stopwatch.StartNew();
    internal readonly Random Random = new Random();
    internal readonly ChatterBook Chatter;
    /// <summary>
    /// Separate alternators for who opens a meeting and who opens idle chatter. Each is seeded with
    /// a random 0 or 1, and 0 means Felix starts.
    /// </summary>
    private ConversationTurns sceneTurns, idleTurns;
    /// <summary>
    /// Id of the last idle line, passed to every chatter picker. It is -1 before anything has been
    /// said.
    /// </summary>
    private int lastChatter = -1;
    /// <summary>
    /// Both values are on the Now scale. The constructor replaces the 8 with 10 before the timer
    /// starts.
    /// </summary>
    private double nextChatter = 8, nextRoutine = 50;
    /// <summary>
    /// momentStarter is 0 for Felix and 1 for Ravi. weatherScene is -1 and holidayScene is 0 when
    /// no such scene is active. routineKind is 0 outside routines.
    /// </summary>
    private int momentStarter, momentSnack, routineKind, weatherScene = -1, holidayScene;
    private bool weatherPreview;
    private long lastWeatherStamp;
    /// <summary>
    /// Starts 300 seconds before Now's zero and is only handed to WeatherRules.Offer alongside the
    /// current time.
    /// </summary>
    private double lastWeatherAt = -300;
    private double chatterUntil;
    /// <summary>
    /// Set by menu Opening and by the panel helpers. Tick does nothing but Home.Sync while it is
    /// true.
    /// </summary>
    internal bool MenuOpen;
    /// <summary>
    /// Number of modal panels currently open through the helpers below. Nested panels keep MenuOpen
    /// true until the last one closes.
    /// </summary>
    private int dialogDepth;
    private double lastTick, nextMoment, phaseUntil, simulationTime, momentStarted, momentDuration;
    /// <summary>
    /// meeting holds the moment type being played, or 0 when none. phase is -1 while waiting, 0
    /// while walking together, and 1 while the conversation plays.
    /// </summary>
    private int meeting, phase = 0, lastMoment;
    private Moment moment;
    private MomentLine[] conversation;
    /// <summary>
    /// Index into conversation of the line last shown, or -1 before the first. SpeakLine uses it so
    /// each line is said only once.
    /// </summary>
    private int spokenLine = -1;
    private double targetFX, targetFY, targetRX, targetRY;
    /// <summary>
    /// through is the click pass-through toggle. It is not saved, and Reveal turns it off after a
    /// hide. closing is set once in Dispose and stops further Tick work.
    /// </summary>
    private bool hidden, through, closing;
    /// <summary>
    /// A fresh GUID is created in BeginMoment and handed to Economy.Complete or CompleteRoom with
    /// the reward request. CancelMoment empties it.
    /// </summary>
    private string interactionToken = "";

    internal readonly ReactionBook Reactions;
    internal readonly EconomyStore Economy;
    internal readonly ShopBook Shop;
    private readonly ActiveApp activeApp = new ActiveApp();
    /// <summary>
    /// Now time before which style and app reactions must wait. Chatter, rewards and reactions each
    /// push it forward.
    /// </summary>
    private double reactionCooldown = 8.0;
    private double nextAppPoll, nextStylePoll, nextLifePoll;
    internal EconomyState State;
    internal readonly HomeCorner Home;
    /// <summary>
    /// An app match waiting for a quiet moment. Tick drops it after 12 seconds, when reactions are
    /// switched off, or when its Id is in MutedApps.
    /// </summary>
    private ReactionRule pendingReaction;
    private double pendingReactionUntil;
    /// <summary>
    /// Non-null only while OpenOverview's modal panel is showing. It pauses Tick and keeps the
    /// buddies hidden when other panels close.
    /// </summary>
    private OverviewPanel overview;

    /// <summary>
    /// These scene values give neutral results (-1 or 0) outside phase 1, so drawing code sees no
    /// scene while the pair is still walking or waiting.
    /// </summary>
    internal int SceneWeather { get { return phase == 1 ? weatherScene : -1; } }
    internal int SceneMoment { get { return phase == 1 ? meeting : 0; } }
    internal int RoutineKind { get { return phase == 1 ? routineKind : 0; } }
    internal bool Quiet { get { return State != null && State.Life.QuietAnimations; } }
    /// <summary>
    /// Returns the meeting type itself when it is 8 or higher during phase 1, otherwise 0.
    /// </summary>
    internal int Affection { get { return phase == 1 && meeting >= 8 ? meeting : 0; } }
    /// <summary>
    /// During meeting type 2 this uses the snack fixed in BeginMoment. Otherwise it reads the live
    /// SnackKind from State.
    /// </summary>
    internal int CookieFlavor { get { return phase == 1 && meeting == 2 ? momentSnack : State.Life.SnackKind; } }
    /// <summary>
    /// Felix maps to index 0 and any other buddy to 1. The mood also depends on the current hour
    /// and the interaction count.
    /// </summary>
    internal int MoodFor(Buddy buddy) { return LifeRules.Mood(State.Life, buddy == Felix ? 0 : 1, DateTime.Now.Hour, State.Interactions); }
    /// <summary>
    /// Tick calls this every 1.5 seconds of Now, and the panel helpers call it on close. Costumes
    /// and the Halloween theme therefore follow changes made elsewhere in EconomyStore.
    /// </summary>
    internal void RefreshLife() {
        State = Economy.Snapshot();
        SoftTheme.Halloween = State.Life.HalloweenEnabled;
        Felix.LoadCostume(State.Life.FelixCostume);
        Ravi.LoadCostume(State.Life.RaviCostume);
        Felix.InvalidateFrame(); Ravi.InvalidateFrame();
    }
    /// <summary>
    /// lastMoment is passed so the picker knows which moment type was played last.
    /// </summary>
    private int NextLivingMoment() { return LifeRules.Pick(State.Life, State.Interactions, MoodFor(Felix), MoodFor(Ravi), Random.Next(), lastMoment); }

    internal int Holiday { get { return Holidays.Active(Settings.HolidaySeason, State.Life.HalloweenEnabled); } }
    internal void SetHoliday(int season, bool scarves) { Settings.HolidaySeason = season; Settings.HolidayScarves = scarves; Save(); }
    /// <summary>
    /// Meet can refuse (while dragging, or when the bond level is too low), so the season is only
    /// recorded when meeting really became 6. It must be set after Meet because CancelMoment inside
    /// Meet clears holidayScene.
    /// </summary>
    internal void StartHoliday(int season) { Meet(6, Screen.FromPoint(Felix.Center)); if (meeting == 6) holidayScene = season; }
    internal bool IsHidden { get { return hidden; } }
    internal double Now { get { return simulationTime; } }
    /// <summary>
    /// Settings.Pace is clamped to 0..2 on load and set only to 0..2 by the menu. For example, 0
    /// gives 0.65 and 2 gives 1.4.
    /// </summary>
    internal double Pace { get { return new double[] { .65, 1, 1.4 }[Settings.Pace]; } }

    internal string Effect { get { return Settings.Effects && !Quiet && phase == 1 && moment != null ? moment.Effect : "none"; } }
    internal double MomentElapsed { get { return Now - momentStarted; } }
    /// <summary>
    /// Non-zero only for moments marked Close during phase 1. The amount comes from
    /// PairLogic.HugAmount using elapsed and total duration.
    /// </summary>
    internal double Hug { get { return phase == 1 && moment != null && moment.Close ? PairLogic.HugAmount(MomentElapsed, momentDuration) : 0; } }

    /// <summary>
    /// progress receives a percentage and a status text at 20, 40, 65, 90 and 100.
    /// </summary>
    internal PairContext(Action<int, string> progress) {
        string settings = Paths.Config("pair.xml");
        string legacy = Path.Combine(Paths.LegacyData, "pair.xml");
        string marker = Paths.Config("migration-complete.txt");
        // The legacy pair.xml is read only when the new file and the migration marker are both
        // absent and the legacy file exists. In every other case the new path is read.
        Settings = Storage.Read<PairSettings>(!File.Exists(settings) && !File.Exists(marker) && File.Exists(legacy) ? legacy : settings);
        // Size, Follow and Pace index three-entry arrays and menus, so out-of-range saved values
        // are clamped to 0..2.
        Settings.Size = Math.Max(0, Math.Min(2, Settings.Size));
        Settings.Follow = Math.Max(0, Math.Min(2, Settings.Follow));
        Settings.Pace = Math.Max(0, Math.Min(2, Settings.Pace));
        progress(20, "Reading their little stories");
        Book = new MomentBook(Paths.Asset("moments.xml"));
        Chatter = new ChatterBook(Paths.Asset("chatter.xml"));
        sceneTurns = new ConversationTurns(Random.Next(2));
        idleTurns = new ConversationTurns(Random.Next(2));
        Reactions = new ReactionBook(Paths.Asset("reactions.xml"), Paths.Config("app-reactions.xml"));
        progress(40, "Opening your saved wardrobe");
        Economy = new EconomyStore();
        // The saved outfits seed the store, then the store's snapshot overwrites all four style
        // settings. What EconomyStore holds wins over pair.xml.
        Economy.InitializeStyles(Settings.FelixOutfit, Settings.RaviOutfit);
        EconomyState saved = Economy.Snapshot();
        Settings.FelixOutfit = saved.FelixOutfit;
        Settings.RaviOutfit = saved.RaviOutfit;
        Settings.FelixAccessory = saved.FelixAccessory;
        Settings.RaviAccessory = saved.RaviAccessory;
        Shop = new ShopBook(Paths.Asset("closet.xml"));
        Settings.FelixOutfit = Wardrobe.Normalize(Settings.FelixOutfit);
        Settings.RaviOutfit = Wardrobe.Normalize(Settings.RaviOutfit);
        if (Settings.MutedApps == null) Settings.MutedApps = new string[0];
        icon = new Icon(Paths.Asset("pair.ico"));
        progress(65, "Waking up the pixel companions");
        Felix = new Buddy(this, "Felix", "felix", 0.90);
        Ravi = new Buddy(this, "Ravi", "ravi", 1.00);
        Felix.ApplySize(); Ravi.ApplySize();
        // Default spots on the primary screen come first. Saved coordinates replace them only if
        // all four pass Valid, and are then clamped.
        ResetPositions(false);
        if (Settings.Positioned && Valid(Settings.FelixX) && Valid(Settings.FelixY) && Valid(Settings.RaviX) && Valid(Settings.RaviY)) {
            Felix.X = Settings.FelixX; Felix.Y = Settings.FelixY; Ravi.X = Settings.RaviX; Ravi.Y = Settings.RaviY; Felix.Clamp(); Ravi.Clamp();
        }
        State = Economy.Snapshot();
        SoftTheme.Halloween = State.Life.HalloweenEnabled;
        // ApplySize runs again after the costumes load, following the first call made before
        // positioning.
        Felix.LoadCostume(State.Life.FelixCostume); Ravi.LoadCostume(State.Life.RaviCostume); Felix.ApplySize(); Ravi.ApplySize();
        Home = new HomeCorner(this);
        progress(90, "Getting their little desktop ready");
        Felix.Show(); Ravi.Show();
        Felix.SyncPosition(); Ravi.SyncPosition();
        if (Random.Next(2) == 0) {
            Felix.Say("All here? Good. I brought my recorder!", 4.6);
            Ravi.QueueSpeech("And I brought very good company.", 4.8, 4.6);
        } else {
            Ravi.Say("There you are, Felix. Ready to keep some company?", 4.6);
            Felix.QueueSpeech("With you? Every time. :3", 4.8, 4.6);
        }
        // The first idle chatter waits 10 seconds of Now, which gives the opening exchange time to
        // finish.
        nextChatter = 10;
        hotkeys = new Hotkeys();
        hotkeys.Register(1, 0x0003, 0x50);
        // The registered hotkey only toggles visibility.
        hotkeys.Pressed += delegate(int id) { ToggleVisible(); };
        // A null buddy gives the tray menu no pet or cookie items, and its moment items meet on
        // the screen under the cursor.
        trayMenu = MenuFor(null);
        tray = new NotifyIcon();
        tray.Icon = icon;
        tray.Text = "Felix + Ravi 2.1.0 - right-click for controls";
        tray.ContextMenuStrip = trayMenu;
        tray.Visible = true;
        tray.DoubleClick += delegate { OpenOverview(); };
        // lastTick is taken just before the timer starts, so the first delta does not include the
        // constructor's loading time.
        lastTick = Clock.Elapsed.TotalSeconds;
        // The first automatic meeting is due 13 seconds of Now after start.
        nextMoment = Now + 13;
        timer = new Timer(); timer.Interval = 33; timer.Tick += delegate { Tick(); }; timer.Start();
        // Saving before the marker is written, and writing it only once pair.xml exists, means that
        // once the marker exists, the current pair.xml already holds the migrated settings.
        Save();
        try {
            if (!File.Exists(marker) && File.Exists(settings)) File.WriteAllText(marker, "Pair settings migration completed.");
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        progress(100, "Ready to keep you company");
        // BeginInvoke posts the call to Felix's window thread, so the modal overview opens only
        // once the message loop runs and the constructor has returned.
        Felix.BeginInvoke((Action)OpenOverview);
    }

    /// <summary>
    /// Rejects NaN, infinities and coordinates of 100000 or more in magnitude before saved
    /// positions are used.
    /// </summary>
    private static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) < 100000; }

    private void Tick() {
        double currentTime = Clock.Elapsed.TotalSeconds;
        // The delta is never negative, and lastTick is updated even when the pause below returns
        // early. As a result, time spent paused never reaches the simulation.
        double delta = Math.Max(0, currentTime - lastTick);
        lastTick = currentTime;
        // The home corner is told whether it may show before the pause check, so it hides and
        // shows together with the buddies.
        Home.Sync(!hidden && !MenuOpen && dialogDepth == 0 && overview == null && !closing);
        if (hidden || MenuOpen || dialogDepth > 0 || overview != null || closing) return;
        if (Now >= nextLifePoll) { nextLifePoll = Now + 1.5; RefreshLife(); }
        // Now advances at most 0.2 s per tick, and motion uses at most 0.06 s. For example, a 0.5
        // s stall adds 0.2 to Now and moves the buddies as if 0.06 s passed.
        simulationTime += Math.Min(.2, delta);
        double now = Now; double dt = Math.Min(.06, delta);
        // Style reactions are checked every 1.5 s, only outside meetings, after the cooldown, and
        // while neither buddy is dragged.
        if (now >= nextStylePoll && now >= reactionCooldown && meeting == 0 && !Felix.Dragging && !Ravi.Dragging) {
            nextStylePoll = now + 1.5;
            try {
                // Event codes 1 to 3 index Shop.Reactions. Code 4 builds a Ravi-first line,
                // and any code above 4 builds a Felix-first line.
                int code = Economy.TakeStyleReaction();
                if (code > 0) PlayStyleReaction(code <= 3 ? Shop.Reactions[code - 1] : new StyleReaction {
                    FirstWho = code == 4 ? "ravi" : "felix",
                    First = code == 4 ? "Your favorite look. I remember." : "You chose your favorite outfit.",
                    Second = code == 4 ? "You noticed again. :3" : "Of course you would remember. :3" });
            } catch (Exception) { nextStylePoll = now + 15; }
        }
        if (Settings.Reactions && now >= nextAppPoll) {
            nextAppPoll = now + 1.5;
            string app = activeApp.Changed();
            // A changed foreground app replaces any older pending match and gets 12 seconds to
            // play. Match may return null, which leaves nothing pending.
            if (app != null) { pendingReaction = Reactions.Match(app); pendingReactionUntil = now + 12; }
        }
        if (pendingReaction != null) {
            if (!Settings.Reactions || now > pendingReactionUntil || Array.IndexOf(Settings.MutedApps, pendingReaction.Id) >= 0) pendingReaction = null;
            else if (now >= reactionCooldown && meeting == 0 && !Felix.Dragging && !Ravi.Dragging) {
                ReactionRule rule = pendingReaction; pendingReaction = null; PlayReaction(rule, false);
            }
        }
        if (meeting == 0) TryChatter();
        // Dragging either buddy freezes the meeting state machine without cancelling it.
        if (meeting != 0 && !Felix.Dragging && !Ravi.Dragging) {
            // Phase -1 waits until phaseUntil, which Meet sets. Phase 0 walks both buddies and
            // enters phase 1 only when both Approach calls report arrival in the same tick.
            if (phase == -1) { if (now >= phaseUntil) phase = 0; }
            else if (phase == 0) { bool atFelix = Felix.Approach(targetFX, targetFY, dt), atRavi = Ravi.Approach(targetRX, targetRY, dt); if (atFelix && atRavi) { phase = 1; BeginMoment(); } }
            else if (now >= phaseUntil) FinishMoment();
            else SpeakLine();
        } else if (Settings.Moments && !Felix.Dragging && !Ravi.Dragging && now >= nextMoment) {
            // Both buddies must be on the same monitor. If not, the check is retried after 12
            // seconds.
            if (Screen.FromPoint(Felix.Center).DeviceName == Screen.FromPoint(Ravi.Center).DeviceName) {
                // Weather gets the first chance. A routine comes next when routines are enabled
                // and a cookie is waiting or the 80-second routine timer has run out. Otherwise a
                // mood-based moment is picked.
                if (!TryWeather()) {
                    if (State.Life.Routines && (State.Life.CookieWaiting || now >= nextRoutine)) {
                        StartRoutine(LifeRules.RoutinePick(State.Life, DateTime.Now.Hour, Random.Next()));
                        nextRoutine = now + 80;
                    } else Meet(NextLivingMoment(), Screen.FromPoint(Felix.Center));
                }
            } else nextMoment = now + 12;
        }
        if (meeting == 0) FollowPair(dt);
        // The second argument is true during any meeting and for whichever buddy FollowPair steers
        // (Follow 2 steers Felix, Follow 1 steers Ravi), unless that buddy is pinned.
        Felix.Step(dt, meeting != 0 || (Settings.Follow == 2 && !Pinned(Felix)));
        Ravi.Step(dt, meeting != 0 || (Settings.Follow == 1 && !Pinned(Ravi)));
    }
    /// <summary>
    /// Plays one idle exchange when chatter is enabled in both CozyExtras and Settings, the
    /// schedule is due and both buddies report ChatterReady.
    /// </summary>
    private void TryChatter() {
        ExtraSettings extras = CozyExtras.Current;
        if (!extras.Chatter || !Settings.Speech || Now < nextChatter || !Felix.ChatterReady || !Ravi.ChatterReady) return;
        // Together means the same monitor and a horizontal center gap under 2.5 times the wider
        // buddy. For example, widths 100 and 120 allow a gap up to 300.
        bool together = Screen.FromPoint(Felix.Center).DeviceName == Screen.FromPoint(Ravi.Center).DeviceName &&
            Math.Abs(Felix.Center.X - Ravi.Center.X) < Math.Max(Felix.Width, Ravi.Width) * 2.5;
        int starter = idleTurns.Next();
        // Sources are tried in order: candlelit lines (one in three when Halloween is on), holiday
        // idle lines, remembered moments (one in four), then the general chatter book.
        ChatterLine line = State.Life.HalloweenEnabled && Random.Next(3) == 0 ? ChatterRules.Candlelit(State.Life, starter, Random.Next(), lastChatter) : null;
        if (line == null) line = Holidays.Idle(Holiday, starter, Random, lastChatter);
        if (line == null)
            line = Random.Next(4) == 0 ? ChatterRules.Remember(Economy.Snapshot().Life, starter, Random.Next(), lastChatter) : null;
        if (line == null)
            line = ChatterRules.Pick(Chatter.Lines, starter, DateTime.Now.Hour, Appearance.Weather(), together, Random.Next(), lastChatter);
        // If no source yields a line, the next try comes after 10 seconds.
        if (line == null) { nextChatter = Now + 10; return; }
        lastChatter = line.Id;
        Buddy first = starter == 0 ? Felix : Ravi, second = starter == 0 ? Ravi : Felix;
        first.Say(line.Text, 4.6);
        chatterUntil = Now + 4.6;
        // A reply is queued only when the pair is together and the line has one. That stretches
        // the busy window from 4.6 to 9.4 seconds.
        if (together && line.Reply.Length > 0) {
            second.QueueSpeech(line.Reply, 4.8, 4.6);
            chatterUntil = Now + 9.4;
        }
        nextChatter = Now + ChatterRules.Delay(extras.ChatterPace, Random.Next());
        // Meetings wait until 2 seconds after the exchange ends, and reactions until 1 second
        // after.
        nextMoment = Math.Max(nextMoment, chatterUntil + 2); reactionCooldown = Math.Max(reactionCooldown, chatterUntil + 1);
    }

    /// <summary>
    /// Follow 1 makes Ravi trail Felix, and Follow 2 makes Felix trail Ravi. A pinned follower, one
    /// that cannot follow, or one on another monitor is left alone.
    /// </summary>
    private void FollowPair(double dt) {
        if (Settings.Follow == 0) return;
        Buddy leader = Settings.Follow == 1 ? Felix : Ravi, buddy = Settings.Follow == 1 ? Ravi : Felix;
        if (!buddy.CanFollow || Pinned(buddy)) return;
        Screen screen = Screen.FromPoint(leader.Center);
        if (screen.DeviceName != Screen.FromPoint(buddy.Center).DeviceName) return;
        Rectangle r = screen.WorkingArea;
        double[] target = PairLogic.Follow(r.Left, r.Top, r.Right, r.Bottom, leader.X, leader.Y, leader.Width, leader.Height, leader.Direction, buddy.Width, buddy.Height);
        double distance = Math.Sqrt(Math.Pow(target[0] - buddy.X, 2) + Math.Pow(target[1] - buddy.Y, 2));
        // Following starts once the target is more than 18 DPI-scaled pixels away and continues
        // until within 3. The gap stops the follower from flickering between walk and idle near
        // the target.
        if (distance > (buddy.Following ? 3 : 18) * Art.Dpi) {
            buddy.Following = true; buddy.EnsureMood(Mood.Walk);
            if (buddy.Approach(target[0], target[1], dt)) { buddy.Following = false; buddy.EnsureMood(Mood.Idle); }
        } else { buddy.Following = false; buddy.EnsureMood(Mood.Idle); buddy.Direction = leader.Center.X >= buddy.Center.X ? 1 : -1; }
    }

    /// <summary>
    /// Resets every scene field, including routineKind, weatherScene and holidayScene. Callers that
    /// set those must do so after Meet, which calls this. The next automatic meeting is scheduled
    /// 23 to 45 seconds later.
    /// </summary>
    internal void CancelMoment() {
        meeting = 0; phase = 0; routineKind = 0; weatherScene = -1; holidayScene = 0; weatherPreview = false; interactionToken = ""; moment = null; conversation = null; spokenLine = -1;
        Felix.Following = false; Ravi.Following = false; Felix.ClearSpeech(); Ravi.ClearSpeech();
        Felix.SetMood(Mood.Idle, 0); Ravi.SetMood(Mood.Idle, 0);
        Felix.NextWalk = Ravi.NextWalk = Now + 4;
        nextMoment = Now + 23 + Random.NextDouble() * 22;
    }

    /// <summary>
    /// Any meeting is cancelled, or otherwise current speech is cleared. Chatter then waits 15
    /// seconds and meetings 30.
    /// </summary>
    internal void Interrupt() {
        if (meeting != 0) CancelMoment(); else { Felix.ClearSpeech(); Ravi.ClearSpeech(); }
        nextChatter = Now + 15; nextMoment = Now + 30;
    }

    internal void PlayReaction(ReactionRule rule, bool preview) {
        // A preview skips the meeting and drag checks. The Interrupt below then ends any running
        // meeting.
        if (rule == null || (!preview && (meeting != 0 || Felix.Dragging || Ravi.Dragging))) return;
        pendingReaction = null; Interrupt(); Reveal();
        // The pose name is parsed case-insensitively. An unknown name falls back to Wave.
        Mood pose; try { pose = (Mood)Enum.Parse(typeof(Mood), rule.Pose, true); } catch (ArgumentException) { pose = Mood.Wave; }
        Felix.React(pose, 8, rule.Felix);
        Felix.ShortenSpeech(3.55);
        Ravi.SetMood(pose, 8);
        Ravi.QueueSpeech(rule.Ravi, 3.8, 3.55);
        // After an app reaction, 35 seconds pass before another reaction and 12 before Ravi walks
        // again.
        Ravi.NextWalk = Now + 12; reactionCooldown = Now + 35;
    }
    /// <summary>
    /// Any buddy other than Felix gets Ravi's outfit.
    /// </summary>
    internal string OutfitFor(Buddy buddy) { return buddy != Felix ? Settings.RaviOutfit : Settings.FelixOutfit; }
    /// <summary>
    /// Only the outfit changes. The buddy keeps the accessory from the current snapshot.
    /// </summary>
    internal void Wear(Buddy buddy, string key) { EconomyState style = Economy.Snapshot(); WearStyle(buddy != Felix ? 1 : 0, Wardrobe.Normalize(key), buddy == Felix ? style.FelixAccessory : style.RaviAccessory); }
    internal void WearStyle(int who, string outfit, string accessory) { ApplyStyle(who, outfit, accessory, -1, 0); }
    internal void PurchaseAndWear(int item, int price, int who, string outfit, string accessory) { ApplyStyle(who, outfit, accessory, item, price); }
    /// <summary>
    /// item -1 means equip only, and 0..5 is a closet item to buy at price. who is 0 for Felix and
    /// 1 for Ravi. Anything else throws before any state changes.
    /// </summary>
    private void ApplyStyle(int who, string outfit, string accessory, int item, int price) {
        if (who < 0 || who > 1 || item < -1 || item >= 6) throw new ArgumentException("Choose Felix or Ravi and a known item.");
        EconomyState current = Economy.Snapshot();
        EconomyState candidate = current.Copy();
        // The item bit is set on a copy, so RequireStyle can check the new style as if the item
        // were owned without touching the store.
        if (item >= 0) candidate.OwnedItems |= 1 << item;
        ClosetRules.RequireStyle(candidate, outfit, accessory);
        Buddy target = who == 0 ? Felix : Ravi;
        // The visuals change first and the store commits after. If loading or the store throws,
        // the buddy's outfit and accessory revert to the snapshot and the exception propagates.
        try {
            target.LoadOutfit(outfit); target.LoadAccessory(accessory);
            if (item >= 0) Economy.BuyAndEquip(item, price, who, outfit, accessory);
            else Economy.Equip(who, outfit, accessory);
        } catch {
            target.LoadOutfit(who == 0 ? current.FelixOutfit : current.RaviOutfit);
            target.LoadAccessory(who == 0 ? current.FelixAccessory : current.RaviAccessory);
            throw;
        }
        bool changed = (who == 0 ? current.FelixOutfit : current.RaviOutfit) != outfit ||
            (who == 0 ? current.FelixAccessory : current.RaviAccessory) != accessory;
        // A real change pulls the reaction cooldown to within half a second, so the store's queued
        // style reaction can play soon. Meetings are kept at least 12 seconds away.
        if (changed) { reactionCooldown = Math.Min(reactionCooldown, Now + .5); nextMoment = Math.Max(nextMoment, Now + 12); }
        RefreshLife();
        // Settings mirrors the store only after a successful commit, then Save writes pair.xml.
        if (who == 0) { Settings.FelixOutfit = outfit; Settings.FelixAccessory = accessory; }
        else { Settings.RaviOutfit = outfit; Settings.RaviAccessory = accessory; }
        Save();
    }
    /// <summary>
    /// FirstWho "felix" makes Felix speak first. Any other value makes Ravi speak first.
    /// </summary>
    private void PlayStyleReaction(StyleReaction line) {
        Interrupt(); pendingReaction = null;
        Felix.ClearSpeech(); Ravi.ClearSpeech();
        Felix.SetMood(Mood.Happy, 8); Ravi.SetMood(Mood.Happy, 8);
        Buddy first = line.FirstWho == "felix" ? Felix : Ravi, second = first == Felix ? Ravi : Felix;
        first.Say(line.First, 3.55); second.QueueSpeech(line.Second, 3.8, 3.55);
        Felix.NextWalk = Ravi.NextWalk = Now + 12; reactionCooldown = Now + 12;
    }
    /// <summary>
    /// Any buddy other than Felix reads Ravi's pin flag.
    /// </summary>
    internal bool Pinned(Buddy b) { return b == Felix ? State.Life.PinFelix : State.Life.PinRavi; }
    /// <summary>
    /// Converts a position to 0..10000 across the distance the buddy can travel on its monitor. For
    /// example, X 900 with left 0, width 1920 and buddy width 120 gives 900*10000/1800 = 5000.
    /// Max(1, ...) guards a buddy as wide as the area.
    /// </summary>
    internal int[] AnchorFor(Buddy b) {
        Rectangle area = Screen.FromPoint(b.Center).WorkingArea;
        return new[] { (int)PairLogic.Clamp((b.X - area.Left) * 10000.0 / Math.Max(1, area.Width - b.Width), 0, 10000),
            (int)PairLogic.Clamp((b.Y - area.Top) * 10000.0 / Math.Max(1, area.Height - b.Height), 0, 10000) };
    }
    /// <summary>
    /// This is the inverse of AnchorFor. Anchor 5000 in the same 1920-wide area gives 0 +
    /// 1800*5000/10000 = 900.
    /// </summary>
    internal double[] PinTarget(Buddy b) {
        Rectangle area = Screen.FromPoint(b.Center).WorkingArea;
        LifeState life = State.Life; int x = b == Felix ? life.FelixAnchorX : life.RaviAnchorX, y = b == Felix ? life.FelixAnchorY : life.RaviAnchorY;
        return new[] { area.Left + Math.Max(0, area.Width - b.Width) * x / 10000.0,
            area.Top + Math.Max(0, area.Height - b.Height) * y / 10000.0 };
    }
    /// <summary>
    /// Runs only for a pinned buddy. Every comfort value is written back unchanged except this
    /// buddy's two anchor numbers. A failure is shown in a message box rather than thrown.
    /// </summary>
    internal void SaveAnchor(Buddy b) {
        if (!Pinned(b)) return; LifeState a = Economy.Snapshot().Life; int[] v = AnchorFor(b);
        try {
            Economy.SetComfort(a.FelixSize, a.RaviSize, a.QuietAnimations, a.Routines, a.PinFelix, a.PinRavi,
                b == Felix ? v[0] : a.FelixAnchorX, b == Felix ? v[1] : a.FelixAnchorY,
                b == Ravi ? v[0] : a.RaviAnchorX, b == Ravi ? v[1] : a.RaviAnchorY);
            RefreshLife();
        } catch (Exception e) { MessageBox.Show(e.Message, "Their spot"); }
    }
    /// <summary>
    /// While one buddy is dragged, the other turns toward it and reacts, but only when routines are
    /// on, animations are not quiet, and the two are within 2.5 widths.
    /// </summary>
    internal void NoticeDrag(Buddy b) {
        if (Quiet || !State.Life.Routines) return;
        Buddy other = b == Felix ? Ravi : Felix;
        if (Math.Abs(other.Center.X - b.Center.X) > Math.Max(b.Width, other.Width) * 2.5) return;
        other.Direction = b.Center.X >= other.Center.X ? 1 : -1; other.ReachUntil = Now + 2.8;
        other.React(Mood.Happy, 2.8, other == Felix ? "Wait, one more little moment!" : "I will save your spot. :3");
    }
    /// <summary>
    /// Cancels any scene, reloads life state, re-applies sizes and clamps positions to the new
    /// sizes, then saves.
    /// </summary>
    internal void ApplyLivingControls() { CancelMoment(); RefreshLife(); Felix.ApplySize(); Ravi.ApplySize(); Felix.Clamp(); Ravi.Clamp(); Save(); }
    /// <summary>
    /// The imported outfits are copied from the refreshed snapshot into Settings before loading, so
    /// pair.xml matches the import once ApplyLivingControls saves.
    /// </summary>
    internal void ReloadImportedSave() {
        CancelMoment(); RefreshLife();
        Settings.FelixOutfit = State.FelixOutfit; Settings.RaviOutfit = State.RaviOutfit;
        Settings.FelixAccessory = State.FelixAccessory; Settings.RaviAccessory = State.RaviAccessory;
        Felix.LoadOutfit(Wardrobe.Normalize(Settings.FelixOutfit)); Ravi.LoadOutfit(Wardrobe.Normalize(Settings.RaviOutfit));
        Felix.LoadAccessory(Settings.FelixAccessory); Ravi.LoadAccessory(Settings.RaviAccessory);
        ApplyLivingControls();
    }
    /// <summary>
    /// Meet inside StartWeather can refuse. The weather stamp and time are recorded only when the
    /// scene actually started with this weather.
    /// </summary>
    private bool TryWeather() {
        int current = Appearance.Weather(); long sampled = Appearance.Current.Fetched;
        if (!State.Life.Routines || !Appearance.Current.WeatherMoments || !WeatherRules.Offer(current, sampled, lastWeatherStamp, Now, lastWeatherAt)) return false;
        StartWeather(current, false);
        if (weatherScene != current) return false;
        lastWeatherStamp = sampled; lastWeatherAt = Now; return true;
    }
    internal void PreviewExpression(int who, int face) {
        // A who of -1 previews on both buddies, 0 on Felix only, and 1 on Ravi only.
        if (who < -1 || who > 1 || face < 0 || face >= ExpressionRules.Names.Length) return;
        Interrupt(); pendingReaction = null; reactionCooldown = Now + 12; Reveal();
        if (who != 1) Felix.PreviewFace(face);
        if (who != 0) Ravi.PreviewFace(face);
    }
    /// <summary>
    /// Invalid types and drags are ignored. Otherwise this meets as type 3 and stores the weather
    /// after Meet, whose CancelMoment would clear it.
    /// </summary>
    internal void StartWeather(int type, bool preview) {
        if (type < 0 || type >= WeatherRules.Names.Length || Felix.Dragging || Ravi.Dragging) return;
        Meet(3, Screen.FromPoint(Felix.Center));
        if (meeting != 3) return;
        weatherScene = type; weatherPreview = preview;
        // For umbrella weather, a new Moment copies the book entry with Close set and no effect,
        // so the book's object is not edited. The meeting targets are then recomputed for close
        // contact.
        if (WeatherRules.Umbrella(type)) {
            Moment previous = moment;
            moment = new Moment { Id = previous.Id, Label = WeatherRules.Names[type], Effect = "none", Mood = previous.Mood, Duration = previous.Duration, Close = true };
            moment.Scenes.AddRange(previous.Scenes);
            Rectangle area = Screen.FromPoint(Felix.Center).WorkingArea;
            double[] target = PairLogic.Meeting(area.Left, area.Top, area.Right, area.Bottom,
                targetFX, targetFY, Felix.Width, Felix.Height, targetRX, targetRY, Ravi.Width, Ravi.Height, true);
            targetFX = target[0]; targetFY = target[1]; targetRX = target[2]; targetRY = target[3];
        }
    }
    internal void StartRoutine(int kind) {
        // A routine kind that maps to moment 0 starts nothing. routineKind is recorded only if
        // Meet really started that type.
        int type = LifeRules.RoutineMoment(kind); if (type == 0) return;
        Meet(type, Screen.FromPoint(Felix.Center)); if (meeting == type) routineKind = kind;
    }
    /// <summary>
    /// Hides both buddies and the home corner while a modal action runs. The finally block keeps
    /// the counts right even if the action throws and restarts lastTick, so the next Tick measures
    /// from the close.
    /// </summary>
    private void Dialog(Action action) {
        dialogDepth++; MenuOpen = true;
        Felix.Hide(); Ravi.Hide(); Home.Hide();
        // MenuOpen stays true while another panel or the overview is still open, and the buddies
        // reappear only when not hidden and no overview remains.
        try { action(); } finally { RefreshLife(); dialogDepth--; MenuOpen = dialogDepth > 0 || overview != null; lastTick = Clock.Elapsed.TotalSeconds; if (!hidden && overview == null) { Felix.Show(); Ravi.Show(); } }
    }
    internal void OpenComfort() { Dialog(() => { using (ComfortPanel panel = new ComfortPanel(this)) panel.ShowDialog(); }); }
    internal void OpenArcade() { Dialog(() => { using (ArcadePanel panel = new ArcadePanel(this)) panel.ShowDialog(); }); }
    internal void OpenHalloween() { Dialog(() => { using (HalloweenPanel panel = new HalloweenPanel(this)) panel.ShowDialog(); }); }
    internal void OpenRoom() { Dialog(() => { using (RoomPanel panel = new RoomPanel(this)) panel.ShowDialog(); }); }
    internal void OpenAccount() { Dialog(() => { using (AccountPanel panel = new AccountPanel(this)) panel.ShowDialog(); }); }
    internal void OpenTransfer() { Dialog(() => SaveTransferPanel.Show(null, this)); }
    /// <summary>
    /// Repeats the Dialog steps inline for the life panel, with home selecting its home-corner
    /// view.
    /// </summary>
    internal void OpenLife(bool home) {
        dialogDepth++; MenuOpen = true;
        Felix.Hide(); Ravi.Hide(); Home.Hide();
        try {
            using (LifePanel panel = new LifePanel(this, home)) panel.ShowDialog();
        } finally {
            RefreshLife(); dialogDepth--; MenuOpen = dialogDepth > 0 || overview != null; lastTick = Clock.Elapsed.TotalSeconds;
            if (!hidden && overview == null) { Felix.Show(); Ravi.Show(); }
        }
    }
    /// <summary>
    /// A false argument opens the shop instead. Unlike Dialog, this leaves the buddies visible and
    /// skips RefreshLife.
    /// </summary>
    internal void OpenPanel(bool reactions) {
        if (!reactions) { OpenShop(); return; }
        dialogDepth++; MenuOpen = true;
        try { using (PairPanel panel = new PairPanel(this, reactions)) panel.ShowDialog(); }
        finally { dialogDepth--; MenuOpen = dialogDepth > 0; lastTick = Clock.Elapsed.TotalSeconds; }
    }
    /// <summary>
    /// Economy.Owner.Lock runs whenever the wallet panel closes, including after an exception.
    /// </summary>
    internal void OpenWallet() {
        dialogDepth++; MenuOpen = true;
        try { using (WalletPanel panel = new WalletPanel(this)) panel.ShowDialog(); }
        finally { Economy.Owner.Lock(); dialogDepth--; MenuOpen = dialogDepth > 0; lastTick = Clock.Elapsed.TotalSeconds; }
    }
    /// <summary>
    /// Hides the buddies but not the home corner, and does not refresh life state on close.
    /// </summary>
    internal void OpenShop() {
        dialogDepth++; MenuOpen = true;
        Felix.Hide(); Ravi.Hide();
        try { using (ShopPanel panel = new ShopPanel(this)) panel.ShowDialog(); }
        finally { dialogDepth--; MenuOpen = dialogDepth > 0 || overview != null; lastTick = Clock.Elapsed.TotalSeconds; if (!hidden && overview == null) { Felix.Show(); Ravi.Show(); } }
    }
    internal void OpenScrapbook() {
        dialogDepth++; MenuOpen = true;
        Felix.Hide(); Ravi.Hide();
        try { using (ScrapbookPanel panel = new ScrapbookPanel(this)) panel.ShowDialog(); }
        finally { dialogDepth--; MenuOpen = dialogDepth > 0 || overview != null; lastTick = Clock.Elapsed.TotalSeconds; if (!hidden && overview == null) { Felix.Show(); Ravi.Show(); } }
    }
    /// <summary>
    /// A second request only activates the open overview. The field is set while the panel shows,
    /// so Tick pauses and other panels keep the buddies hidden.
    /// </summary>
    internal void OpenOverview() {
        if (overview != null && !overview.IsDisposed) { overview.Activate(); return; }
        dialogDepth++; MenuOpen = true;
        Felix.Hide(); Ravi.Hide();
        try {
            using (OverviewPanel panel = new OverviewPanel(this)) { overview = panel; panel.ShowDialog(); }
        }
        finally { overview = null; Economy.Owner.Lock(); dialogDepth--; MenuOpen = dialogDepth > 0; lastTick = Clock.Elapsed.TotalSeconds; if (!closing && !hidden) { Felix.Show(); Ravi.Show(); } }
    }
    internal void HidePair() { if (!hidden) ToggleVisible(); }
    internal void BringBack() { ResetPositions(true); }
    /// <summary>
    /// Requests a reward only when WeatherRules.Reward approves for the preview flag. A routine
    /// completes as a room routine, and anything else completes as the meeting type, both with this
    /// scene's token and snack.
    /// </summary>
    private void FinishMoment() {
        long earned = 0;
        try {
            if (WeatherRules.Reward(weatherPreview, true)) earned = routineKind > 0 ?
                Economy.CompleteRoom(interactionToken, routineKind, momentSnack) : Economy.Complete(interactionToken, meeting, momentSnack);
            RefreshLife();
        } catch (Exception) { tray.ShowBalloonTip(4000, "Wallet", "Couldn't save that reward. Check your wallet before continuing.", ToolTipIcon.Warning); }
        CancelMoment();
        // A positive amount is shown by Felix as, for example, "+25" followed by the currency
        // name.
        if (earned > 0) { Felix.React(Mood.Happy, 3, "+" + earned + " " + Economy.Snapshot().Currency); Ravi.NextWalk = Now + 5; reactionCooldown = Math.Max(reactionCooldown, Now + 3.5); }
    }
    /// <summary>
    /// Dragging refuses silently, and a locked type shows the required bond level. Otherwise Reveal
    /// and CancelMoment run before the new meeting fields are set.
    /// </summary>
    internal void Meet(int type, Screen screen) {
        if (Felix.Dragging || Ravi.Dragging) return;
        RefreshLife();
        if (!LifeRules.Unlocked(State.Interactions, type)) {
            MessageBox.Show("This moment unlocks at bond level " + LifeRules.Required(type) + ".", "Their bond"); return;
        }
        // Phase -1 holds the pair for 0.2 seconds in quiet mode and 1.1 seconds otherwise before
        // walking.
        Reveal(); CancelMoment(); meeting = type; lastMoment = type; phase = -1; phaseUntil = Now + (Quiet ? .2 : 1.1);
        moment = Book.Get(type);
        momentStarter = sceneTurns.Next();
        // The buddies turn to face each other.
        Felix.Direction = Ravi.Center.X >= Felix.Center.X ? 1 : -1; Ravi.Direction = -Felix.Direction;
        Rectangle area = screen.WorkingArea;
        // A buddy on a different monitor from the target screen is moved there first: Felix to the
        // bottom-left, 30 px in, and Ravi to the bottom-right, 30 px in.
        if (Screen.FromPoint(Felix.Center).DeviceName != screen.DeviceName) { Felix.X = area.Left + 30; Felix.Y = area.Bottom - Felix.Height; }
        if (Screen.FromPoint(Ravi.Center).DeviceName != screen.DeviceName) { Ravi.X = area.Right - Ravi.Width - 30; Ravi.Y = area.Bottom - Ravi.Height; }
        double targetFelixX = Felix.X, targetFelixY = Felix.Y, targetRaviX = Ravi.X, targetRaviY = Ravi.Y;
        LifeState layout = State.Life;
        // Types 3, 4 and 10 aim for the bed in a placed, visible home corner. The corner is at
        // most 310 DPI px wide scaled by HomeSize percent, with a 300:480 height ratio. For
        // example, size 100 at DPI 1 gives 310 by 193.75.
        if (layout.HomeVisible && layout.HomePlaced != 0 && (type == 3 || type == 4 || type == 10)) {
            double max = 310 * Art.Dpi * layout.HomeSize / 100.0;
            double[] b = LifeRules.HomeBounds(area.Left, area.Top, area.Right, area.Bottom, max, max * 300 / 480, layout.HomeX, layout.HomeY);
            // The bed point sits at 61% across and 69% down the corner. Felix stands mostly to its
            // left and Ravi mostly to its right.
            double bedX = b[0] + b[2] * .61, bedY = b[1] + b[3] * .69;
            targetFelixX = bedX - Felix.Width * .76; targetRaviX = bedX - Ravi.Width * .16;
            targetFelixY = bedY - Felix.Height * .94; targetRaviY = bedY - Ravi.Height * .94;
        }
        // PairLogic.Meeting turns the rough spots into final targets inside the working area,
        // using moment.Close for how near they stand.
        double[] target = PairLogic.Meeting(area.Left, area.Top, area.Right, area.Bottom, targetFelixX, targetFelixY,
            Felix.Width, Felix.Height, targetRaviX, targetRaviY, Ravi.Width, Ravi.Height, moment.Close);
        targetFX = target[0]; targetFY = target[1]; targetRX = target[2]; targetRY = target[3];
        Felix.SetMood(Mood.Walk, 0); Ravi.SetMood(Mood.Walk, 0); Felix.ClearSpeech(); Ravi.ClearSpeech();
        Buddy starter = momentStarter == 0 ? Felix : Ravi, replier = momentStarter == 0 ? Ravi : Felix;
        // Nap moments (type 4) use their own invitation. Otherwise the wording depends on who
        // starts.
        starter.Say(type == 4 ? "A little nap together?" : momentStarter == 0 ? "Ravi, come keep me company?" : "Felix, I saved a little moment for us.", 2.8);
        replier.QueueSpeech(type == 4 ? "Make room beside you." : momentStarter == 0 ? "Coming, Felix." : "Coming, Ravi!", 3, 2.8);
    }
    /// <summary>
    /// Runs once both buddies arrive. It fixes the token, snack and line list for the rest of the
    /// scene.
    /// </summary>
    private void BeginMoment() {
        interactionToken = Guid.NewGuid().ToString("N");
        // Routine 1 uses the offered snack. Everything else uses the current snack kind.
        momentSnack = routineKind == 1 ? Economy.Snapshot().Life.OfferedSnack : Economy.Snapshot().Life.SnackKind;
        Felix.Direction = 1; Ravi.Direction = -1; Felix.ClearSpeech(); Ravi.ClearSpeech();
        Felix.SetMood(moment.Mood, 0); Ravi.SetMood(moment.Mood, 0);
        // Scenes whose first line belongs to the starter are preferred. If none exist, any scene
        // in the moment may be picked.
        var starterScenes = moment.Scenes.FindAll(delegate(MomentLine[] lines) { return lines[0].Who == (momentStarter == 0 ? "felix" : "ravi"); });
        conversation = (starterScenes.Count > 0 ? starterScenes : moment.Scenes)[Random.Next(starterScenes.Count > 0 ? starterScenes.Count : moment.Scenes.Count)];
        string[] familiar = LifeRules.FamiliarLines(State.Life, meeting);
        // The two familiar lines are added only when Felix starts.
        if (familiar != null && momentStarter == 0) {
            // The two familiar lines are put in front of the chosen scene, Felix first.
            MomentLine[] fresh = new MomentLine[conversation.Length + 2]; fresh[0] = new MomentLine { Who = "felix", Text = familiar[0] }; fresh[1] = new MomentLine { Who = "ravi", Text = familiar[1] };
            Array.Copy(conversation, 0, fresh, 2, conversation.Length); conversation = fresh;
        }
        // Routine text replaces the book conversation, and weather or holiday text then replaces both. Lines
        // alternate speakers starting with momentStarter.
        if (routineKind > 0) {
            string[] text = DialogueLines.Routine(State.Life, routineKind, momentStarter); conversation = new MomentLine[text.Length];
            for (int i = 0; i < text.Length; i++) conversation[i] = new MomentLine { Who = ((i + momentStarter) % 2 == 0 ? "felix" : "ravi"), Text = text[i] };
        }
        if (weatherScene >= 0 || holidayScene > 0) {
            // Each holiday season has two scenes at (season - 1) * 2 and the one after. For
            // example, season 2 picks index 2 or 3. Previews prefix only the first line.
            string[] text = holidayScene > 0 ? HolidayCatalog.Scenes[(holidayScene - 1) * 2 + Random.Next(2)] : DialogueLines.Weather(weatherScene, momentStarter); conversation = new MomentLine[text.Length];
            for (int i = 0; i < text.Length; i++) conversation[i] = new MomentLine { Who = ((i + momentStarter) % 2 == 0 ? "felix" : "ravi"), Text = (weatherPreview && i == 0 ? "Preview: " : "") + text[i] };
        }
        // A scene lasts its book duration or 3.8 s per line plus 0.4, whichever is longer. For
        // example, five lines need 19.4 s, and phaseUntil marks when FinishMoment runs.
        spokenLine = -1; momentStarted = Now; momentDuration = Math.Max(moment.Duration, conversation.Length * 3.8 + .4); phaseUntil = Now + momentDuration;
        SpeakLine();
    }

    /// <summary>
    /// Each line owns a 3.8-second slot and is shown for 3.55 seconds. For example, 8.0 s elapsed
    /// gives index 2, and once index passes the last line nothing more is said.
    /// </summary>
    private void SpeakLine() {
        int index = (int)(MomentElapsed / 3.8);
        if (index == spokenLine || conversation == null || index >= conversation.Length) return;
        spokenLine = index; Felix.ClearSpeech(); Ravi.ClearSpeech();
        MomentLine line = conversation[index]; (line.Who == "felix" ? Felix : Ravi).Say(line.Text, 3.55);
    }

    /// <summary>
    /// Builds a new menu on each call, passed a buddy or null for the tray. Opening handlers
    /// refresh labels, locks and checks each time, so a kept menu stays current.
    /// </summary>
    internal ContextMenuStrip MenuFor(Buddy buddy) {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Font = new Font("Tahoma", 10);
        menu.RenderMode = ToolStripRenderMode.System;
        menu.BackColor = SoftTheme.Surface;
        menu.ForeColor = SoftTheme.Ink;
        menu.ShowImageMargin = false;
        ToolStripMenuItem title = new ToolStripMenuItem("Felix + Ravi  2.1.0"); title.Enabled = false; menu.Items.Add(title);
        menu.Items.Add(new ToolStripSeparator());
        Action<string, Action> add = delegate(string text, Action action) { menu.Items.Add(text, null, delegate { action(); }); };
        add("Overview...", OpenOverview);
        ToolStripMenuItem wallet = new ToolStripMenuItem("Wallet + daily reward..."); wallet.Click += delegate { OpenWallet(); }; menu.Items.Add(wallet);
        // The wallet label shows the balance fresh each time the menu opens.
        menu.Opening += delegate { EconomyState state = Economy.Snapshot(); wallet.Text = "Wallet: " + state.Balance.ToString("N0") + " " + state.Currency + "..."; };
        add("Expressions + weather...", delegate { Dialog(delegate { using (ExpressionPanel panel = new ExpressionPanel(this)) panel.ShowDialog(); }); });
        add("Minigames...", OpenArcade);
        add("Halloween + theme toggle...", OpenHalloween);
        add("Their interactive room...", OpenRoom);
        add("Room colors + sounds...", delegate { Dialog(delegate { using (ExtraPanel panel = new ExtraPanel()) panel.ShowDialog(); }); });
        add("Roll a ball together", delegate { StartRoutine(6); });
        add("Share a plushie", delegate { StartRoutine(7); });
        add("Comfort settings...", OpenComfort);
        add("Move / back up progress...", OpenTransfer);
        add("Account + cloud saves...", OpenAccount);
        add("Their bond + moods...", delegate { OpenLife(false); });
        add("Their home corner...", delegate { OpenLife(true); });
        add("Shop + closet...", OpenShop);
        add("Their scrapbook...", OpenScrapbook);
        add("App reactions...", delegate { OpenPanel(true); });
        menu.Items.Add(new ToolStripSeparator());
        if (buddy != null) {
            add("Pet " + buddy.Name, delegate { Interrupt(); CozyAudio.Play("pat"); buddy.React(Mood.Happy, 3.5, buddy.Name == "Felix" ? "That was a happy sound!" : "Impeccable head pats. :3"); });
            add("Give " + buddy.Name + " a cookie", delegate { Interrupt(); buddy.React(Mood.Snack, 4, "For me? Thank you! :3"); });
            menu.Items.Add(new ToolStripSeparator());
        }
        foreach (Moment entry in Book.Items) {
            // Each item copies its moment id, so each click meets with its own type. Buddy menus
            // meet on that buddy's screen and the tray menu on the cursor's.
            int id = entry.Id;
            ToolStripMenuItem action = new ToolStripMenuItem(entry.Label); action.Click += delegate { Meet(id, Screen.FromPoint(buddy == null ? Cursor.Position : buddy.Center)); };
            // Locked moments are disabled and labelled with the bond level they need.
            menu.Opening += delegate { bool unlocked = LifeRules.Unlocked(Economy.Snapshot().Interactions, id); action.Enabled = unlocked; action.Text = entry.Label + (unlocked ? "" : " · bond level " + LifeRules.Required(id)); };
            menu.Items.Add(action);
        }
        add("Wake up / end moment", delegate { CancelMoment(); });
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem wander = new ToolStripMenuItem("Wander around"); wander.Checked = Settings.Wander; wander.Click += delegate { Settings.Wander = !Settings.Wander; CancelMoment(); Save(); }; menu.Items.Add(wander);
        // Turning automatic meetings off ends the current one. Either way the next automatic
        // meeting waits 12 seconds.
        ToolStripMenuItem moments = new ToolStripMenuItem("Meet each other automatically"); moments.Checked = Settings.Moments; moments.Click += delegate { Settings.Moments = !Settings.Moments; if (!Settings.Moments) CancelMoment(); nextMoment = Now + 12; Save(); }; menu.Items.Add(moments);
        ToolStripMenuItem follow = new ToolStripMenuItem("Follow mode");
        string[] labels = { "Independent wandering", "Ravi follows Felix", "Felix follows Ravi" };
        // Changing follow mode cancels any meeting first.
        for (int i = 0; i < 3; i++) { int choice = i; ToolStripMenuItem item = new ToolStripMenuItem(labels[i]); item.Click += delegate { CancelMoment(); Settings.Follow = choice; Save(); }; follow.DropDownItems.Add(item); }
        menu.Items.Add(follow);
        ToolStripMenuItem pace = new ToolStripMenuItem("Movement pace");
        string[] paces = { "Slow", "Cozy", "Lively" };
        for (int i = 0; i < 3; i++) { int choice = i; ToolStripMenuItem item = new ToolStripMenuItem(paces[i]); item.Click += delegate { Settings.Pace = choice; Save(); }; pace.DropDownItems.Add(item); }
        menu.Items.Add(pace);
        ToolStripMenuItem speech = new ToolStripMenuItem("Speech bubbles"); speech.Click += delegate { Settings.Speech = !Settings.Speech; Felix.InvalidateFrame(); Ravi.InvalidateFrame(); Save(); }; menu.Items.Add(speech);
        ToolStripMenuItem effects = new ToolStripMenuItem("Little hearts + music notes"); effects.Click += delegate { Settings.Effects = !Settings.Effects; Felix.InvalidateFrame(); Ravi.InvalidateFrame(); Save(); }; menu.Items.Add(effects);
        ToolStripMenuItem names = new ToolStripMenuItem("Show their names"); names.Checked = Settings.Names; names.Click += delegate { Settings.Names = !Settings.Names; Felix.InvalidateFrame(); Ravi.InvalidateFrame(); Save(); }; menu.Items.Add(names);
        ToolStripMenuItem top = new ToolStripMenuItem("Keep on top"); top.Checked = Settings.OnTop; top.Click += delegate { Settings.OnTop = !Settings.OnTop; Felix.TopMost = Ravi.TopMost = Settings.OnTop; Save(); }; menu.Items.Add(top);
        ToolStripMenuItem size = new ToolStripMenuItem("Size");
        string[] sizes = { "Tiny", "Cozy", "Extra fluffy" };
        // A size change cancels the meeting, then resizes and re-clamps both buddies before
        // saving.
        for (int i = 0; i < 3; i++) { int choice = i; ToolStripMenuItem item = new ToolStripMenuItem(sizes[i]); item.Checked = i == Settings.Size; item.Click += delegate { CancelMoment(); Settings.Size = choice; Felix.ApplySize(); Ravi.ApplySize(); Felix.Clamp(); Ravi.Clamp(); Save(); }; size.DropDownItems.Add(item); }
        menu.Items.Add(size);
        // Pass-through applies to both windows at once and is not written to settings.
        ToolStripMenuItem pass = new ToolStripMenuItem("Let clicks pass through"); pass.Checked = through; pass.Click += delegate { through = !through; Felix.BlockClicks(through); Ravi.BlockClicks(through); }; menu.Items.Add(pass);
        add("Bring both to this screen", delegate { ResetPositions(true); });
        ToolStripMenuItem visibility = new ToolStripMenuItem(hidden ? "Show both" : "Hide both"); visibility.Click += delegate { ToggleVisible(); }; menu.Items.Add(visibility);
        // Quitting calls ExitThread, which ends the loop running this context.
        menu.Items.Add(new ToolStripSeparator()); add("Controls + preview", delegate { Paths.Guide(); }); add("Quit Felix + Ravi", delegate { ExitThread(); });
        // Marks the menu as open so Tick pauses, and syncs every check mark and the hide/show
        // label with current settings.
        menu.Opening += delegate {
            MenuOpen = true;
            wander.Checked = Settings.Wander; moments.Checked = Settings.Moments; speech.Checked = Settings.Speech; effects.Checked = Settings.Effects; names.Checked = Settings.Names; top.Checked = Settings.OnTop; pass.Checked = through; visibility.Text = hidden ? "Show both" : "Hide both";
            for (int i = 0; i < 3; i++) { ((ToolStripMenuItem)size.DropDownItems[i]).Checked = i == Settings.Size; ((ToolStripMenuItem)follow.DropDownItems[i]).Checked = i == Settings.Follow; ((ToolStripMenuItem)pace.DropDownItems[i]).Checked = i == Settings.Pace; }
        };
        // On close, the pause stays only if a panel or the overview is still open.
        menu.Closed += delegate { MenuOpen = dialogDepth > 0 || overview != null; };
        return menu;
    }
    /// <summary>
    /// Coming back from hidden also turns pass-through off. The windows show only when no panel or
    /// overview is open, and lastTick restarts the clock.
    /// </summary>
    internal void Reveal() {
        if (hidden) through = false;
        hidden = false;
        if (overview == null && dialogDepth == 0) { Felix.Show(); Ravi.Show(); }
        Felix.BlockClicks(through); Ravi.BlockClicks(through); Felix.InvalidateFrame(); Ravi.InvalidateFrame(); lastTick = Clock.Elapsed.TotalSeconds;
    }
    /// <summary>
    /// Revealing schedules a meeting 8 seconds later. Hiding only hides the two windows, and Tick
    /// then pauses.
    /// </summary>
    private void ToggleVisible() { if (hidden) { Reveal(); nextMoment = Now + 8; } else { hidden = true; Felix.Hide(); Ravi.Hide(); } }
    /// <summary>
    /// Without the pointer flag, this only places the pair on the primary screen. With it, the pair
    /// moves to the pointer's screen and the scene is cancelled, revealed, synced and saved.
    /// </summary>
    private void ResetPositions(bool atPointer) {
        if (Felix == null || Ravi == null) return;
        Rectangle area = (atPointer ? Screen.FromPoint(Cursor.Position) : Screen.PrimaryScreen).WorkingArea;
        // Ravi sits 24 DPI px from the right edge. Felix overlaps her by 30 DPI px to her
        // left. Both sink 12 scaled px below the working-area bottom.
        Ravi.X = area.Right - Ravi.Width - 24 * Art.Dpi; Ravi.Y = area.Bottom - Ravi.Height + 12 * Ravi.Scale;
        Felix.X = Ravi.X - Felix.Width + 30 * Art.Dpi; Felix.Y = area.Bottom - Felix.Height + 12 * Felix.Scale;
        Felix.Clamp(); Ravi.Clamp();
        if (atPointer) {
            CancelMoment(); Reveal(); Felix.SyncPosition(); Ravi.SyncPosition(); Save();
        }
    }
    /// <summary>
    /// Records the current positions as valid before writing, so the next start restores them. A
    /// failed write is ignored.
    /// </summary>
    internal void Save() {
        Settings.Positioned = true; Settings.FelixX = Felix.X; Settings.FelixY = Felix.Y; Settings.RaviX = Ravi.X; Settings.RaviY = Ravi.Y;
        try { Storage.Write(Paths.Config("pair.xml"), Settings); } catch (Exception) { }
    }
    protected override void Dispose(bool disposing) {
        // closing makes the teardown run once and stops Tick work. The timer stops before anything
        // is disposed, and Save runs before the buddies it reads positions from are disposed.
        if (disposing && !closing) { closing = true; timer.Stop(); timer.Dispose(); Save(); hotkeys.Dispose(); tray.Visible = false; tray.Dispose(); trayMenu.Dispose(); Home.Dispose(); Felix.Dispose(); Ravi.Dispose(); icon.Dispose(); CozyAudio.Clear(); }
        base.Dispose(disposing);
    }
}
}

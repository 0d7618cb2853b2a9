/*
 * Drives the real tray program through Windows Forms. Start wipes the data folder, seeds pair.xml
 * and builds a PairContext. Each test then clicks menus and panels, pumps messages with DoEvents,
 * and checks the buddies, the economy snapshot and the files written back. Find, Descendants and
 * Shows search a form's control tree, and RunUntil polls with a timeout. Every test rewrites the
 * shared data folder and reads the shared open-forms list, so parallel runs are turned off for the
 * whole assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRia.Tests {
public class PairContextTests {
    // Starts the program's own PairContext on an empty data folder; the Overview it opens by itself
    // once messages run is closed again by a timer.
    internal static PairContext Start(PairSettings saved, out bool overviewOpened) {
        // Deleting the folder first means each test starts from defaults plus only the settings
        // passed in, with nothing left from an earlier test's economy or extras.
        if (System.IO.Directory.Exists(Paths.Data)) System.IO.Directory.Delete(Paths.Data, true);
        Storage.Write(Paths.Config("pair.xml"), saved);
        Appearance.Initialize(); CozyExtras.Initialize();
        int last = 0;
        // The constructor reports progress through this callback, and the assert below requires
        // the last reported amount to be 100 by the time it returns.
        PairContext pair = new PairContext((amount, text) => last = amount);
        Assert.Equal(100, last);
        OverviewPanel shown = null;
        // The timer must be running before DoEvents, because only a tick closes the overview.
        // shown holds whatever the last tick saw, so overviewOpened is true when that tick found
        // an open OverviewPanel.
        using (Timer close = new Timer { Interval = 300 }) {
            close.Tick += delegate { shown = Application.OpenForms.OfType<OverviewPanel>().FirstOrDefault(); if (shown != null) shown.Close(); };
            close.Start();
            Application.DoEvents();
        }
        overviewOpened = shown != null;
        return pair;
    }

    /// <summary>
    /// Returns the first enabled button, in the depth-first order of Descendants, whose text passes
    /// the test, or null. Callers that click the result assume one exists.
    /// </summary>
    internal static Button Find(Form form, Func<string, bool> text) {
        return Descendants(form).OfType<Button>().FirstOrDefault(b => b.Enabled && text(b.Text));
    }
    /// <summary>
    /// Pre-order walk: each control comes before its own children, so a form's outer controls are
    /// found ahead of nested ones.
    /// </summary>
    internal static Control[] Descendants(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x))).ToArray(); }
    internal static bool Shows(Form form, string text) { return Descendants(form).Any(c => c.Text == text); }

    [Fact]
    public void StartsBothBuddiesInTheirSavedOutfitsWithTheirMenu() {
        bool overview;
        using (PairContext pair = Start(new PairSettings { FelixOutfit = "cozy", RaviOutfit = "cloud" }, out overview)) {
            Assert.True(overview);
            Assert.True(pair.Felix.Visible && pair.Ravi.Visible);
            Assert.Equal("cozy", pair.OutfitFor(pair.Felix));
            Assert.Equal("cloud", pair.OutfitFor(pair.Ravi));
            string[] items = pair.MenuFor(pair.Felix).Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
            Assert.Contains("Pet Felix", items);
            Assert.Contains("Quit Felix + Ravi", items);
        }
    }

    [Fact]
    public void HolidayPanelSwitchesThemePlaysBothGamesAndStartsTheSeasonsScene() {
        bool overview;
        using (PairContext pair = Start(new PairSettings(), out overview))
        using (HolidayPanel panel = new HolidayPanel(pair)) {
            panel.Show();
            // Picking the theme updates the live context and writes HolidaySeason to pair.xml at
            // once, with no quit needed.
            Find(panel, t => t == "Use Thanksgiving theme").PerformClick();
            Assert.Equal(1, pair.Holiday);
            Assert.Equal(1, Storage.Read<PairSettings>(Paths.Config("pair.xml")).HolidaySeason);
            // Set the Table: a wrong dish is refused until each request is served.
            for (int i = 0; i < 9 && !Shows(panel, HolidayCatalog.TableDone); i++) {
                Button[] dishes = Descendants(panel).OfType<Button>().Where(x => x.Enabled && HolidayCatalog.Dishes.Contains(x.Text)).ToArray();
                dishes[i % dishes.Length].PerformClick();
            }
            Assert.True(Shows(panel, HolidayCatalog.TableDone));
            Find(panel, t => t == "Christmas").PerformClick();
            // Gift Match: open two gifts; a mismatch is turned over again.
            for (int i = 0; i < 30 && !Shows(panel, HolidayCatalog.GiftDone); i++) {
                // After a mismatch the panel offers this button. Clicking it and skipping the rest
                // of the pass keeps the loop from opening a third gift.
                Button turn = Find(panel, t => t == "Turn those two over");
                if (turn != null) { turn.PerformClick(); continue; }
                Button[] closed = Descendants(panel).OfType<Button>().Where(b => b.Enabled && b.Text.StartsWith("Gift ")).ToArray();
                // The partner index 1 + i % (Length - 1) is never 0 and walks through the other
                // gifts: with four closed gifts it picks 1, 2, 3, 1…, so closed[0] meets every
                // candidate. At least two enabled gifts must remain, or this divides by zero or
                // indexes past the end. The partner is looked up again by its text, so the button
                // clicked is one still enabled after the first gift opens.
                closed[0].PerformClick(); Find(panel, t => t == closed[1 + i % (closed.Length - 1)].Text).PerformClick();
            }
            Assert.True(Shows(panel, HolidayCatalog.GiftDone));
            Find(panel, t => t == "Thanksgiving").PerformClick();
            Find(panel, t => t == HolidayCatalog.Moments[0]).PerformClick();
            // Buddy keeps its current speech in the private field words, read here by reflection.
            // The scene's lines can come from either buddy, so both are checked on each poll.
            FieldInfo words = typeof(Buddy).GetField("words", BindingFlags.NonPublic | BindingFlags.Instance);
            string[] scene = HolidayCatalog.Scenes[0].Concat(HolidayCatalog.Scenes[1]).ToArray();
            bool spoke = false;
            // Polls every 20 ms for up to 30 seconds, pumping messages so the scene's timers run.
            // Only the final assert reports a timeout.
            for (DateTime until = DateTime.Now.AddSeconds(30); !spoke && DateTime.Now < until; System.Threading.Thread.Sleep(20)) {
                Application.DoEvents();
                spoke = scene.Contains((string)words.GetValue(pair.Felix)) || scene.Contains((string)words.GetValue(pair.Ravi));
            }
            Assert.True(spoke);
        }
    }

    // Runs the program's messages until done() or the time runs out.
    internal static void RunUntil(Func<bool> done, int seconds) {
        // done is checked before each pump, so a condition that is already true returns at once.
        // On timeout it just returns, and the caller's own assert fails.
        for (DateTime until = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < until; System.Threading.Thread.Sleep(20)) Application.DoEvents();
    }
    /// <summary>
    /// Matches by prefix, so labels with extra words after the fixed text are still found. First
    /// throws if no item matches.
    /// </summary>
    static ToolStripMenuItem Item(ToolStripItemCollection items, string text) { return items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text)); }

    [Fact]
    public void AMomentFromTheMenuCountsAndPaysWhileOneAboveTheBondLevelStaysLocked() {
        bool overview;
        using (PairContext pair = Start(new PairSettings { Moments = false }, out overview)) {
            ContextMenuStrip menu = pair.MenuFor(pair.Felix);
            // The menu is opened and closed once, so whatever it does on opening has run before
            // Enabled is read.
            menu.Show(pair.Felix, Point.Empty); menu.Close();
            Assert.False(Item(menu.Items, "Hold paws").Enabled);
            EconomyState before = pair.Economy.Snapshot();
            Item(menu.Items, "Meet up + wave").PerformClick();
            // The interaction count and reward arrive only after the meet-up plays, so the test
            // waits up to 40 seconds for Interactions to move before comparing.
            RunUntil(() => pair.Economy.Snapshot().Interactions != before.Interactions, 40);
            EconomyState after = pair.Economy.Snapshot();
            Assert.Equal(before.Interactions + 1, after.Interactions);
            Assert.Equal(before.Balance + before.InteractionReward, after.Balance);
        }
    }

    [Fact]
    public void MenuSizeWanderAndNamesChangeTheBuddiesAndPairXml() {
        bool overview;
        using (PairContext pair = Start(new PairSettings(), out overview)) {
            ContextMenuStrip menu = pair.MenuFor(pair.Ravi);
            int width = pair.Ravi.Width;
            // Each click writes pair.xml immediately, which is why the file is read back without
            // quitting. Tiny is saved as Size 0.
            Item(Item(menu.Items, "Size").DropDownItems, "Tiny").PerformClick();
            Item(menu.Items, "Wander around").PerformClick();
            Item(menu.Items, "Show their names").PerformClick();
            Assert.True(pair.Ravi.Width < width);
            PairSettings saved = Storage.Read<PairSettings>(Paths.Config("pair.xml"));
            Assert.Equal(0, saved.Size);
            Assert.False(saved.Wander);
            Assert.False(saved.Names);
        }
    }

    // Quit ends Main, which saves where the pair stands; Controls + preview hands Read-me.html to
    // the browser that BROWSER names.
    [Fact]
    public void QuitSavesThePositionsAndControlsOpensTheGuide() {
        if (Directory.Exists(Paths.Data)) Directory.Delete(Paths.Data, true);
        // The fake browser is a shell script that writes its first argument to a temp file, so the
        // test can see which path was handed over. chmod makes it executable.
        string opened = Path.Combine(Path.GetTempPath(), "felixravi-browser.txt"), browser = opened + ".sh";
        File.Delete(opened);
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > " + opened + "\n");
        Process.Start("chmod", "+x " + browser).WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);
        // Main runs its own message loop, so every action happens in timer ticks. Early ticks
        // close the overview, later ones wait for the Ravi form, and then one tick stops the timer
        // and acts once.
        using (Timer quit = new Timer { Interval = 300 }) {
            quit.Tick += delegate {
                OverviewPanel shown = Application.OpenForms.OfType<OverviewPanel>().FirstOrDefault();
                if (shown != null) { shown.Close(); return; }
                Buddy ravi = Application.OpenForms.OfType<Buddy>().FirstOrDefault(b => b.Name == "Ravi");
                if (ravi == null) return;
                quit.Stop();
                // Buddy's private owner field holds the PairContext that Main built, which gives
                // access to Ravi's menu.
                ContextMenuStrip menu = ((PairContext)typeof(Buddy).GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ravi)).MenuFor(ravi);
                // Moving Ravi just before Quit makes 321 the value that the save on exit must
                // hold.
                ravi.X = 321;
                Item(menu.Items, "Controls + preview").PerformClick();
                Item(menu.Items, "Quit Felix + Ravi").PerformClick();
            };
            quit.Start();
            // Invoke passes no arguments, so this relies on Main taking none. It blocks until Quit
            // makes Main return.
            typeof(PairContext).Assembly.EntryPoint.Invoke(null, null);
        }
        Assert.Equal(321, Storage.Read<PairSettings>(Paths.Config("pair.xml")).RaviX);
        // The browser runs as a separate process, so the file is polled for up to 10 seconds. Trim
        // drops the newline that echo adds.
        for (DateTime until = DateTime.Now.AddSeconds(10); !File.Exists(opened) && DateTime.Now < until; System.Threading.Thread.Sleep(50)) { }
        Assert.Equal(Path.Combine(Paths.Root, "Read-me.html"), File.ReadAllText(opened).Trim());
    }
}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static ZalveRia.Tests.PairContextTests;

namespace ZalveRia.Tests {
public class LifeTests {
    // Runs the program's own modal opener while a timer takes one step a tick on the panel it shows,
    // then closes the panel; message boxes (and error dialogs) are closed and their captions returned.
    static string[] Drive<T>(Action open, params Action<T>[] steps) where T : Form {
        List<string> boxes = new List<string>(); int next = 0;
        using (Timer drive = new Timer { Interval = 150 }) {
            drive.Tick += delegate {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is ThreadExceptionDialog || f.GetType().Name == "MessageBoxForm");
                if (box != null) { boxes.Add(box.Text); box.Close(); return; }
                T panel = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (panel == null || next < 0) return;
                if (next == steps.Length) { next = -1; panel.Close(); } else panel.BeginInvoke(steps[next++], panel);
            };
            drive.Start();
            open();
        }
        return boxes.ToArray();
    }
    static EconomyState Saved() { return Storage.Read<EconomyState>(Paths.Config("economy-v7.xml")); }

    // Comfort settings: the slider's size is saved and resizes the buddy's window (with the saved
    // Size from pair.xml); a size outside the sliders' 60..140 is refused and leaves the save as it was.
    [Fact]
    public void ComfortSizeIsSavedAndAppliedAndOutOfRangeIsRefused() {
        bool overview;
        using (PairContext pair = Start(new PairSettings { Size = 2 }, out overview)) {
            Assert.Empty(Drive<ComfortPanel>(pair.OpenComfort, panel => {
                Descendants(panel).OfType<TrackBar>().First().Value = 140;
                Find(panel, t => t == "Save their comfort settings").PerformClick();
            }));
            Assert.Equal(140, Saved().Life.FelixSize);
            Assert.Equal(100, Saved().Life.RaviSize);
            Assert.Equal((int)Math.Ceiling(256 * Buddy.SizeFactors[2] * Art.Dpi * 0.90 * 1.40), pair.Felix.Width);
            Assert.Throws<ArgumentException>(() => pair.Economy.SetComfort(150, 100, false, true, false, false, 2500, 8500, 6500, 8500));
            Assert.Throws<ArgumentException>(() => pair.Economy.SetComfort(140, 59, false, true, false, false, 2500, 8500, 6500, 8500));
            Assert.Equal(140, Saved().Life.FelixSize);
            Assert.Equal(100, pair.Economy.Snapshot().Life.RaviSize);
        }
    }

    // Bond + moods saves the chosen mood; the home corner refuses an item dearer than the wallet,
    // buys it once the wallet holds its price, and the floating home corner then shows.
    [Fact]
    public void ChosenMoodIsSavedAndHomeItemIsRefusedUntilAffordedThenBought() {
        bool overview;
        using (PairContext pair = Start(new PairSettings(), out overview)) {
            Assert.Empty(Drive<LifePanel>(() => pair.OpenLife(false), panel =>
                Descendants(panel).OfType<ComboBox>().First(c => c.Items.Contains("Sleepy")).SelectedIndex = 2));
            Assert.Equal(2, Saved().Life.FelixMode);
            Assert.Equal(2, pair.MoodFor(pair.Felix));

            Action<LifePanel> buyLamp = panel => {
                Descendants(panel).OfType<ComboBox>().First(c => c.Items.Contains("Moon lamp")).SelectedIndex = 3;
                Find(panel, t => t == "Buy + place").PerformClick();
            };
            Assert.Equal(20, pair.Economy.Claim());
            Assert.Equal(new[] { "Home corner" }, Drive(() => pair.OpenLife(true), buyLamp));
            Assert.Equal(20, Saved().Balance);
            Assert.Equal(0, Saved().Life.HomeOwned & 8);
            Assert.False(pair.Home.Visible);

            for (int i = 0; i < 5; i++) pair.Economy.Complete("moment" + i, 1);
            Assert.Empty(Drive(() => pair.OpenLife(true), buyLamp));
            EconomyState bought = Saved();
            Assert.Equal(0, bought.Balance);
            Assert.Equal(8, bought.Life.HomeOwned & 8);
            Assert.Equal(8, bought.Life.HomePlaced & 8);
            Assert.True(bought.Life.HomeVisible);
            RunUntil(() => pair.Home.Visible, 5);
            Assert.True(pair.Home.Visible);
        }
    }
}
}

/*
 * Exercises the room-side panels on a live pair started through PairContextTests.Start, reusing
 * its control-search and polling helpers via using static. Panels are created, shown and clicked
 * directly. Results are read from the buddies, the economy snapshot and saved XML, and from
 * private fields by reflection where nothing public exposes them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static ZalveRia.Tests.PairContextTests;

namespace ZalveRia.Tests {
public class RoomTests {
    // Expressions + weather: a face tried on Ravi shows on Ravi only; a weather preview plays to its end and pays nothing.
    [Fact]
    public void FacePreviewShowsOnTheChosenBuddyAndAWeatherPreviewPaysNothing() {
        bool overview;
        using (PairContext pair = Start(new PairSettings { Reactions = false }, out overview)) {
            using (ExpressionPanel panel = new ExpressionPanel(pair)) {
                panel.Show();
                // The combo box is found by its items rather than its position, and is set before
                // the Try on Ravi click that applies it.
                Descendants(panel).OfType<ComboBox>().First(c => c.Items.Contains("Side-eye")).SelectedItem = "Side-eye";
                Find(panel, t => t == "Try on Ravi").PerformClick();
            }
            Assert.Equal(6, pair.Ravi.Face);
            Assert.NotEqual(6, pair.Felix.Face);
            long balance = pair.Economy.Snapshot().Balance;
            using (ExpressionPanel panel = new ExpressionPanel(pair)) {
                panel.Show();
                Find(panel, t => t == "Preview this weather moment").PerformClick();
            }
            bool played = false;
            // played latches once SceneWeather reads 1. The wait ends only when SceneWeather is
            // below zero after that, so a scene that never started can't pass. Because |= does not
            // short-circuit, played is updated on every poll.
            RunUntil(() => (played |= pair.SceneWeather == 1) && pair.SceneWeather < 0, 60);
            Assert.True(played && pair.SceneWeather < 0);
            Assert.Equal(balance, pair.Economy.Snapshot().Balance);
        }
    }

    // Their room: a moved rug is saved, a routine pays and keeps its memory, and Episode 1 keeps its
    // first choices through a replay for the journal to recall.
    [Fact]
    public void RoomSavesFurniturePaysARoutineAndTheStoryKeepsItsFirstChoices() {
        bool overview;
        using (PairContext pair = Start(new PairSettings { Moments = false, Reactions = false }, out overview))
        using (RoomPanel room = new RoomPanel(pair)) {
            room.Show(); room.Activate();
            // The first Arrange click enters arrange mode and the second ends it. After that,
            // economy-v7.xml already holds the new rug position.
            int rugX = pair.Economy.Snapshot().Life.RoomX[0];
            Find(room, t => t.StartsWith("Arrange furniture")).PerformClick();
            Find(room, t => t == "Move selected right").PerformClick();
            Find(room, t => t.StartsWith("Arrange furniture")).PerformClick();
            Assert.True(Storage.Import<EconomyState>(Paths.Config("economy-v7.xml")).Life.RoomX[0] > rugX);
            EconomyState before = pair.Economy.Snapshot();
            Find(room, t => t == "Save a seat").PerformClick();
            // The routine's memory is the value 4 in KeptMemories, and its reward has landed once
            // that value is set, which may take up to 40 seconds.
            RunUntil(() => (pair.Economy.Snapshot().Life.KeptMemories & 4) != 0, 40);
            EconomyState after = pair.Economy.Snapshot();
            Assert.Equal(before.Balance + before.InteractionReward, after.Balance);
            Assert.NotEqual(0, after.Life.KeptMemories & 4);
            using (HomeLifePanel story = new HomeLifePanel(pair, true)) {
                story.Show();
                // For each scripted choice, Continue and Keep this memory are clicked until
                // neither is enabled, then the button whose text starts with the choice is
                // clicked. Replay restarts Episode 1, so the run counter ends at 2.
                foreach (string choice in new[] { "Give it to Ravi", "Say one kind thing", "Replay", "Give it to Felix", "Share cookies", "Done" }) {
                    for (Button next; (next = Find(story, t => t == "Continue" || t == "Keep this memory")) != null; ) next.PerformClick();
                    Find(story, t => t.StartsWith(choice)).PerformClick();
                }
            }
            Assert.Equal(2, pair.Economy.Snapshot().Life.StoryRuns);
            using (HomeLifePanel journal = new HomeLifePanel(pair, false)) {
                journal.Show();
                // The journal recalls the first run's picks, Ravi's cushion and a kind thing, not
                // the replay's Felix and cookies.
                Assert.Contains(Descendants(journal), c => c.Text.Contains("First choice: Ravi's cushion. Then: one kind thing each."));
                // Last takes the final Ask Ravi button in control order.
                Descendants(journal).OfType<Button>().Last(b => b.Text == "Ask Ravi about this").PerformClick();
                Assert.True(Shows(journal, "Ravi: You picked that cushion for me. Of course I kept it."));
            }
        }
    }

    // Room colors + sounds: out-of-range saved values come back into range for the panel, and the
    // saved chatter pace (Occasional) sets the pair's wait until the next idle chatter.
    [Fact]
    public void SavedExtrasComeBackIntoRangeAndTheirPaceSetsTheChatterWait() {
        bool overview;
        using (PairContext pair = Start(new PairSettings { Moments = false, Reactions = false }, out overview)) {
            // These values are written after Start, so only the following CozyExtras.Initialize
            // reads them. A negative color, volume 250 and pace 9 all lie outside the ranges the
            // panel offers.
            Storage.Write(Paths.Config("cozy-extras.xml"), new ExtraSettings { RoomColor = -3, Volume = 250, ChatterPace = 9 });
            CozyExtras.Initialize();
            Assert.Equal("teal", CozyExtras.RoomKey);
            using (ExtraPanel panel = new ExtraPanel()) {
                panel.Show();
                Assert.Equal(new object[] { "Classic teal", 100, "Occasional · 70–110 active seconds" }, new object[] {
                    Descendants(panel).OfType<ComboBox>().First().SelectedItem, Descendants(panel).OfType<TrackBar>().Single().Value,
                    Descendants(panel).OfType<ComboBox>().Last().SelectedItem });
            }
            FieldInfo next = typeof(PairContext).GetField("nextChatter", BindingFlags.NonPublic | BindingFlags.Instance);
            // nextChatter is a private double. The test waits up to 30 seconds for it to leave 10,
            // then expects the wait ahead of pair.Now to fall in the Occasional span. The lower
            // bound is 69 because Now can advance between the rescheduling and this read.
            RunUntil(() => (double)next.GetValue(pair) != 10, 30);
            Assert.InRange((double)next.GetValue(pair) - pair.Now, 69, 110);
        }
    }
}
}

/*
 * Tests chatter data loading and the ChatterRules pickers. Fitting calls ChatterRules.Pick with
 * forty different rolls over a fixed set of nine lines and collects the distinct ids returned.
 * Each theory therefore states which lines fit a given starter, hour, weather, together flag and
 * last-line id. Other tests cover the shipped XML books, the memory and candlelit lines, the
 * pacing delay range, turn alternation, and how MomentBook refuses a broken file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZalveRia.Tests {
public class ChatterTests {
    /// <summary>
    /// Text is "t" plus the id and Reply is empty, so only Id matters when lines are compared.
    /// </summary>
    static ChatterLine L(int id, int actor, string topic) { return new ChatterLine { Id = id, Actor = actor, Topic = topic, Text = "t" + id, Reply = "" }; }
    static readonly List<ChatterLine> Lines = new List<ChatterLine> {
        L(1, 0, "any"), L(2, 1, "any"), L(3, 0, "morning"), L(4, 0, "afternoon"), L(5, 0, "evening"), L(6, 0, "night"),
        L(7, 0, "rain"), L(8, 0, "clear-night"), L(9, 0, "together") };
    static List<int> Fitting(int starter, int hour, int weather, bool together, int last) {
        var ids = new List<int>();
        // Forty rolls are taken as enough to reach every fitting line. A null result adds nothing,
        // and sorting makes the list comparable with the expected arrays.
        for (int roll = 0; roll < 40; roll++) { var line = ChatterRules.Pick(Lines, starter, hour, weather, together, roll, last); if (line != null && !ids.Contains(line.Id)) ids.Add(line.Id); }
        ids.Sort(); return ids;
    }

    [Fact]
    public void ShippedDataLoads() {
        var book = new MomentBook(Paths.Asset("moments.xml")); int scenes = 0;
        for (int id = 1; id <= 10; id++) {
            Moment m = book.Get(id); scenes += m.Scenes.Count;
            // Each of the ten moments must carry its position as Id and the matching label from
            // LifeRules.MomentNames. Close must be set only for moment 5 and moments 8 to 10.
            Assert.Equal(new object[] { id, LifeRules.MomentNames[id - 1], id == 5 || id >= 8 }, new object[] { m.Id, m.Label, m.Close });
            Assert.Contains(m.Scenes, s => s[0].Who == "felix"); Assert.Contains(m.Scenes, s => s[0].Who == "ravi");
        }
        Assert.Equal(26, scenes);
        Assert.Equal(new object[] { Mood.Sleep, Mood.Snack, "notes" }, new object[] { book.Get(4).Mood, book.Get(2).Mood, book.Get(7).Effect });
        var chatter = new ChatterBook(Paths.Asset("chatter.xml"));
        // For every hour and both starters, with weather -1 meaning none, at least one shipped
        // line must fit. The hour doubles as the roll.
        for (int hour = 0; hour < 24; hour++) for (int who = 0; who < 2; who++) Assert.NotNull(ChatterRules.Pick(chatter.Lines, who, hour, -1, false, hour, -1));
        // w covers 16 cases: w / 8 is the starter, 0 or 1, and w % 8 is a weather code from 0 to
        // 7. For each case some shipped line must fit at noon under that weather but fail with no
        // weather, so each starter has a line of its own for every weather.
        for (int w = 0; w < 16; w++) Assert.Contains(chatter.Lines, l => ChatterRules.Pick(new[] { l }, w / 8, 12, w % 8, false, 0, -1) != null && ChatterRules.Pick(new[] { l }, w / 8, 12, -1, false, 0, -1) == null);
        Assert.Equal(8, new ShopBook(Paths.Asset("closet.xml")).Memories.Length);
        // The second path is a fresh temp file name, unique to this run.
        var reactions = new ReactionBook(Paths.Asset("reactions.xml"), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml"));
        Assert.Equal("music", reactions.Match("Spotify.exe").Id);
        // Enum.Parse throws when a rule's Pose is not a Mood name, so the loop fails on any bad
        // pose.
        foreach (ReactionRule r in reactions.Items) Enum.Parse(typeof(Mood), r.Pose);
    }

    [Theory]
    [InlineData(8, new[] { 1, 3, 9 })]
    [InlineData(14, new[] { 1, 4, 9 })]
    [InlineData(19, new[] { 1, 5, 9 })]
    [InlineData(23, new[] { 1, 6, 9 })]
    [InlineData(3, new[] { 1, 6, 9 })]
    public void PickFitsTheHour(int hour, int[] expected) { Assert.Equal(expected, Fitting(0, hour, -1, true, -1)); }

    [Theory]
    [InlineData(-1, true, -1, new[] { 1, 3, 9 })]
    [InlineData(1, false, -1, new[] { 1, 3, 7 })]
    [InlineData(5, true, 3, new[] { 1, 8, 9 })]
    [InlineData(1, false, 7, new[] { 1, 3 })]
    public void PickFitsWeatherTogetherAndSkipsLast(int weather, bool together, int last, int[] expected) { Assert.Equal(expected, Fitting(0, 9, weather, together, last)); }

    [Fact]
    public void PickGivesNullWhenNothingFits() {
        Assert.Equal(new[] { 2 }, Fitting(1, 9, -1, true, -1));
        Assert.Null(ChatterRules.Pick(Lines, 1, 9, -1, true, 5, 2));
    }

    [Fact]
    public void RememberSpeaksKeptMemories() {
        var life = new LifeState();
        Assert.Null(ChatterRules.Remember(life, 0, 3, -1));
        // KeptMemories is a bit mask: 2 | 8 sets bits 1 and 3. These come back as ids 1001 and
        // 1003, the bit index plus 1000.
        life.KeptMemories = 2 | 8;
        var seen = new HashSet<int>();
        for (int roll = 0; roll < 4; roll++) {
            var line = ChatterRules.Remember(life, 1, roll, -1); seen.Add(line.Id);
            // For starter 1, Text is actor 1's recall text and Reply is actor 0's.
            Assert.Equal(HomeLifeRules.RecallText(life, line.Id - 1000, 1), line.Text);
            Assert.Equal(HomeLifeRules.RecallText(life, line.Id - 1000, 0), line.Reply);
        }
        Assert.Equal(new HashSet<int> { 1001, 1003 }, seen);
        // Skipping last id 1001 leaves only 1003. With 1001 as the only kept memory, skipping it
        // leaves nothing and Remember returns null.
        Assert.Equal(1003, ChatterRules.Remember(life, 0, 0, 1001).Id);
        life.KeptMemories = 2;
        Assert.Null(ChatterRules.Remember(life, 0, 0, 1001));
    }

    [Fact]
    public void CandlelitUsesHalloweenMoodAndOwnIds() {
        var life = new LifeState { EventMood = 3 };
        // EventMood 3 alone gives no line. HalloweenEnabled must also be set.
        Assert.Null(ChatterRules.Candlelit(life, 0, 0, -1));
        life.HalloweenEnabled = true;
        var line = ChatterRules.Candlelit(life, 0, 0, -1);
        Assert.Equal(new object[] { 2006, FestivalRules.IdleLine(0, 3), FestivalRules.IdleLine(1, 3) }, new object[] { line.Id, line.Text, line.Reply });
        // Candlelit ids start at 2000, apart from the memory ids at 1000. Skipping last 2006 makes
        // the same roll yield 2000 instead.
        Assert.Equal(2000, ChatterRules.Candlelit(life, 0, 0, 2006).Id);
        Assert.Equal(2001, ChatterRules.Candlelit(life, 1, 1, -1).Id);
        life.EventMood = 0;
        Assert.Null(ChatterRules.Candlelit(life, 1, 0, 2001));
    }

    [Theory]
    [InlineData(0, 18, 35)]
    [InlineData(1, 34, 59)]
    [InlineData(2, 70, 110)]
    public void DelayStaysInPaceRange(int pace, int low, int high) {
        double min = double.MaxValue, max = 0;
        // The rolls include 0, negatives, int.MinValue and int.MaxValue, so Delay must map any int
        // into the pace's range. Both ends of the range must be hit exactly.
        foreach (int roll in new[] { 0, 1, high - low, int.MaxValue, -1, int.MinValue, 123457 }) { double d = ChatterRules.Delay(pace, roll); min = Math.Min(min, d); max = Math.Max(max, d); }
        Assert.Equal(new double[] { low, high }, new[] { min, max });
    }

    [Theory]
    [InlineData(0, new[] { 0, 1, 0, 1, 0 })]
    [InlineData(1, new[] { 1, 0, 1, 0, 1 })]
    public void TurnsAlternateFromFirst(int first, int[] expected) {
        // Next returns the first speaker given and then alternates between 0 and 1.
        var turns = new ConversationTurns(first); var got = new int[5];
        for (int i = 0; i < 5; i++) got[i] = turns.Next();
        Assert.Equal(expected, got);
    }

    [Theory]
    [InlineData("<scene><felix>Hi</felix></scene>", 9, "Moment 10 is missing")]
    [InlineData("<scene></scene>", 10, "empty scene")]
    [InlineData("<scene><felix> </felix></scene>", 10, "without a speaker or words")]
    [InlineData("", 10, "no scenes")]
    public void BrokenMomentsFileIsRefused(string lastScene, int count, string message) {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        var xml = "<moments>";
        // Every moment except id 10 gets a valid scene, and id 10 carries the scene under test.
        // With count 9 the file stops at moment 9. An empty lastScene leaves moment 10 with no
        // scenes.
        for (int id = 1; id <= count; id++) xml += "<moment id=\"" + id + "\" mood=\"Happy\" effect=\"none\" duration=\"10\">" + (id == 10 ? lastScene : "<scene><ravi>Hi</ravi></scene>") + "</moment>";
        File.WriteAllText(path, xml + "</moments>");
        // finally deletes the temp file even when the assertion fails.
        try { Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => new MomentBook(path)).Message); }
        finally { File.Delete(path); }
    }
}
}

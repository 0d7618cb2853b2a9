/*
 * Tests NightRules, the rules for night clues, quests, decorations and a branching story kept on
 * LifeState, and EconomyStore's calls into them. Most tests work directly on a LifeState they
 * build. The store test deletes Paths.Data first and opens a new EconomyStore at the end to show
 * the results were saved. Joining the "EconomyStore" collection keeps xUnit from running these
 * tests alongside others in that collection that share the data folder.
 */
using System;
using Xunit;

namespace ZalveRia.Tests {
[Collection("EconomyStore")]
public class NightRulesTests {
    /// <summary>
    /// Plays a story to its end. Pages at nodes 3 and 7 offer two choices and every other page
    /// none. Those two nodes get the candle and gift choices, and all others get -1. The loop ends
    /// when NightNode turns negative.
    /// </summary>
    static void Run(LifeState s, int candle, int gift, string day) {
        NightRules.StartStory(s);
        while (s.NightNode >= 0) {
            int n = s.NightNode; StoryPage p = NightRules.Page(s);
            Assert.False(string.IsNullOrEmpty(p.Text));
            Assert.Equal(n == 3 || n == 7 ? 2 : 0, p.Choices.Length);
            NightRules.Advance(s, n, n == 3 ? candle : n == 7 ? gift : -1, day);
        }
    }

    [Fact]
    public void StorePlaysCluesQuestsDecorAndStory() {
        // Deleting the data folder makes the store start from its defaults.
        if (System.IO.Directory.Exists(Paths.Data)) System.IO.Directory.Delete(Paths.Data, true);
        var store = new EconomyStore(); long candy = store.Snapshot().Life.Candy;
        // Each of the three clues pays 3 the first time and 0 when found again.
        for (int i = 0; i < 3; i++) { Assert.Equal(3, store.FindNightClue(i)); Assert.Equal(0, store.FindNightClue(i)); }
        // Quest 0 pays 6 once all three clues are found. Quest 1 is refused until a decoration has
        // been placed.
        Assert.Equal(6, store.ClaimNightQuest(0));
        Assert.Throws<InvalidOperationException>(() => store.ClaimNightQuest(1));
        // Buying decor 0 at its shown price of 8 and then toggling it places it, which completes
        // quest 1.
        store.BuyNightDecor(0, 8); store.ToggleNightDecor(0);
        Assert.Equal(8, store.ClaimNightQuest(1));
        store.StartNightStory();
        while (store.Snapshot().Life.NightNode >= 0) { int n = store.Snapshot().Life.NightNode; store.AdvanceNightStory(n, n == 3 || n == 7 ? 1 : -1); }
        Assert.Equal(10, store.ClaimNightQuest(2));
        LifeState saved = new EconomyStore().Snapshot().Life;
        // Candy trace: 9 from clues, plus 6 from quest 0, minus 8 for decor, plus 8 from quest 1,
        // plus 10 from quest 2. The masks of 7 mean all three clues and all three quests, and
        // placed 1 is decor 0. One run is recorded with choice 1 and gift 1.
        Assert.Equal(new long[] { candy + 9 + 6 - 8 + 8 + 10, 7, 7, 1, 1, 1, 1 }, new long[] { saved.Candy, saved.NightClues, saved.NightQuests, saved.NightDecorPlaced, saved.NightRuns, saved.NightFirstChoice, saved.NightFirstGift });
        Assert.Equal(EconomyStore.Today, saved.NightDay);
    }

    [Theory]
    [InlineData(0, 0L, 3L)]
    [InlineData(1, 10L, 3L)]
    [InlineData(2, 999999999999L, 1L)]
    public void CluePaysOnceUnderTheCap(int id, long candy, long paid) {
        var s = new LifeState { Candy = candy };
        Assert.Equal(paid, NightRules.FindClue(s, id));
        Assert.Equal(0, NightRules.FindClue(s, id));
        Assert.Equal(1 << id, s.NightClues);
        Assert.Equal(candy + paid, s.Candy); Assert.Equal(paid, s.CandyEarned);
        Assert.Throws<ArgumentException>(() => NightRules.FindClue(s, 3));
    }

    [Theory]
    [InlineData(0, "Ravi: ")]
    [InlineData(1, "Felix: ")]
    [InlineData(2, "Ravi: ")]
    public void ClueTextNamesItsSpeaker(int id, string speaker) { Assert.StartsWith(speaker, NightRules.ClueText(id)); }

    /// <summary>
    /// Quest 0 needs all three clue bits: 7 pays and 3 is refused. Quest 1 needs a placed
    /// decoration. Quest 2 needs a finished run; the store test shows one run is enough, so the
    /// last row is refused because bit 4 marks quest 2 as already claimed. A refusal leaves Candy
    /// at 0.
    /// </summary>
    [Theory]
    [InlineData(0, 7, 0, 0, 0, 6)]
    [InlineData(0, 3, 0, 0, 0, -1)]
    [InlineData(1, 0, 4, 0, 0, 8)]
    [InlineData(1, 0, 0, 0, 0, -1)]
    [InlineData(2, 0, 0, 2, 0, 10)]
    [InlineData(2, 0, 0, 0, 0, -1)]
    [InlineData(2, 0, 0, 1, 4, -1)]
    public void QuestPaysFinishedOnce(int id, int clues, int placed, long runs, int claimed, int paid) {
        var s = new LifeState { NightClues = clues, NightDecorOwned = placed, NightDecorPlaced = placed, NightRuns = runs, NightQuests = claimed };
        if (paid < 0) { Assert.Throws<InvalidOperationException>(() => NightRules.ClaimQuest(s, id)); Assert.Equal(0L, s.Candy); return; }
        Assert.Equal(paid, NightRules.ClaimQuest(s, id));
        Assert.Equal(paid, s.Candy);
        Assert.Contains("already", Assert.Throws<InvalidOperationException>(() => NightRules.ClaimQuest(s, id)).Message);
    }

    /// <summary>
    /// Decor 1 must have bit 1 in the available mask: 7 has it, 5 does not. The shown price must
    /// equal the real price of 12. With 5 candy the message asks for the missing 7, and owned 2
    /// means bit 1 is already owned. A successful buy costs all 12, records it as spent, and marks
    /// the decor owned but not placed. Any refusal leaves Candy unchanged.
    /// </summary>
    [Theory]
    [InlineData(1, 7, 12, 12, 0, null)]
    [InlineData(1, 5, 12, 12, 0, "unavailable")]
    [InlineData(1, 7, 12, 8, 0, "price changed")]
    [InlineData(1, 7, 5, 12, 0, "Earn 7 more")]
    [InlineData(1, 7, 50, 12, 2, "already own")]
    public void BuyDecorChecksAvailabilityPriceAndCandy(int id, int available, long candy, int shown, int owned, string refusal) {
        var s = new LifeState { NightDecorAvailable = available, Candy = candy, NightDecorOwned = owned };
        if (refusal != null) { Assert.Contains(refusal, Assert.Throws<InvalidOperationException>(() => NightRules.BuyDecor(s, id, shown)).Message); Assert.Equal(candy, s.Candy); return; }
        NightRules.BuyDecor(s, id, shown);
        Assert.Equal(new long[] { 0, 12, 2, 0 }, new long[] { s.Candy, s.CandySpent, s.NightDecorOwned, s.NightDecorPlaced });
    }

    [Fact]
    public void OnlyOwnedDecorIsPlacedAndTakenAway() {
        // Owned 4 is bit 2, so toggling decor 0 is refused, while decor 2 is placed and then taken
        // away.
        var s = new LifeState { NightDecorOwned = 4 };
        Assert.Throws<InvalidOperationException>(() => NightRules.ToggleDecor(s, 0));
        NightRules.ToggleDecor(s, 2); Assert.Equal(4, s.NightDecorPlaced);
        NightRules.ToggleDecor(s, 2); Assert.Equal(0, s.NightDecorPlaced);
    }

    [Fact]
    public void StoryKeepsFirstRunAndCountsReplays() {
        var s = new LifeState();
        NightRules.StartStory(s);
        // A fresh story starts with NightStarter 1, and the first page belongs to actor 1.
        Assert.Equal(1, s.NightStarter); Assert.Equal(1, NightRules.Page(s).Actor);
        // Advance refuses a node other than the current one, a choice on a page that offers none,
        // and a day string not in year-month-day form.
        Assert.Throws<InvalidOperationException>(() => NightRules.Advance(s, 1, -1, "2024-10-31"));
        Assert.Throws<ArgumentException>(() => NightRules.Advance(s, 0, 0, "2024-10-31"));
        Assert.Throws<InvalidOperationException>(() => NightRules.Advance(s, 0, -1, "31.10.2024"));
        for (int n = 0; n < 3; n++) NightRules.Advance(s, n, -1, "2024-10-31");
        // Choice 2 lies outside the two offered at node 3.
        Assert.Throws<ArgumentException>(() => NightRules.Advance(s, 3, 2, "2024-10-31"));
        NightRules.Advance(s, 3, 0, "2024-10-31");
        Assert.Equal(0, NightRules.Page(s).Actor);
        // Starting again mid-story keeps the current node, 4, instead of going back to the start.
        NightRules.StartStory(s); Assert.Equal(4, s.NightNode);
        // Setting NightNode to -1 lets StartStory begin a new run. The first full run records
        // candle 0 and gift 1 as the first choices.
        s.NightNode = -1; Run(s, 0, 1, "2024-10-31");
        Assert.Equal(new long[] { 1, 0, 1 }, new long[] { s.NightRuns, s.NightFirstChoice, s.NightFirstGift });
        // A second run with the opposite choices on a later day flips the starter to 0 and counts
        // two runs. The first-run fields and NightDay keep their first values, while NightChoice
        // and NightGift hold the latest picks.
        Run(s, 1, 0, "2024-11-02");
        Assert.Equal(0, s.NightStarter);
        Assert.Equal(new object[] { 2L, 0, 1, "2024-10-31", 1, 0 }, new object[] { s.NightRuns, s.NightFirstChoice, s.NightFirstGift, s.NightDay, s.NightChoice, s.NightGift });
        Assert.Throws<InvalidOperationException>(() => NightRules.Page(s));
    }

    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)]
    [InlineData(7)] [InlineData(8)] [InlineData(9)] [InlineData(10)] [InlineData(11)] [InlineData(12)]
    public void ValidateRefusesOutOfRange(int c) {
        var s = new LifeState();
        // A default LifeState passes. Each case then breaks exactly one rule: too many clue bits,
        // negative quests, placed but not owned, an available bit outside the set, a price array
        // of the wrong length, a price above 1000000, a node past the end, a starter other than 0
        // or 1, a choice recorded before node 3, a first run without first choices or the reverse,
        // or an impossible calendar day.
        NightRules.Validate(s);
        switch (c) {
            case 0: s.NightClues = 8; break;
            case 1: s.NightQuests = -1; break;
            case 2: s.NightDecorOwned = 1; s.NightDecorPlaced = 2; break;
            case 3: s.NightDecorAvailable = 8; break;
            case 4: s.NightDecorPrices = new[] { 1, 2 }; break;
            case 5: s.NightDecorPrices[2] = 1000001; break;
            case 6: s.NightNode = 13; break;
            case 7: s.NightStarter = 2; break;
            case 8: s.NightNode = 2; s.NightChoice = 0; break;
            case 9: s.NightNode = 8; s.NightChoice = 1; break;
            case 10: s.NightRuns = 1; break;
            case 11: s.NightFirstChoice = 0; break;
            case 12: s.NightRuns = 1; s.NightFirstChoice = 0; s.NightFirstGift = 1; s.NightDay = "2024-02-30"; break;
        }
        Assert.Throws<ArgumentException>(() => NightRules.Validate(s));
    }
}
}

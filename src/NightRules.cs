/*
 * Applies the Halloween event's rules to a LifeState: clues, quests and decorations are three-bit
 * masks, and the story is a page index plus the run's choices. Each mutator checks its input and
 * throws with a player-facing message on refusal; otherwise it updates the state in place,
 * returning any Candy earned through FestivalRules.Credit. Validate defines which states a save
 * may hold, and Advance checks it before and after moving a page. Page turns the page index,
 * starter, candle choice and gift into the shown text, so it relies on Advance filling the choices
 * in order.
 */
using System;

namespace ZalveRia
{
    /// <summary>
    /// Candlelit Secrets: the room's three clues, three quests, three decorations and the story
    /// "The Door That Waited". Pages run 0-12; the choice on page 3 fills NightChoice and the one on
    /// page 7 fills NightGift.
    /// </summary>
    internal static class NightRules
    {
        // Bit order matches RoomSurface: portrait 1, runner 2, cabinet 4.
        internal static readonly string[] DecorNames = { "Candlelit portrait", "Crimson runner", "Curio cabinet" };
        internal static readonly string[] ClueNames = { "The window seal", "The shelf note", "The loose tile" };
        internal static readonly string[] QuestNames = { "Find all three clues", "Place a decoration in their room", "Finish The Door That Waited" };
        /// <summary>
        /// Rewards per quest in QuestNames order: 6, 8 and 10 Candy.
        /// </summary>
        internal static readonly int[] QuestRewards = { 6, 8, 10 };
        internal const int ClueReward = 3, LastPage = 12;

        internal static void Validate(LifeState s)
        {
            // Each mask holds three bits, so 0-7; placed decorations must be a subset of owned
            // ones, and exactly three prices are required.
            if (s.NightClues < 0 || s.NightClues > 7 || s.NightQuests < 0 || s.NightQuests > 7 ||
                s.NightDecorOwned < 0 || s.NightDecorOwned > 7 || s.NightDecorPlaced < 0 || s.NightDecorPlaced > 7 ||
                (s.NightDecorPlaced & ~s.NightDecorOwned) != 0 || s.NightDecorAvailable < 0 || s.NightDecorAvailable > 7 ||
                s.NightDecorPrices == null || s.NightDecorPrices.Length != 3)
                throw new ArgumentException("Check the saved Candlelit Secrets.");
            foreach (int p in s.NightDecorPrices)
                if (p < 0 || p > 1000000) throw new ArgumentException("Decoration prices must be between 0 and 1,000,000.");
            // NightNode -1 means no run in progress, and 0-12 is the current page. Choices use -1
            // before they are made and 0 or 1 after.
            if (s.NightNode < -1 || s.NightNode > LastPage || s.NightStarter < 0 || s.NightStarter > 1 ||
                s.NightRuns < 0 || s.NightRuns > EconomyLedger.Limit || s.NightChoice < -1 || s.NightChoice > 1 ||
                s.NightGift < -1 || s.NightGift > 1 || s.NightFirstChoice < -1 || s.NightFirstChoice > 1 ||
                s.NightFirstGift < -1 || s.NightFirstGift > 1)
                throw new ArgumentException("Check the saved Halloween story page.");
            // A missing day is set to empty so the letter check below can read its length.
            if (s.NightDay == null) s.NightDay = "";
            // The candle choice exists from page 4 on and the gift from page 8 on, as in Episode 1.
            if (s.NightNode >= 0 && ((s.NightNode < 4) != (s.NightChoice < 0) || (s.NightNode < 8) != (s.NightGift < 0)))
                throw new ArgumentException("The Halloween story choices do not match this page.");
            // Before any finished run no letter data may exist; after one, both first choices and
            // a day accepted by HomeLifeRules.Day must be present.
            if ((s.NightRuns == 0 && (s.NightFirstChoice != -1 || s.NightFirstGift != -1 || s.NightDay.Length > 0)) ||
                (s.NightRuns > 0 && (s.NightFirstChoice < 0 || s.NightFirstGift < 0 || !HomeLifeRules.Day(s.NightDay))))
                throw new ArgumentException("The Halloween letter is incomplete.");
        }

        internal static long FindClue(LifeState s, int id)
        {
            if (id < 0 || id > 2) throw new ArgumentException("Choose one of the room's clues.");
            // A clue found again earns nothing and leaves the state unchanged.
            if ((s.NightClues & (1 << id)) != 0) return 0;
            s.NightClues |= 1 << id;
            // Credit's return value is passed on as the Candy earned.
            return FestivalRules.Credit(s, ClueReward);
        }

        internal static string ClueText(int id)
        {
            if (id == 0) return "Ravi: The window seal is warm, as if someone kept a candle here for us.";
            if (id == 1) return "Felix: A note on the shelf says: \"The door remembers who knocks kindly.\"";
            if (id == 2) return "Ravi: Under the loose tile, a tiny brass key. It smells of candle wax.";
            throw new ArgumentException("Choose one of the room's clues.");
        }

        internal static bool QuestDone(LifeState s, int id)
        {
            // Quest 0 needs all three clue bits, quest 1 any placed decoration and quest 2 one
            // finished run; any other id is never done.
            return id == 0 ? s.NightClues == 7 : id == 1 ? s.NightDecorPlaced != 0 : id == 2 && s.NightRuns > 0;
        }

        internal static long ClaimQuest(LifeState s, int id)
        {
            // Checks run in order (valid id, not yet claimed, finished); only then is the bit set
            // and the reward credited, so a refusal changes nothing.
            if (id < 0 || id > 2) throw new ArgumentException("Choose a quest.");
            if ((s.NightQuests & (1 << id)) != 0) throw new InvalidOperationException("That quest reward was already claimed.");
            if (!QuestDone(s, id)) throw new InvalidOperationException("Finish this quest first: " + QuestNames[id].ToLowerInvariant() + ".");
            s.NightQuests |= 1 << id;
            return FestivalRules.Credit(s, QuestRewards[id]);
        }

        internal static void BuyDecor(LifeState s, int id, int shownPrice)
        {
            if (id < 0 || id > 2) throw new ArgumentException("Choose a decoration.");
            if ((s.NightDecorOwned & (1 << id)) != 0) throw new InvalidOperationException("You already own this decoration.");
            if ((s.NightDecorAvailable & (1 << id)) == 0) throw new InvalidOperationException("That decoration is currently unavailable.");
            // The stored price is compared with the one the caller displayed, so a price that
            // changed between display and click is refused.
            int price = s.NightDecorPrices[id];
            if (price != shownPrice) throw new InvalidOperationException("The price changed. Look at the decoration again.");
            // The shortfall is reported: a price of 12 with 5 Candy asks for 7 more.
            if (s.Candy < price) throw new InvalidOperationException("Earn " + (price - s.Candy) + " more Candy from clues, quests or the arcade.");
            // CandySpent is capped at EconomyLedger.Limit.
            s.Candy -= price; s.CandySpent = Math.Min(EconomyLedger.Limit, s.CandySpent + price); s.NightDecorOwned |= 1 << id;
        }

        internal static void ToggleDecor(LifeState s, int id)
        {
            // Requiring ownership keeps placed a subset of owned, as Validate demands.
            if (id < 0 || id > 2 || (s.NightDecorOwned & (1 << id)) == 0) throw new InvalidOperationException("Unlock this decoration before placing it.");
            // XOR flips placement, so the same call places a decoration and takes it away.
            s.NightDecorPlaced ^= 1 << id;
        }

        internal static void StartStory(LifeState s)
        {
            // A story in progress resumes; a new run lets the other one begin.
            if (s.NightNode >= 0) return;
            s.NightNode = 0; s.NightChoice = -1; s.NightGift = -1;
            // The starter alternates with completed runs: with 0 runs the starter is 1, after one
            // run it is 0, then 1 again.
            s.NightStarter = (int)((s.NightRuns + 1) % 2);
        }

        internal static void Advance(LifeState s, int expected, int choice, string day)
        {
            // Validate also replaces a missing NightDay before the page checks.
            Validate(s);
            // A stale expected page, a run not in progress or an invalid day is refused before
            // anything changes.
            if (!HomeLifeRules.Day(day) || expected != s.NightNode || expected < 0)
                throw new InvalidOperationException("This story page changed. Open it again.");
            // Only pages 3 and 7 accept a choice of 0 or 1; every other page requires -1. The
            // choice is stored before the page moves on, so Validate then sees page 4 with a
            // candle choice or page 8 with a gift.
            if (expected == 3)
            {
                if (choice < 0 || choice > 1) throw new ArgumentException("Choose who carries the candle.");
                s.NightChoice = choice;
            }
            else if (expected == 7)
            {
                if (choice < 0 || choice > 1) throw new ArgumentException("Choose what they leave for the door.");
                s.NightGift = choice;
            }
            else if (choice != -1) throw new ArgumentException("Continue this story page first.");
            // Finishing the last page records the first run, counts the run up to
            // EconomyLedger.Limit and ends it at page -1.
            if (expected == LastPage)
            {
                // Only the first finished run keeps its choices and day; replays are counted.
                if (s.NightRuns == 0) { s.NightFirstChoice = s.NightChoice; s.NightFirstGift = s.NightGift; s.NightDay = day; }
                s.NightRuns = Math.Min(EconomyLedger.Limit, s.NightRuns + 1);
                s.NightNode = -1;
            }
            else s.NightNode++;
            Validate(s);
        }

        internal static StoryPage Page(LifeState s)
        {
            if (s.NightNode < 0) throw new InvalidOperationException("Start the story first.");
            // st is the character who opens the run; c and g are the candle and gift choices, used
            // only on pages that come after them.
            int n = s.NightNode, st = s.NightStarter, c = s.NightChoice, g = s.NightGift;
            // Defaults to actor 2, which NightPanel shows without a name, and to no choices.
            StoryPage p = new StoryPage { Actor = 2, Face = 0, Text = "", Choices = new string[0] };
            if (n < 3)
            {
                // Pages 0 and 2 are spoken by the starter and page 1 by the other character with
                // face 1; the wording also depends on who starts.
                p.Actor = n == 1 ? 1 - st : st; p.Face = n == 1 ? 1 : 0;
                if (st == 0) p.Text = n == 0 ? "The little door in the hallway is open. It has never been open before." :
                    n == 1 ? "Maybe it got tired of waiting for us." : "Shall we look? Together, and very slowly.";
                else p.Text = n == 0 ? "Felix, the hallway door. It is open just a crack." :
                    n == 1 ? "Open? It has been closed since the day we moved in." : "Then it was waiting for someone. Shall we look?";
            }
            else if (n == 3) { p.Text = "Cold air and candlelight drift out of the doorway. Who carries the candle?"; p.Choices = new[] { "Felix carries the candle", "Ravi carries the candle" }; }
            else if (n == 4) { p.Actor = c; p.Face = 3; p.Text = c == 0 ? "I have the candle. Stay close, Ravi." : "I have the candle. You can hold my paw, Felix."; }
            else if (n == 5) { p.Actor = 1 - c; p.Face = 1; p.Text = c == 0 ? "Always. Your candle makes the dark look friendly." : "Deal. Lead the way, brave one."; }
            else if (n == 6) p.Text = "Inside waits a tiny room: a dusty armchair, a shelf of old jars and a letter sealed with crimson wax, addressed \"To whoever stays.\"";
            else if (n == 7) { p.Text = "The letter asks for something small in return. What do they leave for the door?"; p.Choices = new[] { "A gold-wrapped candy", "Their little candle, still lit" }; }
            else if (n == 8) { p.Actor = st; p.Face = 1; p.Text = g == 0 ? "The gold-wrapped one. The best candy for a very patient door." : "We leave the candle. Then this little room is never dark."; }
            else if (n == 9) { p.Actor = 1 - st; p.Face = 3; p.Text = g == 0 ? "You were saving that one. That is very generous of you." : "And anyone who gets lost can find their way back."; }
            else if (n == 10) { p.Actor = 1 - st; p.Face = 1; p.Text = "The letter says: \"Thank you for staying together. This house is yours now.\""; }
            else if (n == 11) { p.Actor = st; p.Face = 1; p.Text = "Then we will keep it somewhere we can both see it."; }
            else p.Text = "Keep the letter? It will rest on the shelf in their room. Replays keep your first choices and give no Candy.";
            return p;
        }
    }
}

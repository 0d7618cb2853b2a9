/*
 * Holds the rules for the Halloween event stored in a LifeState. Validate checks and upgrades a
 * loaded save. Reward and Complete turn arcade results into Candy, Claim pays the daily Candy
 * reward once per calendar day, and BuyWear spends Candy to unlock a costume and dress a companion
 * in it. Every Candy gain goes through Credit, which caps the wallet and the earned total at
 * EconomyLedger.Limit. Costume ids 0–7 double as bit positions in EventOwned and EventAvailable,
 * and game ids 0–3 index GamePlays, GameBest and MaxScores. The methods change the LifeState they
 * are given and expect it to have passed Validate.
 */
using System;
using System.Globalization;

namespace ZalveRia
{
    internal static class FestivalRules
    {
        /// <summary>
        /// Names of the LifeState members this event uses; nothing in this class reads the list
        /// itself.
        /// </summary>
        internal static readonly string[] Fields = { "HalloweenEnabled", "EventMood", "FelixCostume", "RaviCostume", "EventOwned", "EventAvailable", "CandyDailyReward", "GameTokenCursor", "Candy", "CandyEarned", "CandySpent", "GamesCompleted", "GamePlays", "GameBest", "EventPrices", "LastCandyDay", "RecentGameTokens" };
        /// <summary>
        /// Indexed by costume id 0–7, which matches the bit positions in EventOwned and
        /// EventAvailable and the slots in EventPrices; CostumeNames follows the same order.
        /// </summary>
        internal static readonly string[] CostumeKeys = { "none", "pumpkin", "witch", "ghost", "vampire", "regent", "candlekeeper", "moth" };
        internal static readonly string[] CostumeNames = { "Everyday outfit", "Pumpkin Poncho · free", "Little Witch · free", "Little Ghost Cape", "Velvet Vampire", "Crimson Regent", "Candlekeeper", "Moth Masquerade" };
        /// <summary>
        /// Indexed by EventMood, which Validate limits to 0–4.
        /// </summary>
        internal static readonly string[] MoodNames = { "Their usual moods", "A sweet discovery", "Listening closely", "Candlelit calm", "A knowing glance" };
        internal static readonly string[] GameNames = { "Candy Catch", "Pumpkin Pairs", "Lantern Lights", "Candle Circuit" };
        /// <summary>
        /// Highest accepted score for each game id; both Validate and Reward reject scores above
        /// these.
        /// </summary>
        internal static readonly int[] MaxScores = { 120, 100, 30, 100 };

        /// <summary>
        /// Upgrades older saves in place, then throws ArgumentException on the first rule the state
        /// breaks. It also replaces null receipts and a null LastCandyDay with empty strings, so
        /// later code can compare them without null checks.
        /// </summary>
        internal static void Validate(LifeState h)
        {
            // A save with five prices grows to eight costumes: slots 5–7 get prices 20, 24 and 28,
            // and 224 (32 + 64 + 128) sets their three availability bits.
            if (h.EventPrices != null && h.EventPrices.Length == 5)
            {
                Array.Resize(ref h.EventPrices, 8); h.EventPrices[5] = 20; h.EventPrices[6] = 24; h.EventPrices[7] = 28; h.EventAvailable |= 224;
            }
            // A save with three games gains a fourth slot, which Array.Resize fills with 0.
            if (h.GamePlays != null && h.GamePlays.Length == 3) Array.Resize(ref h.GamePlays, 4);
            if (h.GameBest != null && h.GameBest.Length == 3) Array.Resize(ref h.GameBest, 4);
            // Bits 0–2 must always be owned (7 = 1 + 2 + 4), and each companion's current costume
            // must be an owned bit, so a worn costume never needs checking again.
            if (h.EventMood < 0 || h.EventMood > 4 || h.FelixCostume < 0 || h.FelixCostume > 7 ||
                h.RaviCostume < 0 || h.RaviCostume > 7 || h.EventOwned < 7 || h.EventOwned > 255 ||
                (h.EventOwned & 7) != 7 || (h.EventOwned & (1 << h.FelixCostume)) == 0 ||
                (h.EventOwned & (1 << h.RaviCostume)) == 0 || h.EventAvailable < 0 || h.EventAvailable > 255 ||
                h.CandyDailyReward < 0 || h.CandyDailyReward > 1000000 || h.GameTokenCursor < 0 || h.GameTokenCursor > 7 ||
                h.EventPrices == null || h.EventPrices.Length != 8 || h.GamePlays == null || h.GamePlays.Length != 4 ||
                h.GameBest == null || h.GameBest.Length != 4 || h.RecentGameTokens == null || h.RecentGameTokens.Length != 8)
                throw new ArgumentException("Check the saved Halloween collection and arcade.");
            foreach (long value in new[] { h.Candy, h.CandyEarned, h.CandySpent, h.GamesCompleted })
                if (value < 0 || value > EconomyLedger.Limit) throw new ArgumentException("Check the saved candy amounts.");
            for (int i = 0; i < 4; i++)
                if (h.GamePlays[i] < 0 || h.GamePlays[i] > EconomyLedger.Limit || h.GameBest[i] < 0 || h.GameBest[i] > MaxScores[i])
                    throw new ArgumentException("Check the saved game scores.");
            for (int i = 0; i < 8; i++)
                if (h.EventPrices[i] < 0 || h.EventPrices[i] > 1000000)
                    throw new ArgumentException("Costume prices must be between 0 and 1,000,000.");
            // Receipts are capped at 64 characters, the same limit Complete enforces.
            for (int i = 0; i < 8; i++)
            {
                if (h.RecentGameTokens[i] == null) h.RecentGameTokens[i] = "";
                if (h.RecentGameTokens[i].Length > 64) throw new ArgumentException("A game receipt is invalid.");
            }
            if (h.LastCandyDay == null) h.LastCandyDay = "";
            // An empty day means no claim has been made yet; any other value must be an exact
            // yyyy-MM-dd date.
            if (h.LastCandyDay.Length > 0 && !ValidDay(h.LastCandyDay)) throw new ArgumentException("The candy reward date is invalid.");
        }

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form in the invariant culture, so zero-padded days
        /// compare in date order as plain strings (see CanClaim).
        /// </summary>
        private static bool ValidDay(string day)
        {
            DateTime parsed;
            return DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
        }

        /// <summary>
        /// Maps a game id and score to a Candy reward and throws for results no game could produce.
        /// Games 1 and 3 need at least 20 and pay 4 plus one per 20, so 100 gives 9. Game 0 pays 1
        /// plus one per 3, capped at 12: 30 gives 11, 33 and above give 12, and 0 gives nothing.
        /// Game 2 accepts only multiples of 10 and pays 3 per 10, so 30 gives 9.
        /// </summary>
        internal static int Reward(int game, int score)
        {
            if (game < 0 || game > 3 || score < 0 || score > MaxScores[game] || ((game == 1 || game == 3) && score < 20) || (game == 2 && (score % 10) != 0))
                throw new ArgumentException("That game result is invalid.");
            if (game == 1 || game == 3) return 4 + score / 20;
            if (game == 0) return score == 0 ? 0 : Math.Min(12, 1 + score / 3);
            return score / 10 * 3;
        }

        /// <summary>
        /// Adds as much of amount as fits under EconomyLedger.Limit and returns what was actually
        /// added. With Candy 5 below the limit, a 12-Candy reward adds and returns 5.
        /// </summary>
        internal static long Credit(LifeState h, int amount)
        {
            long actual = Math.Min(amount, EconomyLedger.Limit - h.Candy);
            h.Candy += actual;
            // CandyEarned is capped separately, because it can reach the limit before the wallet
            // does once Candy has been spent.
            h.CandyEarned = Math.Min(EconomyLedger.Limit, h.CandyEarned + actual);
            return actual;
        }

        /// <summary>
        /// Records a finished game and pays its reward, or returns -1 when the receipt token was
        /// already seen.
        /// </summary>
        internal static long Complete(LifeState h, string token, int game, int score)
        {
            // Reward runs first, so an impossible score throws before the token is checked or
            // stored.
            int reward = Reward(game, score);
            if (string.IsNullOrEmpty(token) || token.Length > 64) throw new ArgumentException("A completed game needs a receipt.");
            // A repeated token changes nothing, so the same result cannot pay twice while its
            // token is among the eight remembered.
            if (Array.IndexOf(h.RecentGameTokens, token) >= 0) return -1;
            // RecentGameTokens is a ring of eight. The cursor wraps from 7 to 0, so the ninth
            // distinct token overwrites the oldest, and that oldest token is no longer recognised
            // as a repeat.
            h.RecentGameTokens[h.GameTokenCursor] = token;
            h.GameTokenCursor = (h.GameTokenCursor + 1) % 8;
            h.GamesCompleted = Math.Min(EconomyLedger.Limit, h.GamesCompleted + 1);
            h.GamePlays[game] = Math.Min(EconomyLedger.Limit, h.GamePlays[game] + 1);
            h.GameBest[game] = Math.Max(h.GameBest[game], score);
            return Credit(h, reward);
        }

        /// <summary>
        /// Throws for a malformed day. Ordinal comparison works as date order because both strings
        /// use the fixed, zero-padded yyyy-MM-dd form. An empty LastCandyDay sorts before any day,
        /// so the first claim is allowed, while the same day or an earlier one is refused.
        /// </summary>
        internal static bool CanClaim(LifeState h, string day)
        {
            if (!ValidDay(day)) throw new ArgumentException("Invalid candy calendar day.");
            return string.CompareOrdinal(day, h.LastCandyDay) > 0;
        }

        /// <summary>
        /// Returns -1 when the day was already claimed; otherwise it records the day before
        /// crediting CandyDailyReward and returns the amount that fit.
        /// </summary>
        internal static long Claim(LifeState h, string day)
        {
            if (!CanClaim(h, day)) return -1;
            h.LastCandyDay = day;
            return Credit(h, h.CandyDailyReward);
        }

        /// <summary>
        /// Dresses companion who (0 sets FelixCostume, 1 sets RaviCostume) in costume id, buying it
        /// first if it is unowned. An owned costume, including the free ids 0–2, is worn without
        /// checking availability or price.
        /// </summary>
        internal static void BuyWear(LifeState h, int who, int id, int displayedPrice)
        {
            if (who < 0 || who > 1 || id < 0 || id > 7) throw new ArgumentException("Choose a companion and costume.");
            if ((h.EventOwned & (1 << id)) == 0)
            {
                if ((h.EventAvailable & (1 << id)) == 0) throw new InvalidOperationException("That costume is currently unavailable.");
                // displayedPrice is the price the player was shown. A mismatch means the stored
                // price changed since then, and the purchase is refused rather than charging a
                // different amount.
                if (h.EventPrices[id] != displayedPrice) throw new InvalidOperationException("The price changed. Preview the costume again.");
                // The message names the shortfall: a 24-Candy costume with 10 Candy asks for 14
                // more.
                if (h.Candy < h.EventPrices[id]) throw new InvalidOperationException("Earn " + (h.EventPrices[id] - h.Candy) + " more Candy in the arcade.");
                h.Candy -= h.EventPrices[id]; h.CandySpent = Math.Min(EconomyLedger.Limit, h.CandySpent + h.EventPrices[id]); h.EventOwned |= (1 << id);
            }
            if (who == 0) h.FelixCostume = id; else h.RaviCostume = id;
        }

        /// <summary>
        /// Picks a line for who 0 or any other value by mood; mood 0 and any value outside 1–4 fall
        /// through to the default pair of lines.
        /// </summary>
        internal static string IdleLine(int who, int mood)
        {
            if (mood == 1) return who == 0 ? "I found a sweet beside the candle." : "Save the gold-wrapped one for me.";
            if (mood == 2) return who == 0 ? "The curtain moved. Just a little draft." : "Stay close. We can listen together.";
            if (mood == 3) return who == 0 ? "A blanket and the last candle?" : "A quiet mystery, with good company.";
            if (mood == 4) return who == 0 ? "I think that portrait knows a secret." : "Then we will ask very politely.";
            return who == 0 ? "Shall we follow the little gold moth?" : "Only if we take our time together.";
        }
    }
}

/*
 * Holds the saved home-life state of two characters and the rules that check and change it.
 * LifeState is a field bag whose Copy deep-clones its arrays. LifeRules validates the whole state,
 * passing parts to FestivalRules, HomeLifeRules and NightRules. It also tallies moments, snacks
 * and outfits, and derives favourites, moods, weighted moment picks and routine dialogue.
 * HomeLifeRules owns the room layout, the five kept memories and the fifteen-node cushion episode.
 * Start opens a run, Advance moves it one node at a time with validation before and after, and
 * Page turns the current node into speaker, face, text and choices.
 */
using System;

namespace ZalveRia {
/// <summary>
/// Every field is public and mutable; the Validate methods define the allowed ranges and the rules
/// between fields.
/// </summary>
public sealed class LifeState {
    public int NightClues;
    public int NightQuests;
    public int NightDecorOwned;
    public int NightDecorPlaced;
    public int NightDecorAvailable = 7;
    public int[] NightDecorPrices = new int[] { 8, 12, 16 };
    public int NightStarter;
    public long NightRuns;
    public int NightNode = -1;
    public int NightChoice = -1;
    public int NightGift = -1;
    public int NightFirstChoice = -1;
    public int NightFirstGift = -1;
    public string NightDay = "";
    /// <summary>
    /// Bitmask of the five memories in MemoryNames order, so 0..31; KeptDays[i] holds the day bit i
    /// was first set.
    /// </summary>
    public int KeptMemories;
    public int StoryStarter;
    public long StoryRuns;
    public int FelixMode;
    public int RaviMode;
    public int SnackKind;
    public int LastMoment;
    public bool HomeVisible;
    public int OfferedSnack;
    public bool QuietAnimations;
    public bool Spontaneous = true;
    public bool PinFelix;
    public bool PinRavi;
    public bool CookieWaiting;
    public long RoomVisits;
    /// <summary>
    /// Room item positions on a 0..10000 scale, one per HomeKeys entry; these defaults equal
    /// HomeLifeRules.DefaultX and DefaultY, which Reset restores.
    /// </summary>
    public int[] RoomX = new int[] { 7880, 5488, 8976, 9617 };
    public int[] RoomY = new int[] { 7333, 4952, 5381, 4143 };
    public string[] KeptDays = new string[5];
    /// <summary>
    /// -1 when no episode is in progress, otherwise the node 0..14; StorySeat and StoryPlan stay -1
    /// until choice nodes 3 and 7 are passed.
    /// </summary>
    public int StoryNode = -1;
    public int StorySeat = -1, StoryPlan = -1;
    public int StoryFirstSeat = -1, StoryFirstPlan = -1;
    public string StoryDay = "";
    public long[] MomentCounts = new long[10];
    public long[] SnackCounts = new long[3];
    /// <summary>
    /// Two blocks of six, one per character in OutfitKeys order, indexed who * 6 + outfit.
    /// </summary>
    public long[] OutfitCounts = new long[12];
    /// <summary>
    /// Bitmask over the four HomeKeys items; Validate requires bit 0 to be set and HomePlaced to be
    /// a subset of HomeOwned.
    /// </summary>
    public int HomeOwned = 1;
    public int HomePlaced = 1;
    public int HomeAvailable = 15;
    public int HomeX = 700, HomeY = 9000, HomeSize = 100;
    public int[] HomePrices = new int[] { 0, 45, 60, 30 };
    public int FelixSize = 100, RaviSize = 100;
    public int FelixAnchorX = 2500, FelixAnchorY = 8500;
    public int RaviAnchorX = 6500, RaviAnchorY = 8500;
    public bool Routines = true;
    public bool LampOn = true;
    public int EventOwned = 7;
    public int EventAvailable = 255;
    public int CandyDailyReward = 5;
    public int GameTokenCursor;
    public long[] GamePlays = new long[4];
    public long[] GameBest = new long[4];
    public long Candy;
    public long CandyEarned;
    public long CandySpent;
    public long GamesCompleted;
    public int[] EventPrices = new int[] { 0, 0, 0, 12, 18, 20, 24, 28 };
    public string LastCandyDay = "";
    public int FelixCostume;
    public int RaviCostume;
    public bool HalloweenEnabled;
    public int EventMood;
    public string[] RecentGameTokens = new string[8];
    public LifeState Copy()
    {
        // MemberwiseClone shares array references, so each array is cloned to keep the copy's
        // changes from reaching the original; strings are immutable and need no cloning. A new
        // array field must be cloned here too or it would be shared.
        LifeState copy = (LifeState)MemberwiseClone(); copy.NightDecorPrices = (int[])NightDecorPrices.Clone(); copy.RoomX = (int[])RoomX.Clone(); copy.RoomY = (int[])RoomY.Clone(); copy.KeptDays = (string[])KeptDays.Clone(); copy.MomentCounts = (long[])MomentCounts.Clone(); copy.SnackCounts = (long[])SnackCounts.Clone(); copy.OutfitCounts = (long[])OutfitCounts.Clone(); copy.HomePrices = (int[])HomePrices.Clone(); copy.GamePlays = (long[])GamePlays.Clone(); copy.GameBest=(long[])GameBest.Clone(); copy.EventPrices=(int[])EventPrices.Clone(); copy.RecentGameTokens=(string[])RecentGameTokens.Clone(); return copy;
    }
}

internal static class LifeRules {
    /// <summary>
    /// Mood indexes: 0 means automatic, so Mood hands Speed and Pick values 1..4 whenever a
    /// character's mode is in range.
    /// </summary>
    internal static readonly string[] Modes = { "Automatic", "Playful", "Sleepy", "Shy", "Content" };
    internal static readonly string[] LevelNames = { "New company", "Getting cozy", "Close company", "Safe together", "Home with you" };
    /// <summary>
    /// Completed-moment counts needed for each of the five levels in LevelNames.
    /// </summary>
    internal static readonly int[] Thresholds = { 0, 5, 15, 30, 60 };
    internal static readonly string[] MomentNames = { "Meet up + wave", "Share a cookie", "Sit together", "Nap together", "A little hug", "Little conversations", "Listen together", "Hold paws", "A little nuzzle", "Sleepy shoulder lean" };
    internal static readonly string[] SnackNames = { "Chocolate chip cookie", "Honey cookie", "Berry cookie" };
    internal static readonly string[] OutfitKeys = { "classic", "cozy", "cloud", "rain", "hoodie", "starry" };
    internal static readonly string[] OutfitNames = { "Classic", "Cozy Knit", "Cloud Pajamas", "Rainy Day", "Oversized Hoodie", "Starlight Pajamas" };
    internal static readonly string[] HomeKeys = { "rug", "beanbag", "bed", "lamp" };
    internal static readonly string[] HomeNames = { "Cloud rug", "Soft beanbag", "Little shared bed", "Moon lamp" };
    internal static readonly string[] RoutineNames = { "At home", "Cookies on the table", "A blanket for you", "Let me fix that", "I saved your seat", "Tucked in together", "Roll a ball", "Share a plushie" };
    /// <summary>
    /// Returns the highest level whose threshold is met, 1-based. Example: 20 completed passes 5
    /// and 15 but not 30, giving level 3.
    /// </summary>
    internal static int Level(long completed) {
        int l=1; for(int i=1;i<5;i++) if(completed>=Thresholds[i]) l=i+1; return l;
    }
    /// <summary>
    /// Moment ids are 1-based into MomentNames: 8 needs level 2, 9 level 3, 10 level 4, all others
    /// level 1.
    /// </summary>
    internal static int Required(int moment) { return moment == 10 ? 4 : moment == 9 ? 3 : moment == 8 ? 2 : 1; }
    internal static bool Unlocked(long completed, int moment) { return moment >= 1 && moment <= 10 && Level(completed) >= Required(moment); }
    internal static void Validate(LifeState s) {
        // HomeOwned must include bit 0, so the rug is always owned, and no item may be placed
        // unless owned; positions and anchors share the 0..10000 scale.
        if (s == null || s.FelixMode < 0 || s.FelixMode > 4 || s.RaviMode < 0 || s.RaviMode > 4 ||
            s.SnackKind < 0 || s.SnackKind > 2 || s.LastMoment < 0 || s.LastMoment > 10 ||
            s.HomeOwned < 1 || s.HomeOwned > 15 || (s.HomeOwned & 1) == 0 ||
            s.HomePlaced < 0 || s.HomePlaced > 15 || (s.HomePlaced & ~s.HomeOwned) != 0 || s.HomeAvailable < 0 || s.HomeAvailable > 15 ||
            s.HomeX < 0 || s.HomeX > 10000 || s.HomeY < 0 || s.HomeY > 10000 || s.HomeSize < 70 || s.HomeSize > 140 || s.HomePrices == null || s.HomePrices.Length != 4) throw new ArgumentException("Check the saved moods and home corner.");
        if (s.FelixSize < 60 || s.FelixSize > 140 || s.RaviSize < 60 || s.RaviSize > 140 ||
            s.FelixAnchorX < 0 || s.FelixAnchorX > 10000 || s.FelixAnchorY < 0 || s.FelixAnchorY > 10000 ||
            s.RaviAnchorX < 0 || s.RaviAnchorX > 10000 || s.RaviAnchorY < 0 || s.RaviAnchorY > 10000 ||
            s.OfferedSnack < 0 || s.OfferedSnack > 2 || s.RoomVisits < 0 || s.RoomVisits > EconomyLedger.Limit) throw new ArgumentException("Check their comfort and room settings.");
        // The rest of the state is checked by the festival, home-life and night rules in turn,
        // then the tally arrays by length and range.
        FestivalRules.Validate(s);
        HomeLifeRules.Validate(s);
        NightRules.Validate(s);
        Counts(s.MomentCounts, 10); Counts(s.SnackCounts, 3); Counts(s.OutfitCounts, 12);
        foreach (int p in s.HomePrices) if (p < 0 || p > 1000000) throw new ArgumentException("Home prices must be between 0 and 1,000,000.");
    }
    /// <summary>
    /// Each tally must have exactly its expected length and every value must lie in
    /// 0..EconomyLedger.Limit.
    /// </summary>
    private static void Counts(long[] values, int length) { if (values == null || values.Length != length) throw new ArgumentException("Check the saved preferences."); foreach (long v in values) if (v < 0 || v > EconomyLedger.Limit) throw new ArgumentException("A preference count is invalid."); }
    /// <summary>
    /// Expects moment 1..10 and snack 0..2. Counts saturate at Limit instead of overflowing. The
    /// snack is tallied only for moment 2, the cookie share.
    /// </summary>
    internal static void Record(LifeState s,int moment,int snack) { s.LastMoment=moment; s.MomentCounts[moment-1]=Math.Min(EconomyLedger.Limit,s.MomentCounts[moment-1]+1); if(moment==2)s.SnackCounts[snack]=Math.Min(EconomyLedger.Limit,s.SnackCounts[snack]+1); }
    /// <summary>
    /// Unknown outfit keys are ignored rather than counted.
    /// </summary>
    internal static void RecordOutfit(LifeState s,int who,string key) { int n=Array.IndexOf(OutfitKeys,key); if(n>=0){int i=who*6+n;s.OutfitCounts[i]=Math.Min(EconomyLedger.Limit,s.OutfitCounts[i]+1);} }
    /// <summary>
    /// Returns the slice index with the highest count. Starting from tie makes equal counts favour
    /// tie, and it returns -1 while the slice holds fewer than three in total. Example: counts {2,
    /// 2, 0} return 1 with tie 1 and 0 with tie 0.
    /// </summary>
    private static int Favorite(long[] values,int offset,int count,int tie) { long total=0,best=values[offset+tie];int index=tie;for(int i=0;i<count;i++){total=Math.Min(EconomyLedger.Limit,total+values[offset+i]); if(values[offset+i]>best){best=values[offset+i];index=i;}} return total>=3?index:-1; }
    /// <summary>
    /// Felix breaks snack ties toward honey (1), Ravi toward chocolate chip (0).
    /// </summary>
    internal static int FavoriteSnack(LifeState s,int who){return Favorite(s.SnackCounts,0,3,who==0?1:0);}
    /// <summary>
    /// The 0-based index is shifted to a 1-based moment id; ties go to the hug (5) for Felix and
    /// conversations (6) for Ravi.
    /// </summary>
    internal static int FavoriteActivity(LifeState s,int who){int i=Favorite(s.MomentCounts,0,10,who==0?4:5);return i<0?-1:i+1;}
    /// <summary>
    /// Ravi's slice starts at offset 6; ties favour cozy for Felix and cloud for Ravi.
    /// </summary>
    internal static int FavoriteOutfit(LifeState s, int who) { return Favorite(s.OutfitCounts, who * 6, 6, who == 0 ? 1 : 2); }
    /// <summary>
    /// A chosen mode wins. In automatic mode the order is: sleepy (2) at night or after a nap or
    /// shoulder lean; shy (3) for Felix after paws or nuzzle; content (4) after cookie, hug or
    /// nuzzle; otherwise playful (1) when the offset count is a multiple of five. Example:
    /// completed 3 gives Ravi (3 + 2) % 5 = 0, playful, and Felix content.
    /// </summary>
    internal static int Mood(LifeState s,int who,int hour,long completed) {
        int selected=who==0?s.FelixMode:s.RaviMode;
        if(selected!=0)return selected;
        if(hour>=22||hour<7||s.LastMoment==4||s.LastMoment==10)return 2;
        if(who==0&&(s.LastMoment==8||s.LastMoment==9))return 3;
        if(s.LastMoment==2||s.LastMoment==5||s.LastMoment==9)return 4;
        return (completed+(who==0?0:2))%5==0?1:4;
    }
    /// <summary>
    /// Moment 8 gives 0 lean for both; 9 and 10 have their own values; every other moment leans 7
    /// with opposite signs for Felix and Ravi. AffectionShift is non-zero only for Felix.
    /// </summary>
    internal static double AffectionLean(int id,int who){return id==10?who==0?11:0:id==9?(who==0?9.5:-9.5):id==8?0:(who==0?7:-7);}    internal static double AffectionShift(int id,int who){return who==0?(id==10?-30:id==9?-27:id==8?0:-22):0;}
    /// <summary>
    /// Speed multiplier by mood: playful fastest, sleepy slowest, every other mood 0.9.
    /// </summary>
    internal static double Speed(int mood) { switch (mood) { case 3: return .8; case 2: return .55; case 1: return 1.12; default: return .9; } }
    /// <summary>
    /// Clamps the box to the area and to at least 1 by 1, then places it in the leftover space by x
    /// and y on the 0..10000 scale. Example: an area 1000 wide with width 200 and x 5000 gives left
    /// 400.
    /// </summary>
    internal static double[] HomeBounds(double left,double top,double right,double bottom,double width,double height,int x,int y) { double w=Math.Min(Math.Max(1,right-left),Math.Max(1,width)),h=Math.Min(Math.Max(1,bottom-top),Math.Max(1,height)); return new double[]{left+Math.Max(0,right-left-w)*x/10000,top+Math.Max(0,bottom-top-h)*y/10000,w,h}; }
    /// <summary>
    /// Skips locked moments, the last one and, with Spontaneous off, moments 8 to 10. Each
    /// remaining moment gets base weight 2 plus mood bonuses. The unsigned cast keeps negative
    /// rolls in range. Example: weights 2, 6, 2 make spins 0..1 pick moment 1, 2..7 moment 2 and
    /// 8..9 moment 3.
    /// </summary>
    internal static int Pick(LifeState s,long completed,int felixMood,int raviMood,int roll,int last) {
        int[] weight=new int[10]; int total=0;
        for(int i=0;i<10;i++){ int id=i+1; if(!Unlocked(completed,id)||id==last||(!s.Spontaneous&&id>=8))continue;
            int w=2;
            if(felixMood==2||raviMood==2)if(id==4||id==10)w+=5;
            if(felixMood==1&&(id==1||id==2||id==8))w+=4;
            if(felixMood==3||raviMood==3)if(id==3||id==9)w+=4;
            if(felixMood==4)if(id==5||id==6||id==7)w+=3;
            weight[i]=w;total+=w;
        }
        int spin=(int)((uint)roll%(uint)total);
        for(int i=0;i<10;i++){if(spin<weight[i])return i+1;spin-=weight[i];}
        return 1;
    }
    /// <summary>
    /// Pulses once per 32-second cycle: 1 at phase 16, falling to 0 within 1.4 seconds either side.
    /// Ravi's phase is offset by 9 seconds, and quiet mode returns 0. Example: seconds 7 gives Ravi
    /// phase 16, value 1.
    /// </summary>
    internal static double Stretch(double seconds,int who,bool quiet) { if(quiet)return 0; double phase=(seconds+who*9)%32; return Math.Max(0,1-Math.Abs(phase-16)/1.4); }
    /// <summary>
    /// Maps a routine kind (a RoutineNames index) to the moment id it counts as; kind 0 and unknown
    /// kinds give 0.
    /// </summary>
    internal static int RoutineMoment(int kind) { return kind==2||kind==5?4:kind==1?2:kind==4||kind==7?3:kind==3?6:kind==6?1:0; }
    /// <summary>
    /// Waiting cookies come first. At night, a placed bed (value 4 in HomePlaced, index 2) gives
    /// the blanket routine. Otherwise the roll chooses one of five slots, and the blanket slot
    /// falls back to the saved seat when no bed is placed.
    /// </summary>
    internal static int RoutinePick(LifeState h, int hour, int roll) {
        if (h.CookieWaiting) return 1;
        if (hour >= 21 || hour < 7) { if((h.HomePlaced & 4)!=0)return 2; }
        switch ((int)((uint)roll % 5u)) { case 4: return 7; case 3: return 6; case 0: return (h.HomePlaced & 4)!=0 ? 2 : 4; case 1: return 3; default: return 4; }
    }
    /// <summary>
    /// Each routine yields four lines. The cookie routine's second line depends on whether Ravi's
    /// favourite snack is the one offered. Kind 5 and any unlisted kind get the tuck-in lines.
    /// </summary>
    internal static string[] RoutineLines(LifeState h, int kind) {
        if (kind == 6) return new string[] { "Ready? I will roll it to you!", "I have it. Back to you, Felix.", "One more little pass?", "As many as you like. :3" };
        if (kind == 7) return new string[] { "Our plushie looked a little lonely.", "Then it can sit between us.", "A hug for you, and one for me.", "There is room for all three. :3" };
        if (kind == 1) return new string[] { "Someone left cookies on the table!", FavoriteSnack(h, 1) == h.OfferedSnack ? "My favorite. Shall we share?" : "One for you, one for me.", "I saved you the bigger half.", "Then I will stay for another minute." };
        if (kind == 2) return new string[] { "You looked a little sleepy.", "You brought the blanket?", "Of course. Move over a little.", "There. Much warmer together." };
        if (kind == 3) return new string[] { "Hold still. Your collar is crooked.", "Is it? I was busy looking at you.", "There. Perfect again.", "You noticed the smallest thing. :3" };
        if (kind == 4) return new string[] { "I saved this spot for you, Ravi.", "You knew I would come back?", "I hoped you would.", "Then this is my favorite seat." };
        return new string[] { "All tucked in?", "Only if you stay beside me.", "I am right here.", "Goodnight, Felix. :3" };
    }
    /// <summary>
    /// Each favourite shows a prompt instead until at least three entries of that kind are
    /// recorded.
    /// </summary>
    internal static string PreferenceSummary(LifeState s,int who) {
        int snack=FavoriteSnack(s,who),activity=FavoriteActivity(s,who),outfit=FavoriteOutfit(s,who);
        return "Snack: "+(snack<0?"still learning — share 3 cookies":SnackNames[snack])+"\r\nActivity: "+(activity<0?"still learning — finish 3 moments":MomentNames[activity-1])+"\r\nOutfit: "+(outfit<0?"still learning — choose 3 looks":OutfitNames[outfit]);
    }
    /// <summary>
    /// For the cookie moment, the lines depend on whether the offered snack is each character's
    /// favourite. For other moments, lines are returned only when either character favours that
    /// moment, otherwise null.
    /// </summary>
    internal static string[] FamiliarLines(LifeState s,int moment) {
        if(moment==2){int felix=FavoriteSnack(s,0),ravi=FavoriteSnack(s,1);
            return new[]{felix==s.SnackKind?"You remembered my favorite cookie!":"A "+SnackNames[s.SnackKind].ToLowerInvariant()+" for us?",ravi==s.SnackKind?"My favorite. You remembered. :3":"Better when we share it."};}
        if(FavoriteActivity(s,0)==moment||FavoriteActivity(s,1)==moment)
            return new[]{FavoriteActivity(s,0)==moment?"This is my favorite little moment.":"You look happy, Ravi.",FavoriteActivity(s,1)==moment?"My favorite, with my favorite company.":"I remembered what you like. :3"};
        return null;
    }
}

    internal static class HomeLifeRules
    {
        /// <summary>
        /// Names of the LifeState fields that this class validates and changes.
        /// </summary>
        internal static readonly string[] Fields = new[] { "RoomX", "RoomY", "KeptMemories", "KeptDays",
            "StoryNode", "StorySeat", "StoryPlan", "StoryStarter", "StoryFirstSeat", "StoryFirstPlan", "StoryRuns", "StoryDay" };
        /// <summary>
        /// Starting positions on the 0..10000 scale for the four room items, restored by Reset.
        /// </summary>
        internal static readonly int[] DefaultX = { 7880, 5488, 8976, 9617 };
        internal static readonly int[] DefaultY = { 7333, 4952, 5381, 4143 };
        /// <summary>
        /// Pixel sizes of each room item, used by X, Y and their inverses.
        /// </summary>
        internal static readonly int[] Widths = { 434, 146, 260, 88 };
        internal static readonly int[] Heights = { 86, 116, 116, 212 };
        internal static readonly string[] MemoryNames = { "A room arranged with care", "Cookies at our table",
            "A seat saved for you", "Our first shared blanket", "The Last Cushion" };

        /// <summary>
        /// Null, a string not shaped as four-two-two digits, or a day that does not exist on the
        /// calendar, such as the 30th of February, all fail.
        /// </summary>
        internal static bool Day(string value)
        {
            DateTime parsed;
            return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{4}-[0-9]{2}-[0-9]{2}$")
                && DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out parsed);
        }

        internal static void Validate(LifeState s)
        {
            if (s.RoomX == null || s.RoomY == null || s.RoomX.Length != 4 || s.RoomY.Length != 4 ||
                s.KeptDays == null || s.KeptDays.Length != 5 || s.KeptMemories < 0 || s.KeptMemories > 31)
                throw new ArgumentException("Check the saved room and memories.");
            for (int i = 0; i < 4; i++)
                if (s.RoomX[i] < 0 || s.RoomX[i] > 10000 || s.RoomY[i] < 0 || s.RoomY[i] > 10000)
                    throw new ArgumentException("A room item is outside its saved range.");
            for (int i = 0; i < 5; i++)
            {
                // A null day becomes an empty string first, so bit i must be set exactly when
                // KeptDays[i] is a valid day.
                if (s.KeptDays[i] == null) s.KeptDays[i] = "";
                if (((s.KeptMemories & (1 << i)) != 0) != Day(s.KeptDays[i]) ||
                    (s.KeptDays[i].Length > 0 && !Day(s.KeptDays[i])))
                    throw new ArgumentException("A kept memory has an invalid date.");
            }
            // Ranges match Page: nodes 0..14, seat 0..2 for the three cushion choices and plan
            // 0..1, each -1 when unset.
            if (s.StoryNode < -1 || s.StoryNode > 14 || s.StorySeat < -1 || s.StorySeat > 2 ||
                s.StoryPlan < -1 || s.StoryPlan > 1 || s.StoryStarter < 0 || s.StoryStarter > 1 ||
                s.StoryRuns < 0 || s.StoryRuns > EconomyLedger.Limit ||
                s.StoryFirstSeat < -1 || s.StoryFirstSeat > 2 || s.StoryFirstPlan < -1 || s.StoryFirstPlan > 1)
                throw new ArgumentException("Check the saved story page.");
            if (s.StoryDay == null) s.StoryDay = "";
            // The seat is chosen on node 3 and the plan on node 7. So from node 4 a seat must
            // exist and before it none may, and the same holds for the plan from node 8.
            if (s.StoryNode >= 0 && ((s.StoryNode < 4 && s.StorySeat != -1) ||
                (s.StoryNode >= 4 && s.StorySeat < 0) || (s.StoryNode < 8 && s.StoryPlan != -1) ||
                (s.StoryNode >= 8 && s.StoryPlan < 0)))
                throw new ArgumentException("The story choices do not match this page.");
            // Before the first completed run, no keepsake data or memory bit 4 may exist;
            // afterward the first seat, plan, day and bit 4 are all required.
            if ((s.StoryRuns == 0 && (s.StoryFirstSeat != -1 || s.StoryFirstPlan != -1 || s.StoryDay.Length > 0 ||
                    (s.KeptMemories & 16) != 0)) ||
                (s.StoryRuns > 0 && (s.StoryFirstSeat < 0 || s.StoryFirstPlan < 0 || !Day(s.StoryDay) || (s.KeptMemories & 16) == 0)))
                throw new ArgumentException("The story keepsake is incomplete.");
        }

        /// <summary>
        /// Spreads the 0..10000 scale over a 924-pixel strip from x 18, less the item width.
        /// Example: the rug (434) at 5000 gives 18 + 245 = 263.
        /// </summary>
        internal static int X(int item, int value) { return 18 + (int)Math.Round((924 - Widths[item]) * value / 10000d); }
        /// <summary>
        /// The item's bottom edge moves over 210 pixels below y 390. Example: the lamp (212) at 0
        /// gives a top of 178.
        /// </summary>
        internal static int Y(int item, int value) { return 390 - Heights[item] + (int)Math.Round(210 * value / 10000d); }
        /// <summary>
        /// Inverses of X and Y, clamped to 0..10000 for positions past either edge. Example: the
        /// rug at x 263 gives 245 × 10000 / 490 = 5000.
        /// </summary>
        internal static int NormalX(int item, double x) { return Math.Max(0, Math.Min(10000, (int)Math.Round((x - 18) * 10000 / (924 - Widths[item])))); }
        internal static int NormalY(int item, double y) { return Math.Max(0, Math.Min(10000, (int)Math.Round((y - 390 + Heights[item]) * 10000 / 210d))); }

        internal static void Keep(LifeState s, int memory, string day)
        {
            // memory must be 0..4 and day must pass Day.
            if (memory < 0 || memory > 4 || !Day(day))
                throw new ArgumentException("Choose a valid memory and date.");
            if ((s.KeptMemories & (1 << memory)) != 0) return;  // first keepsake keeps its first date
            s.KeptMemories |= 1 << memory;
            s.KeptDays[memory] = day;
        }

        internal static bool Move(LifeState s, int item, int x, int y, string day)
        {
            // Only placed items may move. An unchanged position returns false without keeping
            // anything; a real move keeps memory 0 and returns true.
            if (item < 0 || item > 3 || (s.HomePlaced & (1 << item)) == 0 ||
                x < 0 || x > 10000 || y < 0 || y > 10000 || !Day(day))
                throw new ArgumentException("Place an unlocked room item before moving it.");
            if (s.RoomX[item] == x && s.RoomY[item] == y) return false;
            s.RoomX[item] = x; s.RoomY[item] = y; Keep(s, 0, day);
            return true;
        }

        internal static void Reset(LifeState s, string day)
        {
            if (!Day(day)) throw new ArgumentException("Invalid calendar day.");
            // Memory 0 is kept only when at least one item was away from its default.
            bool changed = false;
            for (int i = 0; i < 4; i++)
            {
                if (s.RoomX[i] != DefaultX[i] || s.RoomY[i] != DefaultY[i]) changed = true;
                s.RoomX[i] = DefaultX[i]; s.RoomY[i] = DefaultY[i];
            }
            if (changed) Keep(s, 0, day);
        }

        internal static void RoomDone(LifeState s, int kind, string day)
        {
            // Cookies (1) keep memory 1, the saved seat (4) memory 2, and blanket (2) or tuck-in
            // (5) memory 3; other kinds keep nothing.
            if (kind == 1) Keep(s, 1, day);
            else if (kind == 4) Keep(s, 2, day);
            else if (kind == 2 || kind == 5) Keep(s, 3, day);
        }

        /// <summary>
        /// previous is 1000 plus a memory index, and that memory is left out of the draw; -1 when
        /// nothing else is kept. Example: bits 0, 1 and 3 set, previous 1001 and roll 7 leave {0,
        /// 3} and pick 7 % 2 = 1, memory 3.
        /// </summary>
        internal static int RecallId(LifeState s, int roll, int previous)
        {
            int[] ids = new int[5]; int count = 0;
            for (int i = 0; i < 5; i++) if ((s.KeptMemories & (1 << i)) != 0 && 1000 + i != previous) ids[count++] = i;
            return count == 0 ? -1 : ids[(uint)roll % (uint)count];
        }

        internal static string RecallText(LifeState s, int memory, int actor)
        {
            // Actor 0 gives Felix's line and any other value Ravi's; the episode memory depends on
            // the first run's cushion choice.
            if (memory == 0) return actor != 0 ? "The room looks like us now. You helped with that." :
                "I still like the way you arranged our room.";
            if (memory == 1) return actor != 0 ? "I remember who saved me the bigger half." :
                "Remember our first cookies at the table?";
            if (memory == 2) return actor != 0 ? "Felix always leaves just enough room for me." :
                "That spot beside Ravi? Still my favorite.";
            if (memory == 3) return actor != 0 ? "I remember our first quiet little nap together." :
                "That first shared blanket was really warm.";
            if (memory != 4) throw new ArgumentException("Choose a kept memory.");
            if (s.StoryFirstSeat == 0) return actor != 0 ? "Felix received the cushion. He still made room for me." :
                "You gave me the last cushion. I kept a spot for Ravi.";
            if (s.StoryFirstSeat == 1) return actor != 0 ? "You picked that cushion for me. Of course I kept it." :
                "Ravi got the cushion. Somehow I got a seat beside him.";
            return actor != 0 ? "Our cushion has a very strict sharing policy. Both of us." :
                "We decided the last cushion belonged to both of us.";
        }

        internal static string Journal(LifeState s, int memory)
        {
            // Unkept memories show a placeholder; kept ones show date and name, and the episode
            // adds the first run's choices.
            if ((s.KeptMemories & (1 << memory)) == 0) return "Not kept yet. Spend a little time in their room.";
            string line = s.KeptDays[memory] + " · " + MemoryNames[memory];
            if (memory == 4) line += "\nFirst choice: " + (s.StoryFirstSeat == 0 ? "Felix's cushion" :
                s.StoryFirstSeat == 1 ? "Ravi's cushion" : "A shared cushion") + ". Then: " +
                (s.StoryFirstPlan == 0 ? "cookies together" : "one kind thing each") + ".\nKeepsake: the little star cushion in their room.";
            return line;
        }

        internal static void Start(LifeState s)
        {
            // Does nothing while an episode is in progress, so reopening resumes.
            if (s.StoryNode >= 0) return;
            s.StoryNode = 0; s.StorySeat = -1; s.StoryPlan = -1;
            // The starter alternates with the run count. Example: StoryRuns 0 gives starter 1
            // (Ravi), and 1 gives 0 (Felix).
            s.StoryStarter = (int)((s.StoryRuns + 1) % 2);
        }

        internal static void Advance(LifeState s, int expected, int choice, string day)
        {
            Validate(s);
            // The expected node guards against a stale page; a finished episode (node -1) is
            // refused too.
            if (!Day(day) || expected != s.StoryNode || expected < 0)
                throw new InvalidOperationException("This story page changed. Open it again.");
            if (expected == 3)
            {
                if (choice < 0 || choice > 2) throw new ArgumentException("Choose who gets the cushion.");
                s.StorySeat = choice;
            }
            else if (expected == 7)
            {
                if (choice < 0 || choice > 1) throw new ArgumentException("Choose their next little moment.");
                s.StoryPlan = choice;
            }
            else if (choice != -1) throw new ArgumentException("Continue this story page first.");
            // The first run's choices and day are copied and memory 4 is kept before StoryRuns
            // rises. Done afterward, the StoryRuns == 0 branch would be skipped and the final
            // Validate would reject the missing keepsake.
            if (expected == 14)
            {
                if (s.StoryRuns == 0)
                {
                    s.StoryFirstSeat = s.StorySeat;
                    s.StoryFirstPlan = s.StoryPlan;
                    s.StoryDay = day;
                    Keep(s, 4, day);
                }
                s.StoryRuns = Math.Min(EconomyLedger.Limit, s.StoryRuns + 1);
                // -1 closes the run; the next Start opens a replay.
                s.StoryNode = -1;
            }
            else s.StoryNode++;
            Validate(s);
        }

        internal static StoryPage Page(LifeState s)
        {
            if (s.StoryNode < 0) throw new InvalidOperationException("Start the episode first.");
            StoryPage p = new StoryPage();
            // Defaults are narration: actor 2, face 0, no choices.
            p.Actor = 2; p.Face = 0; p.Text = ""; p.Choices = new string[0];
            int n = s.StoryNode, starter = s.StoryStarter;
            if (n < 3)
            {
                // Nodes 0..2 alternate speakers from the starter, so node 1 is always the other
                // character.
                p.Actor = n % 2 == 0 ? starter : 1 - starter;
                if (starter == 0) p.Text = n == 0 ? "I found the last cushion. It is really soft." :
                    n == 1 ? "Then it deserves a very thoughtful home." : "Will you help me pick, Ravi?";
                else p.Text = n == 0 ? "There is one cushion left. I think it needs company." :
                    n == 1 ? "Is it already reserved?" : "Maybe. Would you help me decide, Felix?";
                p.Face = n == 1 ? 1 : 0;
            }
            else if (n == 3) { p.Text = "Who should get the last cushion?"; p.Choices = new[] { "Give it to Felix", "Give it to Ravi", "Make it their shared cushion" }; }
            else if (n == 4)
            {
                // Node 4 is spoken by whoever got the cushion, Felix for the shared choice; node 5
                // by the other.
                p.Actor = s.StorySeat == 1 ? 1 : 0; p.Face = 3;
                p.Text = s.StorySeat == 0 ? "For me? Then I am saving the space beside it for Ravi." :
                    s.StorySeat == 1 ? "For me? Then Felix gets the place beside me." : "We can share. I can scoot over a little.";
            }
            else if (n == 5)
            {
                p.Actor = s.StorySeat != 1 ? 1 : 0; p.Face = 1;
                p.Text = s.StorySeat == 0 ? "I accept. A very exclusive invitation." :
                    s.StorySeat == 1 ? "I was hoping you would say that." : "A sensible arrangement. I get you as my neighbor.";
            }
            else if (n == 6) p.Text = "They settle in. The cushion is small; the room already feels a little more theirs.";
            else if (n == 7) { p.Text = "What should they do with their little moment?"; p.Choices = new[] { "Share cookies", "Say one kind thing about each other" }; }
            else if (n >= 8 && n <= 11)
            {
                // Nodes 8..11 alternate speakers from the starter and follow the plan chosen on
                // node 7. Example: starter 1 and node 9 give half 1, actor 0.
                int half = n - 8; p.Actor = (half + starter) % 2; p.Face = n == 10 ? 3 : 1;
                if (s.StoryPlan == 0) p.Text = starter == 0 ?
                    (half == 0 ? "I brought two cookies. That counts as planning ahead." : half == 1 ? "An excellent plan. I brought the napkin." : half == 2 ? "I saved you the bigger half again." : "Then I will save this moment in my memory.") :
                    (half == 0 ? "Two cookies, one cushion. I see no problem here." : half == 1 ? "I see a crumb situation in our future." : half == 2 ? "Then we will face it together, very bravely." : "Deal. But I get to keep the napkin.");
                else p.Text = starter == 0 ?
                    (half == 0 ? "You notice the little things, Ravi. Even when I do not say them." : half == 1 ? "You make ordinary places feel safe, Felix." : half == 2 ? "That is a really nice thing to say. I might need a second." : "Take your time. I am staying right here.") :
                    (half == 0 ? "Felix, you make it easy to be myself." : half == 1 ? "You do that for me too. Even on my quiet days." : half == 2 ? "Then we can have quiet days together." : "With this cushion. That part is very important.");
            }
            else if (n == 12) { p.Actor = 1 - starter; p.Face = 1; p.Text = s.StorySeat == 2 ? "We should keep it. A cushion for both of us." : "We should keep it. And always leave a little room for each other."; }
            else if (n == 13) { p.Actor = starter; p.Face = 1; p.Text = "I would like that. A little place for two."; }
            else p.Text = "Keep this memory? The star cushion will appear beside their beanbag. Replays keep your first choices and give no currency.";
            return p;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalveRia
{
    /// <summary>
    /// Actor 0 is Felix and 1 is Ravi. Reply is spoken by the other one, and is empty for none.
    /// </summary>
    internal sealed class ChatterLine { internal int Id, Actor; internal string Topic, Text, Reply; }

    /// <summary>
    /// Idle lines from the chatter file. Book ids stay below 1000; memories use 1000 + memory,
    /// Candlelit lines 2000 + mood * 2 + actor, clues 3000 + clue and holidays 4000 and up.
    /// </summary>
    internal sealed class ChatterBook
    {
        internal readonly List<ChatterLine> Lines = new List<ChatterLine>();
        internal ChatterBook(string path)
        {
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) document.Load(reader);
            var ids = new HashSet<int>();
            foreach (XmlElement element in document.SelectNodes("/chatter/line"))
            {
                int id; string who = element.GetAttribute("who"), topic = element.GetAttribute("topic");
                if (!int.TryParse(element.GetAttribute("id"), out id) || id < 0 || id >= 1000 || !ids.Add(id)) throw new InvalidOperationException("Check the chatter line IDs.");
                if ((who != "felix" && who != "ravi") || !ChatterRules.Known(topic) || element.InnerText.Trim().Length == 0) throw new InvalidOperationException("Chatter line " + id + " needs a speaker, a known topic and words.");
                Lines.Add(new ChatterLine { Id = id, Actor = who == "felix" ? 0 : 1, Topic = topic, Text = element.InnerText.Trim(), Reply = element.GetAttribute("reply").Trim() });
            }
            if (Lines.Count == 0) throw new InvalidOperationException("The chatter file has no lines.");
        }
    }

    internal static class ChatterRules
    {
        private static readonly string[] Hours = { "any", "together", "morning", "afternoon", "evening", "night" };
        /// <summary>
        /// A weather topic fits only while Appearance.Weather() gives its index (WeatherRules.Names).
        /// </summary>
        private static readonly string[] Weather = { "sun", "rain", "snow", "storm", "cloud", "clear-night", "fog", "cold" };
        internal static bool Known(string topic) { return Array.IndexOf(Hours, topic) >= 0 || Array.IndexOf(Weather, topic) >= 0; }
        /// <summary>
        /// Morning is 6 to 11, afternoon 12 to 17, evening 18 to 21 and night 22 to 5.
        /// </summary>
        private static bool Fits(string topic, int hour, int weather, bool together)
        {
            int w = Array.IndexOf(Weather, topic);
            if (w >= 0) return w == weather;
            switch (topic)
            {
                case "together": return together;
                case "morning": return hour >= 6 && hour < 12;
                case "afternoon": return hour >= 12 && hour < 18;
                case "evening": return hour >= 18 && hour < 22;
                case "night": return hour >= 22 || hour < 6;
                default: return true;
            }
        }
        internal static ChatterLine Pick(IList<ChatterLine> lines, int starter, int hour, int weather, bool together, int roll, int last)
        {
            var fit = new List<ChatterLine>();
            foreach (ChatterLine line in lines) if (line.Actor == starter && line.Id != last && Fits(line.Topic, hour, weather, together)) fit.Add(line);
            return fit.Count == 0 ? null : fit[(int)((uint)roll % (uint)fit.Count)];
        }
        /// <summary>
        /// The other one answers with their own words about the same memory.
        /// </summary>
        internal static ChatterLine Remember(LifeState life, int starter, int roll, int last)
        {
            int memory = HomeLifeRules.RecallId(life, roll, last);
            if (memory < 0) return null;
            return new ChatterLine { Id = 1000 + memory, Actor = starter, Topic = "memory", Text = HomeLifeRules.RecallText(life, memory, starter), Reply = HomeLifeRules.RecallText(life, memory, 1 - starter) };
        }
        /// <summary>
        /// Offers the line of the chosen Halloween mood and the default one, skipping last. Ravi
        /// answers when Felix opens, since Ravi's line is written as the reply.
        /// </summary>
        internal static ChatterLine Candlelit(LifeState life, int starter, int roll, int last)
        {
            if (!life.HalloweenEnabled) return null;
            var moods = new List<int>();
            foreach (int mood in life.EventMood == 0 ? new[] { 0 } : new[] { life.EventMood, 0 }) if (2000 + mood * 2 + starter != last) moods.Add(mood);
            if (moods.Count == 0) return null;
            int chosen = moods[(int)((uint)roll % (uint)moods.Count)];
            return new ChatterLine { Id = 2000 + chosen * 2 + starter, Actor = starter, Topic = "candlelit", Text = FestivalRules.IdleLine(starter, chosen), Reply = starter == 0 ? FestivalRules.IdleLine(1, chosen) : "" };
        }
        /// <summary>
        /// Whole seconds within the pace's range: 18–35, 34–59 or 70–110, both ends included.
        /// </summary>
        internal static double Delay(int pace, int roll)
        {
            int[] low = { 18, 34, 70 }, high = { 35, 59, 110 };
            pace = Math.Max(0, Math.Min(2, pace));
            return low[pace] + (uint)roll % (uint)(high[pace] - low[pace] + 1);
        }
    }

    /// <summary>
    /// Gives first, then alternates between 0 and 1.
    /// </summary>
    internal sealed class ConversationTurns
    {
        private int next;
        internal ConversationTurns(int first) { next = first == 0 ? 0 : 1; }
        internal int Next() { int turn = next; next = 1 - next; return turn; }
    }
}

using System.Collections.Generic;

namespace ZalveRia
{
    internal sealed class MomentLine { internal string Who, Text; }

    /// <summary>
    /// Scenes holds the dialogue, and each array in it is one scene's lines in order.
    /// </summary>
    internal sealed class Moment
    {
        internal int Id;
        internal string Label;
        internal string Effect;
        internal Mood Mood;
        internal double Duration;
        internal bool Close;
        internal readonly List<MomentLine[]> Scenes = new List<MomentLine[]>();
    }
}

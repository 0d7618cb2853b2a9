namespace ZalveRia {
/// <summary>
/// The pair's settings in pair.xml. Defaults are a first start: both wander, meet, speak and react,
/// at the cozy size and pace, with no following.
/// </summary>
public sealed class PairSettings {
    public int Size = 1, Follow, Pace = 1, HolidaySeason;
    public bool Wander = true, Moments = true, Speech = true, Effects = true, Names = true, OnTop = true, Reactions = true, HolidayScarves, Positioned;
    public string[] MutedApps = new string[0];
    public string FelixOutfit = "classic", RaviOutfit = "classic", FelixAccessory = "none", RaviAccessory = "none";
    public double FelixX, FelixY, RaviX, RaviY;
}
}

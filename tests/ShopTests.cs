using Xunit;

namespace ZalveRia.Tests {
public class ShopTests {
    // Shop: an outfit dearer than the balance can't be bought; once the wallet covers it, Buy + wear
    // charges it and Felix wears it, saved in pair.xml.
    [Fact]
    public void OutfitBeyondTheBalanceIsRefusedAndABoughtOneIsWornAndSaved() {
        bool overview;
        using (PairContext pair = PairContextTests.Start(new PairSettings(), out overview))
        using (ShopPanel panel = new ShopPanel(pair)) {
            panel.Show();
            Assert.Equal(0, pair.Economy.Snapshot().Balance);
            Assert.Null(PairContextTests.Find(panel, t => t == "Buy + wear · 60 Coins"));
            Assert.Throws<System.InvalidOperationException>(() => pair.PurchaseAndWear(0, 60, 0, "rain", "none"));
            Assert.Equal("classic", Storage.Read<PairSettings>(Paths.Config("pair.xml")).FelixOutfit);
            string token = pair.Economy.Owner.Setup("246810");
            pair.Economy.Configure(token, "Coins", 2, 20, 1023, true, 100, false);
            PairContextTests.Find(panel, t => t == "Shop").PerformClick();
            PairContextTests.Find(panel, t => t == "Buy + wear · 60 Coins").PerformClick();
            Assert.Equal(40, pair.Economy.Snapshot().Balance);
            Assert.True(ClosetRules.Owns(pair.Economy.Snapshot(), 0));
            PairSettings saved = Storage.Read<PairSettings>(Paths.Config("pair.xml"));
            Assert.Equal(new[] { "rain", "classic" }, new[] { saved.FelixOutfit, saved.RaviOutfit });
        }
    }

    // Scrapbook: the matching-looks page is collected (and dated) once both wear the same outfit;
    // one buddy alone in it, or both back in the starting classic, does not count.
    [Fact]
    public void MatchingOutfitsCollectTheScrapbookPage() {
        bool overview;
        using (PairContext pair = PairContextTests.Start(new PairSettings(), out overview)) {
            pair.Wear(pair.Felix, "cozy"); pair.Wear(pair.Felix, "classic");
            using (ScrapbookPanel panel = new ScrapbookPanel(pair)) {
                panel.Show();
                Assert.True(PairContextTests.Shows(panel, "0 / 8 little memories"));
                Assert.True(PairContextTests.Shows(panel, pair.Shop.Memories[5].Condition));
            }
            pair.Wear(pair.Felix, "cozy"); pair.Wear(pair.Ravi, "cozy");
            Assert.Equal(EconomyStore.Today, new EconomyStore().Snapshot().MemoryDays[5]);
            using (ScrapbookPanel panel = new ScrapbookPanel(pair)) {
                panel.Show();
                Assert.True(PairContextTests.Shows(panel, "1 / 8 little memories"));
                Assert.True(PairContextTests.Shows(panel, "Felix: “We match! Everyone will know.”\r\nRavi: “That was the idea. :3”"));
                Assert.True(PairContextTests.Shows(panel, "Recorded " + EconomyStore.Today));
            }
        }
    }
}
}

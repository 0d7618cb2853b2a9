using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRia.Tests {
public class PairContextTests {
    [Fact]
    public void StartsBothBuddiesInTheirSavedOutfitsWithTheirMenu() {
        if (System.IO.Directory.Exists(Paths.Data)) System.IO.Directory.Delete(Paths.Data, true);
        Storage.Write(Paths.Config("pair.xml"), new PairSettings { FelixOutfit = "cozy", RaviOutfit = "cloud" });
        Appearance.Initialize(); CozyExtras.Initialize();
        int last = 0;
        using (PairContext pair = new PairContext((amount, text) => last = amount)) {
            Assert.Equal(100, last);
            Assert.True(pair.Felix.Visible && pair.Ravi.Visible);
            Assert.Equal("cozy", pair.OutfitFor(pair.Felix));
            Assert.Equal("cloud", pair.OutfitFor(pair.Ravi));
            string[] items = pair.MenuFor(pair.Felix).Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
            Assert.Contains("Pet Felix", items);
            Assert.Contains("Quit Felix + Ravi", items);
            // The Overview opens by itself once messages run; a timer closes it again.
            OverviewPanel shown = null;
            using (Timer close = new Timer { Interval = 300 }) {
                close.Tick += delegate { shown = Application.OpenForms.OfType<OverviewPanel>().FirstOrDefault(); if (shown != null) shown.Close(); };
                close.Start();
                Application.DoEvents();
            }
            Assert.NotNull(shown);
        }
    }
}
}

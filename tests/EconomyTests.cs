using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalveRia.Tests {
[Collection("EconomyStore")]
public class EconomyTests {
    // A claim's day is the local calendar day (EconomyStore.Today, from DateTime.Today); a run that
    // starts in the last minute before local midnight waits for the new day, so both claims share one.
    static void AwayFromMidnight() {
        TimeSpan left = DateTime.Today.AddDays(1) - DateTime.Now;
        if (left < TimeSpan.FromMinutes(1)) System.Threading.Thread.Sleep(left + TimeSpan.FromSeconds(1));
    }

    // The panels answer with a MessageBox, which is closed by this timer while it runs; returns the captions seen.
    static string[] ClosingMessages(Action action) {
        var captions = new System.Collections.Generic.List<string>();
        using (Timer close = new Timer { Interval = 200 }) {
            close.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray()) { captions.Add(f.Text); f.Close(); } };
            close.Start();
            action();
        }
        return captions.ToArray();
    }

    // Job 1: the wallet's daily claim pays once a day; an owner, unlocked by PIN, changes the amount
    // and allows another claim, which then pays the new amount.
    [Fact]
    public void DailyRewardPaysOnceAndPaysTheOwnersNewAmount() {
        AwayFromMidnight();
        bool overview;
        using (PairContext pair = PairContextTests.Start(new PairSettings(), out overview)) {
            using (WalletPanel wallet = new WalletPanel(pair)) {
                wallet.Show();
                PairContextTests.Find(wallet, t => t == "Claim +20 Coins").PerformClick();
                Assert.Equal(20, pair.Economy.Snapshot().Balance);
                Assert.Null(PairContextTests.Find(wallet, t => t.StartsWith("Claim +")));
                Assert.Equal(-1, pair.Economy.Claim());
                Assert.Equal(EconomyStore.Today, new EconomyStore().Snapshot().LastClaimDay);
            }
            pair.Economy.Owner.Setup("246810");
            pair.Economy.Owner.Lock();
            string token = pair.Economy.Owner.Unlock("246810");
            using (OwnerPanel owner = new OwnerPanel(pair, token)) {
                owner.Show();
                Control[] all = PairContextTests.Descendants(owner);
                Label daily = all.OfType<Label>().First(l => l.Text == "Daily reward amount");
                TableLayoutPanel table = (TableLayoutPanel)daily.Parent;
                ((NumericUpDown)table.GetControlFromPosition(1, table.GetRow(daily))).Value = 35;
                all.OfType<CheckBox>().First(c => c.Text == "Allow another daily claim").Checked = true;
                PairContextTests.Find(owner, t => t == "Save + lock").PerformClick();
            }
            using (WalletPanel wallet = new WalletPanel(pair)) {
                wallet.Show();
                PairContextTests.Find(wallet, t => t == "Claim +35 Coins").PerformClick();
                Assert.Equal(55, pair.Economy.Snapshot().Balance);
                Assert.Null(PairContextTests.Find(wallet, t => t.StartsWith("Claim +")));
            }
        }
    }

    // Job 4: the Halloween theme switch is saved, the daily Candy pays once, and a costume dearer
    // than the Candy balance is refused until arcade Candy makes it affordable, then bought and worn.
    [Fact]
    public void HalloweenThemeDailyCandyAndACostumeBoughtOnceAffordable() {
        AwayFromMidnight();
        bool overview;
        using (PairContext pair = PairContextTests.Start(new PairSettings(), out overview))
        using (HalloweenPanel panel = new HalloweenPanel(pair)) {
            panel.Show();
            Control[] all = PairContextTests.Descendants(panel);
            all.OfType<CheckBox>().First(c => c.Text.StartsWith("Halloween theme")).Checked = true;
            Assert.True(new EconomyStore().Snapshot().Life.HalloweenEnabled);
            Assert.True(SoftTheme.Halloween);
            ClosingMessages(() => PairContextTests.Find(panel, t => t == "Claim daily +5 Candy").PerformClick());
            Assert.Equal(5, pair.Economy.Snapshot().Life.Candy);
            Assert.True(PairContextTests.Shows(panel, "Daily candy claimed"));
            Assert.Equal(-1, pair.Economy.ClaimCandy());
            // Little Ghost Cape (slot 3) costs 12 Candy.
            all.OfType<ComboBox>().First(c => c.Items.Contains("Little Ghost Cape")).SelectedIndex = 3;
            Button buy = PairContextTests.Find(panel, t => t == "Unlock + wear");
            Assert.Equal(new[] { "Costume collection" }, ClosingMessages(() => buy.PerformClick()));
            LifeState life = pair.Economy.Snapshot().Life;
            Assert.Equal(5, life.Candy); Assert.Equal(0, life.FelixCostume); Assert.Equal(0, life.EventOwned & 8);
            Assert.Equal(9, pair.Economy.CompleteGame(Guid.NewGuid().ToString("N"), 1, 100));
            Assert.Empty(ClosingMessages(() => buy.PerformClick()));
            life = new EconomyStore().Snapshot().Life;
            Assert.Equal(2, life.Candy); Assert.Equal(3, life.FelixCostume); Assert.Equal(8, life.EventOwned & 8);
            Assert.Equal(3, pair.State.Life.FelixCostume);
            Assert.True(PairContextTests.Shows(panel, "Wear this costume"));
        }
    }
}
}

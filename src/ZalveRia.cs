/*
 * Collects and verifies a device owner PIN, shows an owner settings form, and maps wardrobe keys
 * to sprite asset paths. The PIN prompt runs setup, change or unlock on a pool thread and marshals
 * the outcome back to the dialog. The settings form needs an unlocked session token. It seeds its
 * controls from one economy snapshot and writes every value back in a single ConfigureAll call.
 * Every way of closing the form locks owner access again. Outfit and accessory keys are checked
 * against fixed lists and fall back to defaults before asset paths are built.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZalveRia {
  internal static class OwnerPinPrompt {
    /// <summary>
    /// A non-empty changeToken selects change mode and wins over setup. Otherwise an unconfigured
    /// auth selects setup, and anything else is an unlock. Returns the string from Setup or Unlock,
    /// "changed" after a change, or null when the dialog closes without success.
    /// </summary>
    internal static string Ask(IWin32Window parent, OwnerAuth auth, string changeToken) {
      bool change = !String.IsNullOrEmpty(changeToken);
      bool setup = !auth.Configured;
      string result = null;
      var dialog = new Form {
        Text = change ? "Change owner PIN" : (setup ? "Set your owner PIN" : "Unlock owner controls"),
        Font = new Font("Tahoma", 10f), BackColor = Color.FromArgb(248,242,251),
        StartPosition = FormStartPosition.CenterParent,
        ClientSize = new Size(430, (setup || change) ? 300 : 260),
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox = false, MinimizeBox = false, TopMost = true, ShowIcon = false
      };
      try {
        var copy = new Label {
          Text = setup ? "Choose a PIN with 6–12 digits. This protects owner controls on this device."
            : (change ? "Choose your new PIN (6–12 digits)." : "Enter the owner PIN for this device.") ,
          Left = 22, Top = 18, Width = 382, Height = 44
        };
        dialog.Controls.Add(copy);
        var pin = new TextBox { Left = 22, Top = 70, Width = 382, UseSystemPasswordChar = true, MaxLength = 12 };
        dialog.Controls.Add(pin);
        var confirm = new TextBox { Left = 22, Top = 110, Width = 382, UseSystemPasswordChar = true, MaxLength = 12, Visible = setup || change };
        dialog.Controls.Add(confirm);
        // In unlock mode the message moves up to Top 112, taking the slot of the hidden confirm
        // field.
        var message = new Label { Left = 22, Top = (setup || change) ? 151 : 112, Width = 382, Height = 55,
          Text = (setup || change) ? "Repeat the PIN in the second field." : "" };
        dialog.Controls.Add(message);
        var ok = new Button { Text = (setup || change) ? "Set PIN" : "Unlock", Left = 226, Top = dialog.ClientSize.Height - 64, Width = 178, Height = 37 };
        // Only Cancel carries a DialogResult. OK closes the dialog solely through its click
        // handler once the worker succeeds.
        var cancel = new Button { Text = "Cancel", Left = 22, Top = dialog.ClientSize.Height - 64, Width = 178, Height = 37, DialogResult = DialogResult.Cancel };
        dialog.Controls.Add(ok); dialog.Controls.Add(cancel);
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        bool busy = false;
        // While a request is pending, every close is refused: the Cancel button, Escape and the
        // title-bar close box. This keeps the dialog alive for the worker's BeginInvoke callback.
        dialog.FormClosing += delegate (object sender, FormClosingEventArgs e) {
          if (busy) e.Cancel = true;
        };
        ok.Click += delegate {
          string value = pin.Text;
          // Format is checked on the UI thread before any auth call, so a bad PIN never reaches
          // the worker.
          if (!OwnerAuth.ValidPin(value)) { message.Text = "Use a PIN with 6–12 digits."; return; }
          if ((setup || change) && value != confirm.Text) { message.Text = "The two PINs don't match."; return; }
          busy = true;
          ok.Enabled = cancel.Enabled = pin.Enabled = confirm.Enabled = false;
          message.Text = (setup || change) ? "Protecting your PIN..." : "Unlocking...";
          // The auth call runs off the UI thread so the dialog keeps painting. Only the captured
          // value and the mode flags are read here.
          ThreadPool.QueueUserWorkItem(delegate (object worker) {
            string answer = null;
            string error = null;
            try {
              if (change) { auth.Change(changeToken, value); answer = "changed"; }
              else answer = setup ? auth.Setup(value) : auth.Unlock(value);
            } catch (Exception e) { error = e.Message; }
            try {
              // Controls may only be touched on the UI thread, so the outcome is posted back to
              // the dialog.
              dialog.BeginInvoke(new Action(delegate {
                busy = false;
                if (error == null) {
                  // result is a captured local that Ask returns once ShowDialog comes back with
                  // OK.
                  result = answer; dialog.DialogResult = DialogResult.OK; dialog.Close();
                } else {
                  message.Text = error;
                  ok.Enabled = cancel.Enabled = pin.Enabled = confirm.Enabled = true;
                  // After a failure both fields are emptied and focus returns to the first one for
                  // another try.
                  pin.Clear(); confirm.Clear(); pin.Focus();
                }
              }));
            } catch (InvalidOperationException) {
              auth.Lock();
            }
          });
        };
        // Cancel locks in setup and unlock mode. In change mode the caller's already unlocked
        // session is left as it was.
        if (dialog.ShowDialog(parent) != DialogResult.OK) {
          if (!change) auth.Lock(); return null;
        }
        return result;
      } finally { dialog.Dispose(); }
    }
  }

  internal sealed class OwnerPanel : Form {
    private readonly PairContext pair;
    private readonly string token;

    /// <summary>
    /// Minimum and Maximum are assigned before Value, in initializer order. The seeded value must
    /// still lie within 0..maximum, because NumericUpDown rejects an out-of-range Value.
    /// </summary>
    private static NumericUpDown Number(long value, long maximum) {
      return new NumericUpDown { Minimum = 0, Maximum = maximum, Value = value, ThousandsSeparator = true, Width = 220 };
    }
    private static void Row(TableLayoutPanel table, string title, Control input) {
      // The post-increment returns the old count as the new row index. The first call fills row 0
      // and leaves RowCount at 1.
      int row = table.RowCount++;
      table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      table.Controls.Add(new Label { Text = title, AutoSize = true, MaximumSize = new Size(245,0),
        Padding = new Padding(0,8,0,5) }, 0, row);
      input.Dock = DockStyle.Fill; input.Margin = new Padding(4,5,4,5);
      table.Controls.Add(input, 1, row);
    }
    internal OwnerPanel(PairContext context, string session) {
      pair = context; token = session;
      // The session token is checked before any economy state is read.
      pair.Economy.Owner.Require(token);
      // The snapshot only seeds the controls. Nothing is written until Save is clicked.
      EconomyState s = pair.Economy.Snapshot();
      Text = "Owner controls · unlocked";
      Font = new Font("Tahoma", 10f); BackColor = Color.FromArgb(248,242,251);
      ForeColor = Color.FromArgb(77,55,94); StartPosition = FormStartPosition.CenterParent;
      Size = new Size(590, 720); MinimumSize = new Size(530, 590); TopMost = true; ShowIcon = false;
      var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18) };
      // An auto-sized, top-docked table inside the AutoScroll panel lets the panel scroll as rows
      // are added.
      var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 0 };
      table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
      table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
      scroll.Controls.Add(table);
      Controls.Add(scroll);
      var currency = new TextBox { Text = s.Currency, MaxLength = 24 };
      var interaction = Number(s.InteractionReward, 1000000);
      var daily = Number(s.DailyReward, 1000000);
      var balance = Number(s.Balance, EconomyLedger.Limit);
      var dailyEnabled = new CheckBox { Text="Enabled", Checked=s.DailyEnabled, AutoSize=true };
      Row(table, "Currency name", currency);
      Row(table, "Per completed interaction", interaction);
      Row(table, "Daily reward amount", daily);
      Row(table, "Daily rewards", dailyEnabled);
      Row(table, "Set wallet balance", balance);
      var activities = new CheckBox[10];
      for (int i = 0; i < activities.Length; i++) {
        // Bit i of RewardedMoments drives activity i. For example, a mask of 5 (binary 101) checks
        // activities 0 and 2. The labels come from pair.Book.Items, so at least ten items are
        // expected.
        activities[i] = new CheckBox { Text="Earns currency", Checked=(s.RewardedMoments & (1 << i)) != 0, AutoSize=true };
        Row(table, pair.Book.Items[i].Label, activities[i]);
      }
      var prices = new NumericUpDown[6];
      var available = new CheckBox[6];
      var grants = new CheckBox[6];
      Row(table, "Shop prices + shared unlocks", new Label { Text="Unavailable items are hidden from the shop. Owned pieces stay in the closet.", AutoSize=true });
      for (int i = 0; i < 6; i++) {
        prices[i] = Number(s.ShopPrices[i], 1000000);
        available[i] = new CheckBox { Text="Available in shop", Checked=(s.ShopAvailable & (1 << i)) != 0, AutoSize=true };
        // Items that are already owned stay checked and disabled. Their bit therefore stays set in
        // the unlocks mask on save.
        bool owned = ClosetRules.Owns(s, i);
        grants[i] = new CheckBox { Text = owned ? "Already unlocked for both" : "Unlock free for both", Checked=owned,
          Enabled=(!owned), AutoSize=true };
        var panel = new FlowLayoutPanel { AutoSize=true, FlowDirection=FlowDirection.TopDown, WrapContents=false };
        panel.Controls.Add(prices[i]); panel.Controls.Add(available[i]); panel.Controls.Add(grants[i]);
        Row(table, pair.Shop.Items[i].Label + " price (0–1,000,000)", panel);
      }
      var homePrices = new NumericUpDown[4];
      var homeAvailable = new CheckBox[4];
      var homeGrants = new CheckBox[4];
      Row(table, "Home corner catalog", new Label { Text="The rug starts free. Owned furniture stays usable when unavailable.", AutoSize=true });
      for (int i = 0; i < 4; i++) {
        homePrices[i] = Number(s.Life.HomePrices[i], 1000000);
        homeAvailable[i] = new CheckBox { Text="Available in home shop", Checked=(s.Life.HomeAvailable & (1 << i)) != 0, AutoSize=true };
        // Home ownership is read straight from the HomeOwned bits, not through ClosetRules.
        bool owned = (s.Life.HomeOwned & (1 << i)) != 0;
        homeGrants[i] = new CheckBox { Text = owned ? "Already unlocked" : "Unlock free", Checked=owned, Enabled=!owned, AutoSize=true };
        var panel = new FlowLayoutPanel { AutoSize=true, FlowDirection=FlowDirection.TopDown, WrapContents=false };
        panel.Controls.Add(homePrices[i]); panel.Controls.Add(homeAvailable[i]); panel.Controls.Add(homeGrants[i]);
        Row(table, LifeRules.HomeNames[i] + " price", panel);
      }
      var reset = new CheckBox { Text = "Allow another daily claim", AutoSize=true };
      Row(table, "Creator override", reset);
      var save = new Button { Text="Save + lock", Height=42, BackColor=Color.White, FlatStyle=FlatStyle.Flat };
      Row(table, "Apply owner settings", save);
      // Masks are rebuilt from the checkboxes using the same bit positions they were read from.
      // Casting the prices to int is in range because each is capped at 1,000,000.
      save.Click += delegate {
        try {
          int mask = 0;
          for (int i = 0; i < activities.Length; i++) if (activities[i].Checked) mask |= 1 << i;
          int availability = 0, unlocks = 0;
          int[] values = new int[6];
          for (int i = 0; i < 6; i++) {
            values[i] = (int)prices[i].Value;
            if (available[i].Checked) availability |= 1 << i;
            if (grants[i].Checked) unlocks |= 1 << i;
          }
          int[] homeValues=new int[4]; int homeAvail=0, homeGive=0;
          for (int i=0;i<4;i++) {
            homeValues[i]=(int)homePrices[i].Value; if(homeAvailable[i].Checked) homeAvail|=1<<i; if(homeGrants[i].Checked) homeGive|=1<<i;
          }
          // A single call applies every field under the session token. The balance is passed as a
          // long, up to EconomyLedger.Limit.
          pair.Economy.ConfigureAll(token, currency.Text, (int)interaction.Value, (int)daily.Value,
            mask, dailyEnabled.Checked, (long)balance.Value, reset.Checked, values, availability, unlocks,
            homeValues, homeAvail, homeGive);
          pair.RefreshLife();
          // Closing raises FormClosed, which locks owner access.
          Close();
        } catch (UnauthorizedAccessException ex) {
          MessageBox.Show(ex.Message, "Owner controls"); Close();
        } catch (Exception ex) { MessageBox.Show(ex.Message, "Owner controls"); }
      };
      var changePin = new Button { Text="Change PIN", Height=38, BackColor=Color.White, FlatStyle=FlatStyle.Flat };
      Row(table, "Owner PIN", changePin);
      changePin.Click += delegate {
        // A successful change closes the panel, and closing it locks. The next unlock therefore
        // needs the new PIN.
        string changed = OwnerPinPrompt.Ask(this, pair.Economy.Owner, token);
        if (changed != null) Close();
      };
      Row(table, "Local owner controls", new Label { Text="Closing this panel locks it. Each device has its own owner PIN and wallet.", AutoSize=true, MaximumSize=new Size(250,0) });
      // Every close path, including Save and the title bar, ends by locking.
      FormClosed += delegate { pair.Economy.Owner.Lock(); };
      // Runs on Shown because Handle must exist by then.
      Shown += delegate { Native.StyleWindow(Handle); };
    }
  }

  /// <summary>
  /// Keys and Labels are parallel seven-entry lists. AllKeys is the wider ten-key set that
  /// Normalize accepts.
  /// </summary>
  internal static class Wardrobe {
    internal static readonly string[] Keys = new[] { "classic", "cozy", "cloud", "checkered", "overalls", "cape", "varsity" };
    internal static readonly string[] Labels = new[] { "Classic", "Cozy Knit", "Cloud Pajamas",
      "Checkered Pajamas", "Little Overalls", "Rain Cape", "Retro Varsity" };
    internal static readonly string[] AllKeys = new[]{"classic","cozy","cloud","rain","hoodie","starry","checkered","overalls","cape","varsity"};
    internal static readonly string[] FreeAccessories = new[]{"bow","headphones","glasses","flower","mothpin","key"};
    internal static readonly string[] AccessoryLabels = new[]{"Ribbon Bow","Cozy Headphones","Round Glasses","Daisy Clip","Gold Moth Pin","Old Key Pendant"};
    /// <summary>
    /// Unknown keys and null both fall back to "classic", since IndexOf returns -1 for them.
    /// </summary>
    internal static string Normalize(string key) { return Array.IndexOf(AllKeys, key) < 0 ? "classic" : key; }
    internal static string Accessory(string key) {
      // Only scarf, bag, starclip and the free accessories pass. Anything else becomes "none",
      // which yields paths under accessories/none/.
      return key=="scarf"||key=="bag"||key=="starclip"||Array.IndexOf(FreeAccessories,key) >= 0 ? key : "none";
    }
    /// <summary>
    /// id indexes FestivalRules.CostumeKeys directly to choose the costume folder.
    /// </summary>
    internal static string CostumeAtlas(string who,int id){return Paths.Asset("halloween/costumes/"+FestivalRules.CostumeKeys[id]+"/"+who+"-sprites.png");}
    internal static string AccessoryAtlas(string who,string key){return Paths.Asset("accessories/"+Accessory(key)+"/"+who+"-sprites.png");}
    internal static string AccessoryPreview(string who,string key){return Paths.Asset("accessories/"+Accessory(key)+"/"+who+"-preview.png");}
    /// <summary>
    /// "classic" maps to a file at the asset root. For example, Atlas("x", "rain") gives
    /// outfits/rain/x-sprites.png, while an unknown key gives x-sprites.png.
    /// </summary>
    internal static string Atlas(string who, string key) {
      key = Normalize(key);
      return Paths.Asset(key == "classic" ? who + "-sprites.png" : "outfits/" + key + "/" + who + "-sprites.png");
    }
    internal static string Preview(string who, string key) {
      key = Normalize(key);
      // The classic preview reuses the idle image rather than a preview file.
      return Paths.Asset(key == "classic" ? who + "-idle.png" : "outfits/" + key + "/" + who + "-preview.png");
    }
  }
}

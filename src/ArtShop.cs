/*
 * Three top-most windows share one economy: a shop and closet where a companion tries on, buys and
 * wears pieces, a scrapbook of collected memories, and a wallet with a daily reward. The shop and
 * wallet take a fresh snapshot from pair.Economy on every refresh, while the scrapbook reads one
 * snapshot when it is built. Changes go through pair or pair.Economy, and then the view rebuilds
 * from a new snapshot. Owner controls follow one sequence: ask for a PIN, show OwnerPanel modally,
 * lock the owner, then refresh.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ZalveRia
{
    /// <summary>
    /// Shop and closet window; the left column picks a companion, a mode and an item, and the right
    /// column shows a live try-on with a single wear or buy button.
    /// </summary>
    internal sealed class ShopPanel : Form
    {
        private readonly PairContext pair;
        private readonly ListBox list;
        private readonly ComboBox character;
        private readonly PictureBox preview;
        private readonly Label balance, description, status;
        private readonly OverviewButton wear, shop, closet;
        /// <summary>
        /// True while BuildList refills the list, so SelectedIndexChanged does not run
        /// UpdatePreview against a half-built list; BuildList calls it once at the end instead.
        /// </summary>
        private bool loading;
        /// <summary>
        /// 0 lists shop items whose availability bit is set; 1 lists free pieces plus owned shop
        /// items.
        /// </summary>
        private int mode;
        /// <summary>
        /// displayedPrice, outfit and accessory are written by UpdatePreview and read by Wear, so
        /// Wear acts on exactly the look and price last shown; UpdatePreview must run before Wear.
        /// </summary>
        private int displayedPrice;
        private string outfit, accessory;
        /// <summary>
        /// Set true only by the back button before closing; any other way of closing leaves it
        /// false.
        /// </summary>
        internal bool ReturnToPair;

        private readonly Color ink = SoftTheme.Ink, muted = SoftTheme.Muted, accent = SoftTheme.Accent;

        internal ShopPanel(PairContext context)
        {
            pair = context;
            Text = "Shop + shared closet · 2.1.0"; Font = new Font("Tahoma", 10); ForeColor = ink;
            BackColor = Color.FromArgb(247, 245, 250); ClientSize = new Size(830, 650); MinimumSize = new Size(700, 580);
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent; TopMost = true; ShowIcon = false;

            Label title = Label("A little something for both of them.", 19, true);
            title.Dock = DockStyle.Top; title.Height = 64; title.AutoSize = false; title.Padding = new Padding(22, 16, 22, 0);
            Controls.Add(title);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(22, 8, 22, 8) };
            // Reveals the pair before the form closes, then marks the return so the caller can
            // tell it apart from a plain close.
            OverviewButton finished = Button("Back to the pair", true, delegate { ReturnToPair = true; pair.Reveal(); Close(); });
            finished.Dock = DockStyle.Right; finished.Width = 180;
            bottom.Controls.Add(finished);
            Label safety = Label("New free pieces: Your closet. One unlock, both companions.", 9, false);
            safety.Dock = DockStyle.Fill; safety.AutoSize = false; safety.TextAlign = ContentAlignment.MiddleLeft;
            // BringToFront makes the Fill label dock last, so it takes only the space left beside
            // the right-docked button.
            bottom.Controls.Add(safety); safety.BringToFront(); Controls.Add(bottom);

            TableLayoutPanel workspace = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 0, 22, 10), ColumnCount = 2, RowCount = 1 };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43)); workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57));
            // Brought to front so it fills the area between the top title and the bottom bar
            // instead of sitting under them.
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); Controls.Add(workspace); workspace.BringToFront();

            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0, 0, 15, 0) };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 41)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            workspace.Controls.Add(left, 0, 0);

            character = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 0, 4) };
            // The index is set before the handler is attached, so no preview runs while later
            // controls are still unbuilt.
            character.Items.AddRange(new object[] { "Try on Felix", "Try on Ravi" }); character.SelectedIndex = 0;
            character.SelectedIndexChanged += delegate { UpdatePreview(); }; left.Controls.Add(character, 0, 0);

            TableLayoutPanel segment = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            segment.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); segment.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            shop = Button("Shop", true, delegate { mode = 0; BuildList(); });
            closet = Button("Your closet", false, delegate { mode = 1; BuildList(); });
            shop.Margin = new Padding(0, 2, 4, 6); closet.Margin = new Padding(4, 2, 0, 6);
            segment.Controls.Add(shop, 0, 0); segment.Controls.Add(closet, 1, 0); left.Controls.Add(segment, 0, 1);

            list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, HorizontalScrollbar = true, IntegralHeight = false, ItemHeight = 32 };
            list.SelectedIndexChanged += delegate { if (!loading) UpdatePreview(); }; left.Controls.Add(list, 0, 2);
            // Uses the PIN-gated flow in OpenOwner.
            left.Controls.Add(Button("Owner controls · PIN", false, OpenOwner), 0, 3);

            Panel right = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(16) };
            workspace.Controls.Add(right, 1, 0);
            TableLayoutPanel stack = Stack(); right.Controls.Add(stack);
            balance = Label("", 18, true); Add(stack, balance);
            preview = new PixelPictureBox
            {
                Height = 235, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                AccessibleName = "Free try-on preview", BackColor = Color.White
            };
            Add(stack, preview);
            description = Label("", 10, false); Add(stack, description);
            status = Label("", 9, false); status.ForeColor = accent; Add(stack, status);
            wear = Button("Choose an item", true, Wear); Add(stack, wear);
            Add(stack, Label("Wear one outfit and one accessory each. Outfits and accessories animate with the pair.", 9, false));
            // Only the current preview image needs disposing here; UpdatePreview disposes each
            // replaced one.
            FormClosed += delegate { if (preview.Image != null) preview.Image.Dispose(); };
            // Shrinks the window to the screen's working area minus a 20-pixel margin, with a
            // floor of 320 by 300. MinimumSize is lowered first so the new size is not rejected.
            // Example: a 600-pixel-high work area gives maxHeight 580, so a 650-pixel form becomes
            // 580 high with its top 10 pixels below the work area's top.
            Shown += delegate { Native.StyleWindow(Handle); Rectangle work = Screen.FromControl(this).WorkingArea; int maxWidth = Math.Max(320, work.Width - 20), maxHeight = Math.Max(300, work.Height - 20); MinimumSize = new Size(Math.Min(MinimumSize.Width, maxWidth), Math.Min(MinimumSize.Height, maxHeight)); if (Height > maxHeight) { Height = maxHeight; Top = work.Top + 10; } if (Width > maxWidth) { Width = maxWidth; Left = work.Left + 10; } };
            // Fills the list for the default shop mode and draws the first preview.
            BuildList();
        }

        /// <summary>
        /// Bold labels use the ink color and regular ones the muted color; every label gets a
        /// 10-pixel bottom gap.
        /// </summary>
        private Label Label(string value, float size, bool bold)
        {
            return new Label { Text = value, AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Tahoma", size, bold?FontStyle.Bold:FontStyle.Regular), ForeColor = bold?ink:muted, Margin = new Padding(0, 0, 0, 10) };
        }
        private OverviewButton Button(string title, bool filled, Action action) { OverviewButton b = new OverviewButton { Text = title, Filled = filled, Dock = DockStyle.Fill, Height = 46, Margin = new Padding(0, 5, 0, 5) }; b.Click += delegate { action(); }; return b; }
        private static TableLayoutPanel Stack() { return new TableLayoutPanel { Dock = DockStyle.Top, AutoSize=true, ColumnCount=1, RowCount=0, ColumnStyles = { new ColumnStyle(SizeType.Percent,100) } }; }
        /// <summary>
        /// Appends the child in a new auto-sized row by growing RowCount, so controls stack in the
        /// order they are added.
        /// </summary>
        private static void Add(TableLayoutPanel root, Control child) { int row = root.RowCount++; root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(child, 0, row); }

        /// <summary>
        /// Rebuilds the list for the current mode from a fresh snapshot, keeps the previous
        /// selection when its key is still listed, and refreshes the mode buttons and the preview.
        /// </summary>
        private void BuildList()
        {
            // The selection is captured by key before Clear, because the Entry objects are
            // recreated on every rebuild.
            Entry selected = list.SelectedItem as Entry; string selectedKey = selected == null ? "" : selected.Key;
            EconomyState state = pair.Economy.Snapshot(); loading = true; list.Items.Clear();
            if (mode == 1) {
                // Free starters, the "none" accessory and free accessories get Item -1, which
                // later code treats as always owned and free.
                for (int i=0;i<Wardrobe.Keys.Length;i++) list.Items.Add(new Entry{Key=Wardrobe.Keys[i],Label=Wardrobe.Labels[i]+" · free starter"});
                list.Items.Add(new Entry{Key="none",Label="No accessory",Accessory=true});
                for (int i=0;i<Wardrobe.FreeAccessories.Length;i++) list.Items.Add(new Entry{Key=Wardrobe.FreeAccessories[i],Label=Wardrobe.AccessoryLabels[i]+" · free",Accessory=true});
            }
            foreach (ShopItem item in pair.Shop.Items) {
                bool owned = ClosetRules.Owns(state, item.Id);
                // In shop mode an item shows only if its bit in ShopAvailable is set (Id 3 tests
                // mask 8), even when it is owned. In closet mode only owned items show.
                if ((mode == 0 && (state.ShopAvailable & (1 << item.Id)) == 0) || (mode == 1 && !owned)) continue;
                list.Items.Add(new Entry{Key=item.Key,Item=item.Id,Accessory=item.Accessory,Label=item.Label+(owned?" · owned":" · "+state.ShopPrices[item.Id].ToString("N0")+" "+state.Currency)});
            }
            int chosen = 0;
            // The loop does not stop on a match, so with duplicate keys the last one wins; with no
            // match the first row is chosen.
            for (int i=0;i<list.Items.Count;i++) if (((Entry)list.Items[i]).Key == selectedKey) chosen = i;
            if (list.Items.Count > 0) list.SelectedIndex = chosen;
            // The mode buttons repaint so their filled state matches mode.
            loading = false; shop.Filled = mode == 0; closet.Filled = mode == 1; shop.Invalidate(); closet.Invalidate(); UpdatePreview();
        }

        /// <summary>
        /// Builds the try-on by taking the chosen companion's saved outfit and accessory, replacing
        /// one of them with the selected entry, and rendering that. It then sets the description,
        /// status and wear button from ownership, price and balance.
        /// </summary>
        private void UpdatePreview()
        {
            // Returns while the preview box has not been created yet.
            if (preview == null) return;
            // The balance is refreshed even when nothing is selected.
            EconomyState state = pair.Economy.Snapshot(); balance.Text = state.Balance.ToString("N0") + " " + state.Currency;
            Entry selected = list.SelectedItem as Entry;
            // An empty list clears and disposes the image and disables wearing.
            if (selected == null) { if (preview.Image != null) { preview.Image.Dispose(); preview.Image = null; } description.Text = "The shop is taking a little rest. Your owned pieces are still in Your closet."; status.Text = ""; wear.Enabled = false; return; }
            int target = character.SelectedIndex;
            outfit = target == 0 ? state.FelixOutfit : state.RaviOutfit;
            accessory = target == 0 ? state.FelixAccessory : state.RaviAccessory;
            // An accessory entry replaces only the accessory and any other entry replaces only the
            // outfit; the key "none" therefore removes the accessory.
            if (selected.Accessory) accessory = selected.Key; else outfit = selected.Key;
            // The new image is assigned before the old one is disposed, so the box never shows a
            // disposed image.
            try { Image sprite = ClosetPreview.Create(target == 0 ? "felix" : "ravi", outfit, accessory); Image old = preview.Image; preview.Image = sprite; if (old != null) old.Dispose(); }
            catch (Exception ex) { description.Text="Preview couldn't load: "+ex.Message; wear.Enabled=false; return; }
            // Free entries (Item -1) always count as owned.
            bool owned = selected.Item < 0 || ClosetRules.Owns(state, selected.Item);
            // True when the previewed pair equals what the companion already wears, which also
            // makes the button say "Wearing" and disables it.
            bool current = outfit == (target == 0 ? state.FelixOutfit : state.RaviOutfit) && accessory == (target == 0 ? state.FelixAccessory : state.RaviAccessory);
            displayedPrice = selected.Item >= 0 ? state.ShopPrices[selected.Item] : 0;
            description.Text = selected.Item < 0
                ? (selected.Key == "none" ? "Leave their outfit on and take off the accessory." : "A free wardrobe piece, ready whenever you like.")
                : pair.Shop.Items[selected.Item].Description;
            status.Text = (target == 0?"Felix":"Ravi") + " · " + (current?"currently wearing this look":"try-on only; no changes yet");
            wear.Text = owned ? (current?"Wearing on "+(target==0?"Felix":"Ravi"):"Wear on "+(target==0?"Felix":"Ravi")) : "Buy + wear · "+displayedPrice.ToString("N0")+" "+state.Currency;
            // Enabled for a change that is owned or affordable; a look already worn is never
            // re-applied.
            wear.Enabled = !current && (owned || state.Balance >= displayedPrice);
            // Example: balance 120 and price 200 replace the status with a request to earn 80
            // more.
            if (!owned && state.Balance < displayedPrice) status.Text = "Try-on only · earn " + (displayedPrice-state.Balance).ToString("N0") + " more " + state.Currency + " to buy this.";
        }

        /// <summary>
        /// Applies the look last previewed, buying first when the entry is an unowned shop item,
        /// then rebuilds.
        /// </summary>
        private void Wear()
        {
            Entry selected = list.SelectedItem as Entry; if (selected == null) return;
            try {
                EconomyState state = pair.Economy.Snapshot();
                // Ownership is re-checked on a fresh snapshot, and the purchase passes the price
                // that was displayed.
                if (selected.Item >= 0 && !ClosetRules.Owns(state, selected.Item)) pair.PurchaseAndWear(selected.Item, displayedPrice, character.SelectedIndex, outfit, accessory);
                else pair.WearStyle(character.SelectedIndex, outfit, accessory);
                // The message is set after BuildList because BuildList's preview refresh
                // overwrites status.
                BuildList(); status.Text = "New look saved. Back to the pair to catch their reaction.";
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Shared closet", MessageBoxButtons.OK, MessageBoxIcon.Information); BuildList(); }
        }

        /// <summary>
        /// Cancelling the PIN prompt (null) does nothing. Otherwise the owner panel runs modally
        /// and the list rebuilds to reflect the economy state after it.
        /// </summary>
        private void OpenOwner()
        {
            string pin = OwnerPinPrompt.Ask(this, pair.Economy.Owner, null);
            if (pin == null) return;
            try { using (OwnerPanel owner = new OwnerPanel(pair,pin)) owner.ShowDialog(this); }
            finally { pair.Economy.Owner.Lock(); }
            BuildList();
        }

        /// <summary>
        /// List row; Item is a shop id or -1 for free pieces, and ToString supplies the text the
        /// ListBox draws.
        /// </summary>
        private sealed class Entry { internal string Key,Label; internal int Item=-1; internal bool Accessory; public override string ToString() { return Label; } }
    }

    // Full-page scrapbook. Locked entries stay readable, but recolored quietly.
    internal sealed class ScrapbookPanel : Form
    {
        /// <summary>
        /// Every image added to the cards is kept here so it can be disposed when the form closes.
        /// </summary>
        private readonly System.Collections.Generic.List<Image> images=new System.Collections.Generic.List<Image>();
        /// <summary>
        /// Builds one card per memory from a single snapshot; the window does not refresh while
        /// open.
        /// </summary>
        internal ScrapbookPanel(PairContext pair)
        {
            Text="Their shared scrapbook · 2.1.0"; Font=new Font("Tahoma",10); ForeColor=Color.FromArgb(48,41,66);
            BackColor=Color.FromArgb(247,245,250); Size=new Size(710,740); MinimumSize=new Size(570,500);
            StartPosition=FormStartPosition.CenterParent; TopMost=true; ShowIcon=false;
            Panel scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(20)};
            Controls.Add(scroll);
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RowCount=0};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); scroll.Controls.Add(root);
            EconomyState state=pair.Economy.Snapshot();
            // Counts the set bits among the low eight of Memories; for example, a mask of 5 gives
            // "2 / 8".
            int found=0; for(int i=0;i<8;i++) if((state.Memories&(1<<i))!=0) found++;
            Add(root,new Label{Text=found+" / 8 little memories",AutoSize=true,Dock=DockStyle.Fill,Font=new Font("Tahoma",21,FontStyle.Bold),Margin=new Padding(0,0,0,10)});
            Add(root,new Label{Text="Collected together, saved on this device. Dates mark when a memory was recorded. Saved totals can recover the first-moment, 100-moment, and seven-claim pages.",AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,0,0,18)});
            foreach(ScrapMemory memory in pair.Shop.Memories)
            {
                // A memory's Id selects both its bit in Memories and its entry in MemoryDays.
                bool unlocked=(state.Memories&(1<<memory.Id))!=0;
                TableLayoutPanel card=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RowCount=0,BackColor=Color.White,Padding=new Padding(17),Margin=new Padding(0,0,0,16)};
                card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
                Add(card,new Label{Text=memory.Title,AutoSize=true,Dock=DockStyle.Fill,Font=new Font("Tahoma",15,FontStyle.Bold),Margin=new Padding(0,0,0,8)});
                Image sprite=Image.FromFile(Paths.Asset("scrapbook/"+memory.Key+".png"));
                // A locked memory is redrawn into a new bitmap whose alpha is scaled by 0.24
                // through ColorMatrix.Matrix33, so it stays visible but faint. The loaded file
                // image is then disposed and the copy is kept instead.
                if(!unlocked){Bitmap dim=new Bitmap(sprite.Width,sprite.Height);using(Graphics g=Graphics.FromImage(dim)){using(ImageAttributes attrs=new ImageAttributes()){ColorMatrix m=new ColorMatrix();m.Matrix33=.24f;attrs.SetColorMatrix(m);g.DrawImage(sprite,new Rectangle(0,0,sprite.Width,sprite.Height),0,0,sprite.Width,sprite.Height,GraphicsUnit.Pixel,attrs);}}sprite.Dispose();sprite=dim;}
                images.Add(sprite);
                Add(card,new PixelPictureBox{Image=sprite,Height=205,Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,AccessibleName=memory.Title+(unlocked?", collected":", not yet collected")});
                // Unlocked cards show both companions' quotes; locked cards show the unlock
                // condition.
                Add(card,new Label{Text=unlocked?"Felix: “"+memory.Felix+"”\r\nRavi: “"+memory.Ravi+"”":memory.Condition,AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,9,0,8)});
                Add(card,new Label{Text=unlocked?"Recorded "+state.MemoryDays[memory.Id]:"Not yet collected",AutoSize=true,Dock=DockStyle.Fill,ForeColor=Color.FromArgb(117,108,133)});
                Add(root,card);
            }
            FormClosed+=delegate{foreach(Image image in images)image.Dispose();};
            Shown+=delegate{
                Native.StyleWindow(Handle);
                Rectangle work=Screen.FromControl(this).WorkingArea;
                // Only the height is clamped, to the working area minus 20, with MinimumSize
                // lowered first so the smaller height is accepted.
                if(Height>work.Height-20){
                    MinimumSize=new Size(MinimumSize.Width,Math.Min(MinimumSize.Height,work.Height-20));
                    Height=work.Height-20;
                    Top=work.Top+10;
                }
            };
        }
        /// <summary>
        /// Same row-appending helper as in the shop window.
        /// </summary>
        private static void Add(TableLayoutPanel root,Control child){int row=root.RowCount++;root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.Controls.Add(child,0,row);}
    }

    internal sealed class WalletPanel : Form
    {
        private readonly PairContext pair; private readonly Label balance,details,status; private readonly Button claim; private readonly System.Windows.Forms.Timer refresh;
        /// <summary>
        /// Wallet window showing the balance, totals and daily claim; it re-reads the economy on a
        /// timer and after every action.
        /// </summary>
        internal WalletPanel(PairContext context)
        {
            pair=context;Text="Wallet + daily reward · 2.1.0";Font=new Font("Tahoma",10);BackColor=Color.FromArgb(248,242,251);ForeColor=Color.FromArgb(77,55,94);
            StartPosition=FormStartPosition.CenterScreen;Size=new Size(530,430);MinimumSize=new Size(500,420);TopMost=true;ShowIcon=false;
            FlowLayoutPanel flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(22),AutoScroll=true};Controls.Add(flow);
            flow.Controls.Add(new Label{Text="A little reward, together.",Width=450,Height=35,Font=new Font("Tahoma",17,FontStyle.Bold)});
            balance=new Label{Width=450,Height=55,Font=new Font("Tahoma",25,FontStyle.Bold)};details=new Label{Width=450,Height=65};status=new Label{Width=450,Height=42};
            flow.Controls.Add(balance);flow.Controls.Add(details);flow.Controls.Add(status);
            claim=new Button{Text="Claim daily reward",Width=440,Height=42,BackColor=Color.White,FlatStyle=FlatStyle.Flat};flow.Controls.Add(claim);
            // Claim returns a negative value when the reward was already taken; otherwise it
            // returns the amount credited. The wallet redraws before the status is written, so the
            // message is not overwritten.
            claim.Click+=delegate {try{long got=pair.Economy.Claim();UpdateWallet();status.Text=got<0?"Today's reward is already claimed.":"Daily reward: +"+got+" "+pair.Economy.Snapshot().Currency;}catch(Exception ex){MessageBox.Show(ex.Message,"Wallet");}};
            Button owner=new Button{Text="Owner controls · PIN",Width=440,Height=39,BackColor=Color.White,FlatStyle=FlatStyle.Flat};flow.Controls.Add(owner);
            // Same PIN, modal panel and lock sequence as the shop, followed by a wallet refresh.
            owner.Click+=delegate{string pin=OwnerPinPrompt.Ask(this,pair.Economy.Owner,null);if(pin==null)return;using(OwnerPanel panel=new OwnerPanel(pair,pin))panel.ShowDialog(this);pair.Economy.Owner.Lock();UpdateWallet();};
            flow.Controls.Add(new Label{Text="This wallet is saved on this device. Move progress between Android and PC from Settings.",Width=450,Height=44,ForeColor=Color.FromArgb(145,118,160)});
            // Redraws every 20 seconds, so the claim button re-enables once a new day makes
            // CanClaim true while the window stays open.
            refresh=new System.Windows.Forms.Timer{Interval=20000};refresh.Tick+=delegate{UpdateWallet();};refresh.Start();
            // Stops the timer and locks the owner on close, whatever path led there.
            FormClosed+=delegate{refresh.Stop();refresh.Dispose();pair.Economy.Owner.Lock();};
            Shown+=delegate{Native.StyleWindow(Handle);};UpdateWallet();
        }
        /// <summary>
        /// Redraws every label from one snapshot; the claim button's state comes from CanClaim
        /// instead of the snapshot.
        /// </summary>
        private void UpdateWallet()
        {
            EconomyState state=pair.Economy.Snapshot();
            balance.Text=state.Balance.ToString("N0")+" "+state.Currency;
            details.Text="+"+state.InteractionReward+" per eligible completed shared moment\r\nCompleted interactions: "+state.Interactions.ToString("N0")+"   ·   Total earned: "+state.TotalEarned.ToString("N0")+"\r\nTotal spent: "+state.TotalSpent.ToString("N0");
            claim.Enabled=pair.Economy.CanClaim();claim.Text="Claim +"+state.DailyReward+" "+state.Currency;
            // The disabled-rewards message takes precedence, then ready, then already claimed; it
            // relies on claim.Enabled having just been set from CanClaim.
            status.Text=!state.DailyEnabled?"Daily rewards are turned off.":claim.Enabled?"Your daily reward is ready.":"Daily reward claimed. A new one is available on the next local day.";
        }
    }
}

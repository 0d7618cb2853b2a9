/*
 * Runs four small games and the window that hosts them. ArcadeGame holds all state for one round
 * and picks its game by Id: 0 catches falling drops, 1 matches card pairs, 2 repeats a light
 * sequence, and 3 rotates tiles to carry light. Input reaches it through Click, Choose and Move,
 * and time reaches it through Tick. ArcadePanel creates a seeded game on Start and runs a 33 ms
 * timer that feeds elapsed seconds into Tick, rebuilds the score line and repaints the board. The
 * panel saves a finished round's score once through the economy, under a token made for that
 * round.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    internal sealed class ArcadeGame
    {
        internal readonly int Id;
        internal int Score;
        internal int Matches;
        internal int Moves;
        internal int Mistakes;
        internal int Rounds;
        /// <summary>
        /// Used by game 2: 0 while the sequence plays back, 1 while the player repeats it.
        /// </summary>
        internal int State;
        internal int SequenceInput;
        internal int DropCount;
        internal bool Finished;
        internal bool Won;
        internal double Time;
        /// <summary>
        /// Game 1 time at which a mismatched pair stops showing and Tick clears First and Second.
        /// </summary>
        private double revealUntil;
        private double inputFlashUntil;
        /// <summary>
        /// Generator state, held between 1 and 2147483646 so the multiply in Next never reaches
        /// zero.
        /// </summary>
        private int random;

        internal int Hearts = 3;
        internal int Flash = -1;
        internal int First = -1;
        internal int Second = -1;
        internal int SequenceLength = 3;
        internal double Remaining = 25;
        internal double Basket = .5;
        /// <summary>
        /// nextDrop is game 0's next spawn time; sequenceTime is when game 2's playback starts, so
        /// the first playback waits 0.7 s.
        /// </summary>
        private double nextDrop = .1, sequenceTime = .7;
        internal readonly int[] Tiles = new int[9];
        internal readonly bool[] Lit = new bool[9];
        internal readonly int[] Cards = new int[12];
        /// <summary>
        /// Five entries are enough because the rounds use lengths 3, 4 and 5.
        /// </summary>
        internal readonly int[] Sequence = new int[5];
        internal readonly bool[] Matched = new bool[12];
        /// <summary>
        /// A drop spawns every 0.62 s from 0.1 s, so a 25 s round fills about 41 of the 90 slots.
        /// </summary>
        internal readonly Drop[] Drops = new Drop[90];

        internal sealed class Drop
        {
            internal double X, Y, Speed;
            internal int Type; // 0 sweet, 1 star, 2 bat
            internal bool Active = true;
        }

        internal ArcadeGame(int id, int seed)
        {
            // All four games' layouts are built from the seed, so the same id and seed give the
            // same round.
            if (id < 0 || id > 3)
                throw new ArgumentException("Choose a game.");
            Id = id;
            // Clearing the sign bit and swapping 0 for 1 keeps the state in the generator's valid
            // range.
            random = seed & int.MaxValue;
            if (random == 0) random = 1;
            // Gives values 0..5 twice each, so the 12 cards form six pairs.
            for (int i = 0; i < 12; i++) Cards[i] = i / 2;
            // Fisher–Yates shuffle: each slot swaps with a random slot at or below it.
            for (int i = 11; i > 0; i--)
            {
                int j = Next(i + 1);
                int value = Cards[i]; Cards[i] = Cards[j]; Cards[j] = value;
            }
            for (int i = 0; i < 5; i++) Sequence[i] = Next(4);
            if (Id == 3)
            {
                // Tile masks use 1 up, 2 right, 4 down, 8 left. This layout links tile 3's left
                // opening to tile 8's right opening, and each tile then gets 0–3 random quarter
                // turns, so turning back always reaches a solution.
                int[] solution = { 6, 10, 12, 9, 6, 9, 3, 3, 10 };
                for (int i = 0; i < 9; i++)
                {
                    Tiles[i] = solution[i];
                    for (int turns = Next(4), t = 0; t < turns; t++) Tiles[i] = Rotate(Tiles[i]);
                }
                Connect(false);
                // If the random turns happen to solve the puzzle, tile 3 is turned until its left
                // opening is gone, so the round never starts won.
                if (Lit[8] && (Tiles[8] & 2) != 0)
                {
                    do { Tiles[3] = Rotate(Tiles[3]); } while ((Tiles[3] & 8) != 0);
                    Connect(false);
                }
            }
        }

        /// <summary>
        /// Quarter turn clockwise: up→right→down→left→up. Example: 9 (up+left) becomes ((18 &amp;
        /// 15) | 1) = 3 (up+right).
        /// </summary>
        internal static int Rotate(int mask)
        {
            return ((mask << 1) & 15) | (mask >> 3);
        }

        /// <summary>
        /// Breadth-first flood from the middle-left tile. A neighbour lights only when the current
        /// tile opens toward it and it opens back.
        /// </summary>
        private void Connect(bool finish)
        {
            for (int i = 0; i < 9; i++) Lit[i] = false;
            // Without a left opening on tile 3 the candle feeds nothing, so every tile stays dark.
            if ((Tiles[3] & 8) == 0) return;
            // Nine queue slots suffice because the Lit check enqueues each cell at most once.
            var queue = new int[9]; int tail = 1, head = 0; queue[0] = 3; Lit[3] = true;
            var dx = new[] { 0, 1, 0, -1 }; var dy = new[] { -1, 0, 1, 0 };
            // into[side] is the opposite bit of exits[side], the side the neighbour must open on.
            var exits = new[] { 1, 2, 4, 8 }; var into = new[] { 4, 8, 1, 2 };
            while (head < tail)
            {
                int cell = queue[head++]; int x = cell % 3, y = cell / 3;
                for (int side = 0; side < 4; side++)
                {
                    int nx = x + dx[side], ny = y + dy[side];
                    if (nx < 0 || nx > 2 || ny < 0 || ny > 2) continue;
                    int neighbour = ny * 3 + nx;
                    if (!Lit[neighbour] && (Tiles[cell] & exits[side]) != 0 && (Tiles[neighbour] & into[side]) != 0)
                    {
                        Lit[neighbour] = true; queue[tail++] = neighbour;
                    }
                }
            }
            // Solved when the lit path reaches tile 8 and that tile opens right toward the
            // lantern. Example: 15 rotations score 100 − 30 = 70; 40 or more score the floor of
            // 20.
            if (finish && Lit[8] && (Tiles[8] & 2) != 0)
            {
                Score = Math.Max(20, 100 - Moves * 2);
                Finished = Won = true;
            }
        }

        /// <summary>
        /// Park–Miller minimal standard step (multiplier 48271, modulus 2^31−1), done in long to
        /// avoid overflow; the modulo then gives 0..count−1.
        /// </summary>
        private int Next(int count) { random = (int)((random * 48271L) % 2147483647L); return random % count; }

        internal void Move(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return;
            // Clamped to 0.1–0.9 so the basket stays on the board; NaN or infinite positions are
            // ignored.
            Basket = Math.Max(.1, Math.Min(.9, x));
        }

        /// <summary>
        /// x and y are fractions of the board, 0 to 1. The hit boxes in each grid are separated by
        /// gaps, so a click picks at most one index, and a click in a gap picks none.
        /// </summary>
        internal void Click(double x, double y)
        {
            if (Finished || double.IsNaN(x) || double.IsNaN(y) || x < 0 || x > 1 || y < 0 || y > 1) return;
            if (Id == 0) { Move(x); return; }
            if (Id == 3)
            {
                // Example: (0.40, 0.50) falls in column 1 (0.38–0.58) and row 1 (0.38–0.59),
                // giving tile 4.
                for (int row = 0; row < 3; row++)
                    for (int col = 0; col < 3; col++)
                        if (x >= .15 + col * .23 && x <= .35 + col * .23 && y >= .13 + row * .25 && y <= .34 + row * .25)
                            Choose(row * 3 + col);
                return;
            }
            if (Id == 1)
            {
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 4; c++)
                        if (x >= .08 + c * .22 && x <= .26 + c * .22 && y >= .16 + r * .25 && y <= .36 + r * .25)
                            Choose(r * 4 + c);
                return;
            }
            // The remaining Id, game 2, uses a 2×2 grid of pads, numbered 0–3 like Sequence
            // values.
            for (int r = 0; r < 2; r++)
                for (int c = 0; c < 2; c++)
                    if (x >= .16 + c * .37 && x <= .46 + c * .37 && y >= .18 + r * .34 && y <= .45 + r * .34)
                        Choose(r * 2 + c);
        }

        internal void Choose(int index)
        {
            if (Finished) return;
            if (Id == 3)
            {
                if (index < 0 || index > 8) return;
                Tiles[index] = Rotate(Tiles[index]);
                Moves++;
                Connect(true);
                return;
            }
            if (Id == 1)
            {
                // Clicks are ignored while two cards are face up, and on matched cards or the card
                // already chosen.
                if (index < 0 || index >= 12 || Matched[index] || index == First || Second >= 0) return;
                if (First < 0) { First = index; return; }
                Second = index; Moves++;
                if (Cards[First] == Cards[Second])
                {
                    Matched[First] = Matched[Second] = true; Matches++; First = Second = -1;
                    // Example: 5 mismatches give 100 − 20 = 80 points, with a floor of 20.
                    if (Matches == 6) { Score = Math.Max(20, 100 - Mistakes * 4); Finished = Won = true; }
                }
                else { Mistakes++; revealUntil = Time + .75; }
                return;
            }
            if (Id == 2)
            {
                // Input counts only in the repeat phase; playback presses are dropped.
                if (State != 1 || index < 0 || index > 3) return;
                Flash = index; inputFlashUntil = Time + .18;
                // One wrong pad ends the round as lost, scoring 10 per completed round.
                if (index != Sequence[SequenceInput])
                { Mistakes++; Finished = true; Won = false; Score = Rounds * 10; }
                else
                {
                    SequenceInput++;
                    if (SequenceInput == SequenceLength)
                    {
                        Rounds++; Score = Rounds * 10;
                        if (Rounds == 3) { Finished = Won = true; return; }
                        // The sequence grows by one and replays from its start one second later.
                        SequenceLength++; SequenceInput = 0; State = 0; sequenceTime = Time + 1;
                    }
                }
            }
        }

        /// <summary>
        /// dt is seconds since the last call. Non-positive or non-finite steps are ignored, and a
        /// finished game no longer advances.
        /// </summary>
        internal void Tick(double dt)
        {
            if (Finished || double.IsNaN(dt) || double.IsInfinity(dt) || dt <= 0) return;
            // Capping the step at 0.1 s keeps a long stall from moving drops past the basket in
            // one jump.
            dt = Math.Min(.1, dt);
            Time += dt;
            if (Id == 0)
            {
                Remaining = Math.Max(0, 25 - Time);
                // At most one drop spawns per tick; with dt capped below the 0.62 s interval, this
                // keeps pace.
                if (Time >= nextDrop && DropCount < Drops.Length)
                {
                    nextDrop += .62;
                    // A roll of 0–1 makes a bat (20%), 9 a star (10%), anything else a sweet.
                    int roll = Next(10);
                    Drops[DropCount++] = new Drop { X = .06 + Next(880) / 1000.0, Y = -.05, Speed = .19 + Next(100) / 1000.0, Type = roll < 2 ? 2 : roll == 9 ? 1 : 0 };
                }
                for (int i = 0; i < DropCount; i++)
                {
                    var drop = Drops[i]; if (!drop.Active) continue;
                    drop.Y += drop.Speed * dt;
                    // A drop is caught only inside the basket's height band and within 0.11 of its
                    // centre; missed drops are retired past 1.05.
                    if (drop.Y >= .84 && drop.Y <= .96 && Math.Abs(drop.X - Basket) < .11)
                    {
                        drop.Active = false;
                        if (drop.Type == 2) Hearts = Math.Max(0, Hearts - 1);
                        else Score = Math.Min(120, Score + (drop.Type == 1 ? 3 : 1));
                    }
                    else if (drop.Y > 1.05) drop.Active = false;
                }
                // Time running out with hearts left counts as a win; losing the last heart counts
                // as a loss.
                if (Hearts <= 0 || Remaining <= 0) { Finished = true; Won = Hearts > 0; }
            }
            else if (Id == 3)
            {
            }
            else if (Id == 1)
            {
                if (Second >= 0 && Time >= revealUntil) { First = Second = -1; }
            }
            else if (State == 0)
            {
                // Each sequence step gets a 0.8 s slot and is lit for its first 0.5 s. Example:
                // length 3, phase 1.7 → slot 2, 1.7 % 0.8 = 0.1, so Sequence[2] shows.
                double phase = Time - sequenceTime;
                Flash = -1;
                if (phase >= 0 && phase < SequenceLength * .8)
                {
                    int lit = (int)(phase / .8);
                    if (phase % .8 < .5) Flash = Sequence[lit];
                }
                // After the last slot plus a 0.35 s pause, input opens.
                if (phase >= SequenceLength * .8 + .35) { State = 1; SequenceInput = 0; Flash = -1; }
            }
            else if (Time >= inputFlashUntil) Flash = -1;
        }
    }


    internal sealed class ArcadePanel : Form
    {
        private readonly PairContext pair;
        private readonly ArcadeSurface board;
        private readonly ComboBox choice;
        private readonly Label instruction, score, status;
        private readonly Timer timer;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double last;
        /// <summary>
        /// Fresh per started round and passed to CompleteGame, so saves of the same round carry the
        /// same token.
        /// </summary>
        private string token = "";
        /// <summary>
        /// Set once a save of the current round has been tried, so the timer does not retry it
        /// every tick.
        /// </summary>
        private bool saved;

        internal ArcadePanel(PairContext context)
        {
            pair = context;
            Text = "Felix + Ravi · Little arcade";
            Font = new Font("Tahoma", 10);
            ClientSize = new Size(850, 725);
            MinimumSize = new Size(620, 520);
            StartPosition = FormStartPosition.CenterParent;
            TopMost = true;
            ShowIcon = false;
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 6 };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            Controls.Add(page);
            choice = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            choice.Items.AddRange(FestivalRules.GameNames);
            choice.SelectedIndex = 0;
            page.Controls.Add(choice, 0, 0);
            instruction = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            page.Controls.Add(instruction, 0, 1);
            board = new ArcadeSurface();
            page.Controls.Add(board, 0, 2);
            board.Dock = DockStyle.Fill;
            score = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            page.Controls.Add(score, 0, 3);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var start = new OverviewButton { Text = "Start / play again", Filled = true, Width = 200, Height = 42 };
            var save = new OverviewButton { Text = "Save finished result", Width = 200, Height = 42 };
            buttons.Controls.Add(start); buttons.Controls.Add(save); page.Controls.Add(buttons, 0, 4);
            // Handlers run after the constructor ends, so status, assigned further down, is set by
            // then.
            start.Click += (a, b) =>
            {
                if (board.Game != null && !board.Game.Finished &&
                    MessageBox.Show(this, "End this unfinished round? It will not earn Candy.", "Start a new game", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // The selected index becomes the game Id, so the list order decides which game
                // starts.
                board.Start(new ArcadeGame(choice.SelectedIndex, pair.Random.Next(1, int.MaxValue)));
                token = Guid.NewGuid().ToString("N");
                saved = false;
                status.Text = "A finished round earns Candy. Closing early does not.";
                UpdateInstructions(board.Game.Id);
                board.Focus();
            };
            // Clearing saved lets the button retry a failed save; SaveResult still returns early
            // if no finished game exists.
            save.Click += (a, b) => { saved = false; SaveResult(); };
            // Once a game exists, the instructions keep describing it until the next Start.
            choice.SelectedIndexChanged += (a, b) => { if (board.Game == null) UpdateInstructions(choice.SelectedIndex); };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            page.Controls.Add(status, 0, 5);
            UpdateInstructions(0);
            status.Text = "Candy is for costumes. Your Coins stay in their own wallet.";
            timer = new Timer { Interval = 33 };
            timer.Tick += (a, b) =>
            {
                double now = clock.Elapsed.TotalSeconds;
                // last is updated even while paused, so returning to the window does not feed the
                // whole idle gap into Tick.
                double dt = now - last; last = now;
                // Games pause whenever the window is minimized or neither active nor holding
                // focus.
                if ((Form.ActiveForm != this && !ContainsFocus) || WindowState == FormWindowState.Minimized) return;
                var g = board.Game;
                if (g != null)
                {
                    g.Tick(dt);
                    // Saves automatically the first tick the game reports Finished.
                    if (g.Finished && !saved) SaveResult();
                    score.Text = g.Id == 0 ? "Score " + g.Score + " · " + Math.Ceiling(g.Remaining) + " seconds · " + g.Hearts + " hearts" :
                        g.Id == 3 ? "Candle Circuit · " + g.Moves + " rotations · " + (g.Finished ? "Lantern lit" : "No timer") :
                        g.Id == 1 ? g.Matches + " / 6 pairs · " + g.Moves + " turns" : g.Finished ? "Finished · " + g.Rounds + " / 3 rounds" : (g.State == 0 ? "Watch the lanterns…" : "Your turn: repeat the lights") + " · Round " + (g.Rounds + 1) + " / 3";
                    // GameBest is indexed by game Id.
                    score.Text += " · Best: " + pair.Economy.Snapshot().Life.GameBest[g.Id];
                }
                board.Invalidate();
            };
            timer.Start();
            Shown += (a, b) =>
            {
                Native.StyleWindow(Handle);
                board.Focus();
                var area = Screen.FromControl(this).WorkingArea;
                // Shrinks the window to fit the screen's working area with a 10-pixel margin.
                if (Height > area.Height - 20) { Height = area.Height - 20; Top = area.Top + 10; }
            };
            FormClosed += (a, b) => { timer.Stop(); timer.Dispose(); };
        }

        private void UpdateInstructions(int id)
        {
            instruction.Text = id == 3 ? "Rotate the nine tiles to carry light from the left candle to the bottom-right lantern. No timer. Click, or use arrow keys and Enter/Space." :
                id == 1 ? "Find all six matching pairs. Click cards, or use arrow keys and Enter/Space. No timer—take your time." :
                id == 0 ? "Move the basket with the mouse or Left/Right. Catch sweets and stars; avoid bats. A round lasts 25 seconds or 3 bat bumps." :
                "Watch the four lanterns, then repeat their order. Finish three rounds. Click pads, or use arrow keys and Enter/Space.";
        }

        private void SaveResult()
        {
            var g = board.Game;
            if (g == null || !g.Finished || saved) return;
            // Marked before the call so a failing save is not retried on every timer tick; the
            // Save button resets it.
            saved = true;
            try
            {
                // A negative return is shown as the round having been saved already.
                long candy = pair.Economy.CompleteGame(token, g.Id, g.Score);
                pair.RefreshLife();
                status.Text = (g.Won ? "Lovely playing! " : "A little practice for next time. ") +
                    (candy < 0 ? "This round was already saved." : "+" + candy + " Candy · Wallet: " + pair.State.Life.Candy);
            }
            catch (Exception e) { status.Text = "Couldn't save this result: " + e.Message + " Use Save finished result to retry."; }
        }
    }
}

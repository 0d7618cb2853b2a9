/*
 * Tests how ArcadeSurface turns mouse and key input into game actions. Each test calls the board's
 * protected handlers through reflection on an 800x500 board, then reads the state of the started
 * ArcadeGame. Board builds and starts a game, and Chosen reduces that game's state to one picked
 * index per game id. Each test compares that index, or the basket position, with an expected
 * value. Mouse positions are given as fractions of the board, so the expectations do not depend on
 * pixel size.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalveRia.Tests
{
    public class ArcadeTests
    {
        // The board's own mouse and key handlers, raised as WinForms would.
        static void Raise(ArcadeSurface board, string handler, EventArgs e) { typeof(ArcadeSurface).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(board, new object[] { e }); }
        /// <summary>
        /// Fractions become pixels by truncation: x .39 on the 800-wide board gives 312, and y .51
        /// on 500 gives 255. The event is a single left click with no wheel delta.
        /// </summary>
        static void Mouse(ArcadeSurface board, string handler, double x, double y) { Raise(board, handler, new MouseEventArgs(MouseButtons.Left, 1, (int)(x * board.Width), (int)(y * board.Height), 0)); }
        /// <summary>
        /// Each space-separated word must be a Keys member name, such as "Right" or "Return".
        /// Enum.Parse throws on any other word, which fails the test.
        /// </summary>
        static void Press(ArcadeSurface board, string keys) { foreach (string key in keys.Split(' ')) Raise(board, "OnKeyDown", new KeyEventArgs((Keys)Enum.Parse(typeof(Keys), key))); }

        static ArcadeSurface Board(int id)
        {
            var board = new ArcadeSurface { Width = 800, Height = 500 };
            // Seed 42 fixes the game's random layout, so the expected picks and tiles repeat on
            // every run.
            var game = new ArcadeGame(id, 42);
            // Lantern Lights takes input only once its first pattern has played.
            if (id == 2) while (game.State != 1) game.Tick(.1);
            board.Start(game);
            return board;
        }

        // What the board chose: the first card, the flashed pad, or the turned tile.
        static int Chosen(ArcadeGame game, int[] tiles)
        {
            if (game.Id == 1) return game.First;
            if (game.Id == 2) return game.Flash;
            // Game 3 keeps no record of a pick. The turned tile is the first of the nine whose
            // value differs from the snapshot taken before input, and -1 means no tile changed.
            for (int i = 0; i < 9; i++) if (game.Tiles[i] != tiles[i]) return i;
            return -1;
        }

        [Theory]
        [InlineData(1, .39, .51, 5)]   // card row 1, column 1
        [InlineData(1, .27, .51, -1)]  // the gap between two cards
        [InlineData(2, .70, .65, 3)]   // bottom-right pad
        [InlineData(3, .48, .48, 4)]   // centre tile
        [InlineData(3, .05, .48, -1)]  // the candle, not a tile
        public void ClickPicksTheChoiceUnderTheMouse(int id, double x, double y, int expected)
        {
            // Tiles is copied before any input so Chosen can compare against the untouched layout.
            // For games 1 and 2, Chosen returns before it reads the copy.
            var board = Board(id); int[] tiles = (int[])board.Game.Tiles.Clone();
            Mouse(board, "OnMouseDown", x, y);
            Assert.Equal(expected, Chosen(board.Game, tiles));
        }

        [Theory]
        [InlineData(1, "Right Right Down Return", 6)]
        [InlineData(1, "Left Up Right Right Right Right Right Space", 3)]  // stops at the edges
        [InlineData(1, "Down Down Down Down Return", 8)]
        [InlineData(2, "Right Down Space", 3)]
        [InlineData(3, "Return", 3)]                                       // starts beside the candle
        [InlineData(3, "Up Right Space", 1)]
        [InlineData(3, "Right Right Down Return", 8)]
        public void ArrowsMoveTheHighlightAndEnterOrSpacePicksIt(int id, string keys, int expected)
        {
            var board = Board(id); int[] tiles = (int[])board.Game.Tiles.Clone();
            Press(board, keys);
            Assert.Equal(expected, Chosen(board.Game, tiles));
        }

        [Fact]
        public void AClickedChoiceTakesTheHighlight()
        {
            var board = Board(3); int before = board.Game.Tiles[4];
            Mouse(board, "OnMouseDown", .48, .48);
            Press(board, "Return");
            // The click turns the centre tile once and moves the highlight onto it. Return then
            // turns the same tile again, which gives two Rotate applications and two counted
            // moves.
            Assert.Equal(ArcadeGame.Rotate(ArcadeGame.Rotate(before)), board.Game.Tiles[4]);
            Assert.Equal(2, board.Game.Moves);
        }

        /// <summary>
        /// The first two rows show a step of .05 from the .5 start. Ten Left presses would reach 0,
        /// so the expected .1 is the lower bound. Up, Return and Space leave the basket where it
        /// started.
        /// </summary>
        [Theory]
        [InlineData("Left", .45)]
        [InlineData("Right Right", .6)]
        [InlineData("Left Left Left Left Left Left Left Left Left Left", .1)]
        [InlineData("Up Return Space", .5)]
        public void LeftAndRightSteerTheBasket(string keys, double basket)
        {
            var board = Board(0);
            Press(board, keys);
            Assert.Equal(basket, board.Game.Basket, 6);
        }

        [Fact]
        public void TheMouseSteersTheBasket()
        {
            var board = Board(0);
            Mouse(board, "OnMouseMove", .3, .2);
            Assert.Equal(.3, board.Game.Basket, 2);
            // A click at x .99 holds the basket at .9, the upper bound that matches the .1 floor
            // reached by keys.
            Mouse(board, "OnMouseDown", .99, .5);
            Assert.Equal(.9, board.Game.Basket, 6);
        }

        [Fact]
        public void AFinishedRoundIgnoresTheBoard()
        {
            var board = Board(0);
            while (!board.Game.Finished) board.Game.Tick(.1);
            // Once Finished is set, both the move and the key press must leave the basket at its
            // .5 start, though either one would shift it in a running round.
            Mouse(board, "OnMouseMove", .2, .5); Press(board, "Right");
            Assert.Equal(.5, board.Game.Basket, 6);
        }
    }
}

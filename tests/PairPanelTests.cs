/*
 * Checks PairPanel's static helpers for custom app reactions and the mute list, against a
 * ReactionBook built over a temporary folder. The constructor writes one built-in rule, code,
 * matching the programs code and devenv. Book() reopens both files each time, so every assertion
 * on a fresh book checks what was saved, and Dispose removes the folder.
 */
using System;
using System.IO;
using Xunit;

namespace ZalveRia.Tests
{
    public class PairPanelTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps each test's files apart, since xUnit builds a fresh
        /// instance for every test.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "pairpanel-" + Guid.NewGuid().ToString("N"));
        readonly string source, saved;

        public PairPanelTests()
        {
            Directory.CreateDirectory(folder);
            source = Path.Combine(folder, "reactions.xml"); saved = Path.Combine(folder, "app-reactions.xml");
            File.WriteAllText(source, "<reactions><reaction id=\"code\" label=\"Code editor\" desktop=\"code,devenv\" mood=\"Happy\"><felix>Busy?</felix><ravi>Very.</ravi></reaction></reactions>");
        }
        public void Dispose() { Directory.Delete(folder, true); }
        ReactionBook Book() { return new ReactionBook(source, saved); }

        [Theory]
        [InlineData("Notepad.EXE", "Notes!", "Neat.", true)]
        [InlineData("code", "Mine now.", "Ours.", true)]     // a custom rule overrides the built-in one
        [InlineData("  ", "a", "b", false)]
        [InlineData(".exe", "a", "b", false)]
        [InlineData("c:notepad", "a", "b", false)]
        [InlineData("a,b", "a", "b", false)]
        [InlineData("notepad", "", "b", false)]
        [InlineData("notepad", "a", "12345678901234567890123456789012345678901", false)]
        public void AddSavesAValidCustomReaction(string program, string felix, string ravi, bool ok)
        {
            // Add returns null on success and something else when it refuses. Either way, Match on
            // the same text then shows whether a custom- rule with exactly those lines was stored.
            // Refused here: a blank or extension-only name, a colon, a comma, an empty Felix line
            // and a 41-character Ravi line.
            Assert.Equal(ok, PairPanel.Add(Book(), program, felix, ravi) == null);
            ReactionRule rule = Book().Match(program);
            Assert.Equal(ok, rule != null && rule.Id.StartsWith("custom-") && rule.Felix == felix && rule.Ravi == ravi);
        }

        [Fact]
        public void AddingAProgramAgainReplacesItsReaction()
        {
            PairPanel.Add(Book(), "notepad", "One", "Two");
            // Case and a trailing .exe are ignored when naming the program, so this second add
            // replaces the first instead of making two rules.
            PairPanel.Add(Book(), "NOTEPAD.exe", "Three", "Four");
            ReactionBook book = Book();
            Assert.Single(book.Custom.Items);
            Assert.Equal("Three", book.Match("notepad").Felix);
        }

        [Fact]
        public void MuteKeepsEachRuleOnceAndUnmuteTakesOnlyThatRule()
        {
            var settings = new PairSettings { MutedApps = new[] { "code" } };
            // Muting twice leaves a single entry, appended after the existing one. Unmuting
            // removes only the named id.
            PairPanel.Mute(settings, "custom-notepad", true);
            PairPanel.Mute(settings, "custom-notepad", true);
            Assert.Equal(new[] { "code", "custom-notepad" }, settings.MutedApps);
            PairPanel.Mute(settings, "code", false);
            Assert.Equal(new[] { "custom-notepad" }, settings.MutedApps);
        }

        [Fact]
        public void OnlyCustomReactionsAreRemovedAndTheyLeaveTheMuteList()
        {
            ReactionBook book = Book();
            PairPanel.Add(book, "notepad", "Notes!", "Neat.");
            var settings = new PairSettings { MutedApps = new[] { "code", "custom-notepad" } };
            // A built-in rule can't be removed. Removing a custom one also drops its id from
            // MutedApps and leaves the built-in rule still matching devenv.
            Assert.False(PairPanel.Remove(book, settings, book.Match("code")));
            Assert.True(PairPanel.Remove(book, settings, book.Match("notepad")));
            Assert.Equal(new[] { "code" }, settings.MutedApps);
            Assert.Null(Book().Match("notepad"));
            Assert.Equal("code", Book().Match("devenv").Id);
        }
    }
}

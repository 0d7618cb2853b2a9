/*
 * Tests OwnerAuth, the owner PIN lock, with its saved state, clock and key derivation all supplied
 * by the test. Auth builds a new OwnerAuth from the field saved each time, and the save callback
 * overwrites that field, so a fresh instance acts like a restart. now is the millisecond clock
 * that the lockout reads. derive is a fast HMAC-SHA256 of the PIN and round count keyed by the
 * salt, so tests stay quick while the result still depends on all three inputs.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZalveRia.Tests {
[Collection("EconomyStore")]
public class OwnerAuthTests {
    long now = 1000000;
    OwnerAuthState saved;
    Func<string, byte[], int, byte[]> derive = (pin, salt, rounds) => new HMACSHA256(salt).ComputeHash(Encoding.UTF8.GetBytes(pin + "/" + rounds));
    OwnerAuth Auth() { return new OwnerAuth(saved, s => saved = s, derive, () => now); }

    [Fact]
    public void SetupUnlockTokensAndLock() {
        var auth = Auth();
        Assert.False(auth.Configured);
        string first = auth.Setup("123456");
        auth.Require(first);
        Assert.True(auth.Configured);
        // Neither the saved salt nor the saved key contains the PIN text.
        Assert.DoesNotContain("123456", saved.Salt + saved.Key);
        Assert.True(saved.Iterations > 0);
        Assert.Throws<InvalidOperationException>(() => auth.Setup("654321"));
        auth.Lock();
        Assert.Throws<UnauthorizedAccessException>(() => auth.Require(first));
        // A restart reads the saved state; the new session's token is fresh.
        auth = Auth();
        string second = auth.Unlock("123456");
        Assert.NotEqual(first, second);
        auth.Require(second);
        Assert.Throws<UnauthorizedAccessException>(() => auth.Require(first));
        Assert.Throws<UnauthorizedAccessException>(() => auth.Require(null));
    }

    [Fact]
    public void WrongPinsWaitLongerByTheClock() {
        Auth().Setup("123456");
        var auth = Auth();
        // The first two wrong PINs fail without a wait. The third starts a 30-second wait.
        for (int i = 0; i < 2; i++) Assert.DoesNotContain("Wait", Assert.Throws<UnauthorizedAccessException>(() => auth.Unlock("000000")).Message);
        Assert.Contains("30 seconds", Assert.Throws<UnauthorizedAccessException>(() => auth.Unlock("000000")).Message);
        // Even the right PIN waits, and a restart does not end the wait.
        auth = Auth();
        // The failure count is saved, so a new instance still refuses even the right PIN until the
        // wait ends.
        Assert.Contains("Too many", Assert.Throws<UnauthorizedAccessException>(() => auth.Unlock("123456")).Message);
        now += 30000;
        // Once the 30 s have passed, another wrong PIN doubles the wait to 60 s. The right PIN is
        // still refused at 59 s, works at 60 s, and resets Failures to 0.
        Assert.Contains("60 seconds", Assert.Throws<UnauthorizedAccessException>(() => auth.Unlock("000000")).Message);
        now += 59000;
        Assert.Throws<UnauthorizedAccessException>(() => auth.Unlock("123456"));
        now += 1000;
        auth.Require(auth.Unlock("123456"));
        Assert.Equal(0, saved.Failures);
    }

    [Fact]
    public void ChangeNeedsTheSessionAndReplacesSaltAndKey() {
        var auth = Auth();
        string token = auth.Setup("123456");
        string salt = saved.Salt, key = saved.Key;
        // Change refuses a token that no Setup or Unlock issued.
        Assert.Throws<UnauthorizedAccessException>(() => auth.Change("forged", "999999"));
        auth.Change(token, "24681357");
        Assert.NotEqual(salt, saved.Salt); Assert.NotEqual(key, saved.Key);
        // Changing the PIN keeps the current session token valid. After Lock, only the new PIN
        // unlocks.
        auth.Require(token);
        auth.Lock();
        Assert.Throws<UnauthorizedAccessException>(() => auth.Change(token, "111111"));
        Assert.Throws<UnauthorizedAccessException>(() => auth.Unlock("123456"));
        auth.Require(auth.Unlock("24681357"));
    }

    [Theory]
    [InlineData("123456", true)]
    [InlineData("123456789012", true)]
    [InlineData("12345", false)]
    [InlineData("1234567890123", false)]
    [InlineData("12345a", false)]
    [InlineData("١٢٣٤٥٦", false)]
    [InlineData(null, false)]
    public void PinsHaveSixToTwelveDigits(string pin, bool valid) {
        // Valid PINs are 6 to 12 ASCII digits. Letters, null and digits from other scripts are
        // refused, and Setup throws ArgumentException for each of them.
        Assert.Equal(valid, OwnerAuth.ValidPin(pin));
        if (!valid) Assert.Throws<ArgumentException>(() => Auth().Setup(pin));
    }

    [Fact]
    public void LockDoesNotWaitForASlowUnlock() {
        Auth().Setup("123456");
        var started = new ManualResetEventSlim(); var release = new ManualResetEventSlim();
        var slow = derive;
        // The wrapped derive signals that it has started and then blocks until released, holding
        // Unlock in the middle of derivation. Lock must still return within 2 s. After release the
        // unlock completes and its token is accepted.
        derive = (pin, salt, rounds) => { started.Set(); release.Wait(); return slow(pin, salt, rounds); };
        var auth = Auth();
        Task<string> unlock = Task.Run(() => auth.Unlock("123456"));
        Assert.True(started.Wait(5000));
        Assert.True(Task.Run(() => auth.Lock()).Wait(2000));
        release.Set();
        auth.Require(unlock.Result);
    }

    [Fact]
    public void StoreKeepsThePinThroughTheWindowsDerive() {
        // Uses the store's own derive and data folder. A token from the first store is refused by
        // the second, so each store instance needs its own Unlock, and a wrong PIN is refused too.
        // Configure only succeeds with the fresh token, and a third store reads back the saved
        // currency.
        if (System.IO.Directory.Exists(Paths.Data)) System.IO.Directory.Delete(Paths.Data, true);
        string token = new EconomyStore().Owner.Setup("13572468");
        var store = new EconomyStore();
        Assert.True(store.Owner.Configured);
        Assert.Throws<UnauthorizedAccessException>(() => store.Configure(token, "Stars", 3, 30, 1023, true, 500, false));
        Assert.Throws<UnauthorizedAccessException>(() => store.Owner.Unlock("13572460"));
        token = store.Owner.Unlock("13572468");
        store.Configure(token, "Stars", 3, 30, 1023, true, 500, false);
        Assert.Equal("Stars", new EconomyStore().Snapshot().Currency);
    }
}
}

/*
 * Round-trips the economy through portable save text. Encode wraps a snapshot as JSON carrying
 * format, version and platform, ReadFile and Decode check it, and ImportSave needs an owner token
 * from Unlock. Tests that use EconomyStore share the data folder, so they run in one collection.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ZalveRia.Tests {
[Collection("EconomyStore")]
public class PortableSaveTests {
    /// <summary>
    /// Hashes the UTF-8 PIN with HMAC-SHA256 keyed by the salt, and serves as the key function the
    /// store uses for its PIN checks.
    /// </summary>
    static byte[] Derive(string pin, byte[] salt, int rounds) { return new System.Security.Cryptography.HMACSHA256(salt).ComputeHash(Encoding.UTF8.GetBytes(pin)); }

    [Fact]
    public void ExportImportAndRestoreTheBackup() {
        if (Directory.Exists(Paths.Data)) Directory.Delete(Paths.Data, true);
        var store = new EconomyStore(Derive);
        // The token from Setup authorizes configuration only until Lock, and the Configure call
        // further down expects it to be refused.
        string token = store.Owner.Setup("123456");
        store.ConfigureAll(token, "Stars", 3, 30, 1023, true, 500, false, new[] { 60, 80, 100, 24, 40, 20 }, 63, 0);
        store.Owner.Lock();
        store.BuyAndEquip(0, 60, 0, "rain", "none");
        EconomyState exported = store.Snapshot();
        string file = Path.Combine(Paths.Data, "move.frsave");
        File.WriteAllText(file, PortableSave.Encode(exported, "Desktop"), new UTF8Encoding(false));
        Assert.Contains("\"platform\":\"Desktop\"", File.ReadAllText(file));

        // This purchase happens after the export, so the import must roll it back. The store's
        // backup then holds the state from just before the import.
        store.Buy(1, 80);
        EconomyState next = PortableSave.Decode(PortableSave.ReadFile(file));
        Assert.Throws<UnauthorizedAccessException>(() => store.ImportSave(next, null));
        // Importing clears the pending style reaction and puts Ravi in classic, so the exported
        // copy is changed the same way. The two encodings are then compared as text.
        store.ImportSave(next, store.Owner.Unlock("123456"));
        exported.PendingStyleReaction = 0; exported.RaviOutfit = "classic";
        Assert.Equal(PortableSave.Encode(exported, "x"), PortableSave.Encode(store.Snapshot(), "x"));
        // A fresh store reads the saved state from disk: 500 Stars minus the 60-Star purchase
        // gives 440.
        Assert.Equal("Wallet: 440 Stars\r\nCompleted moments: 0 · bond level 1 (New company)\r\nScrapbook: 1 / 8 pages\r\nOutfits: Felix in Rainy Day, Ravi in Classic\r\nCandy: 0",
            PortableSave.Summary(new EconomyStore(Derive).Snapshot()));
        Assert.Throws<UnauthorizedAccessException>(() => store.Configure(token, "Gems", 3, 30, 1023, true, 1, false));

        EconomyState backup = store.ReadBackup();
        // The backup is the state just before import. Items 0 and 1 are owned, giving 3, and 440 −
        // 80 leaves 360 Stars.
        Assert.Equal(3, backup.OwnedItems);
        store.ImportSave(backup, store.Owner.Unlock("123456"));
        Assert.Equal(360, store.Snapshot().Balance);
    }

    [Theory]
    [InlineData("", "not a Felix")]
    [InlineData("hello", "not a Felix")]
    [InlineData("[1,2]", "not a Felix")]
    [InlineData("{\"format\":\"other-save\",\"version\":1,\"state\":{}}", "not a Felix")]
    [InlineData("{\"format\":\"felix-ravi-save\",\"version\":1,\"state\":3}", "not a Felix")]
    [InlineData("{\"format\":\"felix-ravi-save\",\"version\":2,\"state\":{}}", "can't read")]
    [InlineData("{\"format\":\"felix-ravi-save\",\"version\":1,\"state\":{\"Balance\":\"lots\"}}", "damaged")]
    [InlineData("{\"format\":\"felix-ravi-save\",\"version\":1,\"state\":{\"Life\":null}}", "damaged")]
    [InlineData("{\"format\":\"felix-ravi-save\",\"version\":1,\"state\":{\"Balance\":-5}}", "wallet settings")]
    [InlineData("{\"format\":\"felix-ravi-save\",\"version\":1,\"state\":{\"FelixOutfit\":\"rain\"}}", "Unlock that item")]
    [InlineData("{\"format\":\"felix-ravi-save\",\"version\":1,\"state\":{\"Life\":{\"RoomX\":null}}}", "room and memories")]
    public void DecodeRefusesWhatIsNotAValidSave(string text, string message) {
        // Each case must fail with an InvalidDataException whose message contains the given
        // phrase. The cases cover wrong shape or format, an unknown version, a bad field type or
        // null, a negative balance, an outfit not owned, and a null room list.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => PortableSave.Decode(text)).Message);
    }

    [Fact]
    public void SavesAreCappedAt64KiB() {
        string small = PortableSave.Encode(new EconomyState(), "Desktop");
        Assert.Equal(0, PortableSave.Decode(small).Balance);
        // 'é' takes two bytes in UTF-8, so 32768 of them make 65536 bytes and push the text past
        // 64 KiB, although it is only about 33 thousand characters. The limit counts bytes.
        string big = small.Insert(1, "\"pad\":\"" + new string('é', 32768) + "\",");
        Assert.Throws<InvalidDataException>(() => PortableSave.Decode(big));
        string file = Path.GetTempFileName();
        try {
            // 65537 bytes is one byte past 64 KiB.
            File.WriteAllBytes(file, new byte[65537]);
            Assert.Throws<InvalidDataException>(() => PortableSave.ReadFile(file));
        } finally { File.Delete(file); }
    }
}
}

/*
 * The rules the jobs rest on: settings guards, the record's text and identity, the record files,
 * the slot and player keys, the rank gate, the open key's refusals, recovery's refusals and the
 * menus that block the keys.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using QuantumStorage.Core;
using UnityEngine;
using Xunit;

namespace QuantumStorage.Tests;

/// <summary>
/// Checks the mod's rules: settings guards, the ledger's text format and save identity, the record
/// files on disk, the slot and player keys, the rank gate, the open key's refusals, recovery's
/// refusals and the menus that block the keys. Some tests call ModSettings, BagLedger, StateStore
/// and GameBridge directly. Others feed command scripts to Run and search the returned log for the
/// player-facing messages. Game state such as LoadManager, Player.Local, the inventory and placed
/// objects carries over between Run calls within a test, so later commands depend on what earlier
/// ones loaded, bought, placed or moved.
/// </summary>
public sealed class RuleTests : HostTest
{
    [Fact]
    public void SettingsClampThePriceAndFallBackOnKeysTheyCannotRead()
    {
        Directory.CreateDirectory("UserData");
        // The config sets a negative Price, an OpenKey padded with spaces in lower case and a
        // BuyKey that names no key, so one read covers clamping, trimming with case-insensitive
        // parsing, and the fallback to F8.
        File.WriteAllText("UserData/MelonPreferences.cfg", "[QuantumStorage]\nPrice = -5\nOpenKey = \" k \"\nBuyKey = \"NoSuchKey\"\n");
        ModSettings settings = ModSettings.Create();
        Assert.Equal(0f, settings.SafePrice);
        Assert.Equal((KeyCode.K, KeyCode.F8), (settings.OpenCode, settings.BuyCode));
        // Outside the 0 to 1,000,000 range, NaN reads as 0 and 2,000,000 is capped at 1,000,000.
        // An empty OpenKey falls back to B.
        settings.Price.Value = float.NaN;
        Assert.Equal(0f, settings.SafePrice);
        settings.Price.Value = 2000000f;
        Assert.Equal(1000000f, settings.SafePrice);
        settings.OpenKey.Value = "";
        Assert.Equal(KeyCode.B, settings.OpenCode);
    }

    [Fact]
    public void TheRecordTextKeepsAwkwardKeysAndNamesAndRefusesTextItCannotRead()
    {
        BagLedger ledger = new BagLedger("Slot 1", 42L);
        // MarkBought reports true only the first time for a key. The key mixes '=', '|' and a tab
        // to prove those characters survive the text format.
        Assert.True(ledger.MarkBought("a=b|c\td"));
        Assert.False(ledger.MarkBought("a=b|c\td"));
        Assert.False(ledger.Bind("name:Zoë", "", "Zoë"));
        // The label holds a real newline, a literal backslash-n, a carriage return, a tab and a
        // pipe. All of them must round-trip without being confused with one another.
        Assert.True(ledger.Bind("name:Zoë = Ünal", "guid-1", "Zoë\nthe \\n second\r\t|"));
        BagLedger back = BagLedger.Parse(ledger.Serialize(), "Slot 1", 42L);
        Assert.Equal(new[] { "a=b|c\td", "name:Zoë = Ünal" }, back.Players.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.True(back.Players["a=b|c\td"].Bought);
        PlayerBag zoe = back.Players["name:Zoë = Ünal"];
        Assert.Equal((false, "guid-1", "Zoë\nthe \\n second\r\t|"), (zoe.Bought, zoe.BagGuid, zoe.Label));
        Assert.Equal((false, 42L), (back.IdentityReset, back.SaveCreatedTicks));
        // A lone player line without the rest of what Serialize writes is refused rather than read
        // as an empty record.
        Assert.Throws<FormatException>(() => BagLedger.Parse("player\tx\t1\t\t", "Slot 1", 42L));
        // One unknown escape, \q, fails the whole parse even though every line before it is valid.
        Assert.Throws<FormatException>(() => BagLedger.Parse(ledger.Serialize() + "player\tx\\q\t1\t\t\n", "Slot 1", 42L));
    }

    [Fact]
    public void ARecordFromAnotherSaveResetsAndARecordWithoutTicksTakesTheLiveOnes()
    {
        BagLedger old = new BagLedger("Slot_1", 100L);
        old.MarkBought("host");
        // The stored ticks are 100 and the live ticks are 200, so the record belongs to another
        // save. It is reset to no players and takes the live 200.
        BagLedger other = BagLedger.Parse(old.Serialize(), "Slot_1", 200L);
        Assert.True(other.IdentityReset);
        Assert.Empty(other.Players);
        Assert.Equal(200L, other.SaveCreatedTicks);

        // Live ticks of 0 mean the save's identity is unknown, so the record is kept with its own
        // 100.
        BagLedger unknownLive = BagLedger.Parse(old.Serialize(), "Slot_1", 0L);
        Assert.Equal((false, 100L), (unknownLive.IdentityReset, unknownLive.SaveCreatedTicks));

        // A record stamped with 0 ticks adopts the live 300 on parse and keeps its players.
        old.SetSaveIdentity("Slot_1", 0L);
        BagLedger stamped = BagLedger.Parse(old.Serialize(), "Slot_1", 300L);
        Assert.Equal((false, 300L, true), (stamped.IdentityReset, stamped.SaveCreatedTicks, stamped.Players["host"].Bought));
    }

    [Fact]
    public void TheStoreKeepsABackupAndStartsEmptyOnAnUnreadableFileWithoutTouchingIt()
    {
        StateStore store = new StateStore();
        BagLedger first = new BagLedger("Save 1", 1L);
        first.MarkBought("first");
        BagLedger second = new BagLedger("Save 1", 1L);
        second.MarkBought("second");
        // The second save moves the first record into the .bak file. The slot's space becomes an
        // underscore in the file name.
        Assert.True(store.Save(first));
        Assert.True(store.Save(second));
        string path = store.PathFor("Save 1");
        Assert.Equal("bags_Save_1.txt", Path.GetFileName(path));
        Assert.Contains("player\tfirst\t1", File.ReadAllText(path + ".bak"));
        Assert.Contains("player\tsecond\t1", File.ReadAllText(path));

        // An unreadable file makes Load return an empty ledger and set LastError, and the file's
        // bytes are left unchanged.
        File.WriteAllText(path, "not a record");
        Assert.Empty(store.Load("Save 1", 1L).Players);
        Assert.NotNull(store.LastError);
        Assert.Equal("not a record", File.ReadAllText(path));
    }

    [Fact]
    public void TheSlotIsTheLastFolderOfTheSaveAndLongPlayerKeysAreCut()
    {
        Run("load Slot_1");
        LoadManager lm = Singleton<LoadManager>.Instance;
        // Mixed trailing separators are stripped so the last folder, "Slot 2", is used. An empty
        // path falls back to the slot given to load.
        lm.LoadedGameFolderPath = "C:\\Saves\\Slot 2\\/";
        Assert.Equal("Slot 2", GameBridge.SlotName());
        lm.LoadedGameFolderPath = "";
        Assert.Equal("Slot_1", GameBridge.SlotName());

        // A 150-character player code is cut to 120. With no code, the name is used instead: it is
        // cut to 100 and prefixed "name:". With no local player, the key is "local".
        Player.Local.PlayerCode = new string('c', 150);
        Assert.Equal(new string('c', 120), GameBridge.PlayerKey());
        Player.Local.PlayerCode = "";
        Player.Local.PlayerName = new string('n', 150);
        Assert.Equal("name:" + new string('n', 100), GameBridge.PlayerKey());
        Player.Local = null;
        Assert.Equal("local", GameBridge.PlayerKey());
    }

    [Fact]
    public void TheListingNeedsTierOneAtBagmanAndAnyTierAbove()
    {
        // At Bagman tier 0 the listing is absent, while Enforcer tier 0 shows it at $7500.
        Assert.DoesNotContain("Quantum Backpack $", Run("load Slot_1", "rank Bagman 0", "wait 2", "look"));
        Assert.Contains("Quantum Backpack $7500", Run("rank Enforcer 0", "wait 2", "look"));
    }

    [Fact]
    public void TheOpenKeyRefusesWithAReasonForEachCase()
    {
        string log = Run("load Slot_1 2026-03-01", "key B");
        Assert.Contains("Buy the Quantum Backpack at the hardware store from Bagman I.", log);
        Assert.Contains("bag panel opened.", log);
        // After the purchase, pressing B with the bag still carried asks the player to place it
        // first.
        Run("key F8", "rank Bagman 1", "wait 2", "buy");
        Assert.Contains("Place the backpack with the normal build menu, then press B near it.", Run("key B"));
        Assert.Contains("No placed Quantum Backpack was found.", Run("place 20 0", "key B"));

        // Another player holds the host's unbound bag open.
        Player other = new GameObject("Other").AddComponent<Player>();
        // The first placeable storage found is given another player as its accessor, so the host's
        // unbound bag counts as in use. This yields both the open refusal and the auto-bind skip.
        UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>()[0].StorageEntity.CurrentAccessor = other;
        string busy = Run("move 14 0", "key B", "move 19 0");
        Assert.Contains("Another player is using that backpack.", busy);
        Assert.Contains("auto-bind skipped: another player is using the nearest backpack.", busy);

        // A guest buys and binds a bag of their own; the host may not take it.
        Assert.Contains("auto-bound the placed backpack for guest.", Run("player guest Guest", "wait 2", "buy", "move 50 0", "place 50 0"));
        // Back as host near the guest's bound bag, both auto-bind and opening refuse it.
        string claimed = Run("player host Host", "move 50 0", "key B");
        Assert.Contains("auto-bind skipped: the nearest backpack belongs to another player.", claimed);
        Assert.Contains("That backpack is bound to another player.", claimed);
    }

    [Fact]
    public void RecoveryIsRefusedWhileTheBagIsNotReallyGone()
    {
        Bought();
        // Recovery is tried in three states: bag in the inventory, bag placed while the player is
        // away, and bag placed near the player. Each state gives its own refusal.
        Run("key F8");
        QuantumStorageMod.Instance.RecoverBackpack();
        Assert.Contains("The backpack is already in your inventory.", Run("wait 0"));
        Run("place 20 0");
        QuantumStorageMod.Instance.RecoverBackpack();
        Assert.Contains("A backpack is already in the world. Press B near yours to bind it.", Run("wait 0"));
        Run("move 20 0");
        QuantumStorageMod.Instance.RecoverBackpack();
        Assert.Contains("Your backpack is already placed.", Run("wait 0"));
        Run("destroy");
        // After the bag is destroyed, locking every slot leaves no room, so recovery asks for a
        // free slot.
        foreach (ItemSlot slot in PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots()) slot.IsLocked = true;
        QuantumStorageMod.Instance.RecoverBackpack();
        Assert.Contains("Free an inventory slot first.", Run("wait 0"));
    }

    [Fact]
    public void EveryGameMenuAndTheStorageMenuBlockTheKeys()
    {
        Run("load Slot_1");
        Assert.True(GameBridge.CanUseGameplayKey());
        // Opening the phone or the shop each blocks the keys, and the menu name labels a failing
        // assert.
        foreach (string menu in new[] { "phone", "shop" })
        {
            Run("open " + menu);
            Assert.False(GameBridge.CanUseGameplayKey(), menu);
            Run("close " + menu);
        }
        // The GameplayMenu and TextInputScreen flags each block the keys on their own. With both
        // cleared, the keys work again.
        Singleton<GameplayMenu>.Instance.IsOpen = true;
        Assert.False(GameBridge.CanUseGameplayKey());
        Singleton<GameplayMenu>.Instance.IsOpen = false;
        Singleton<TextInputScreen>.Instance.IsOpen = true;
        Assert.False(GameBridge.CanUseGameplayKey());
        Singleton<TextInputScreen>.Instance.IsOpen = false;
        Assert.True(GameBridge.CanUseGameplayKey());
    }
}

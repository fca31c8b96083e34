/*
 * One test a job, each driven from the example's commands as a player would.
 */
using System;
using System.IO;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using UnityEngine;
using Xunit;

namespace QuantumStorage.Tests;

/// <summary>
/// Each fact gets a new instance, so it gets a fresh working folder and a world that starts on its
/// first Run; Bought and Restart come from HostTest.
/// </summary>
public sealed class JobTests : HostTest
{
    [Fact]
    public void TheLoaderStartsTheModWhichLogsVersionKeysPriceAndRecordFolder()
    {
        // With no commands, Run only starts the world, so the log holds what the loader and the
        // mod print at start.
        string log = Run();
        Assert.Contains("[Quantum Storage] Quantum Storage v1.0.0 loaded.", log);
        Assert.Contains("Status panel: F8   open bag: B   price: $7500", log);
        // The record folder lies under the temporary working folder that HostTest's constructor
        // switched to, so the expected path is built from the current directory.
        Assert.Contains("State: " + Path.Combine(Directory.GetCurrentDirectory(), "UserData", "QuantumStorage"), log);
    }

    [Fact]
    public void SettingsComeFromTheMelonPreferencesFile()
    {
        // The file must exist before the first Run, because a category reads its section of the
        // file when it is created at start, and values written later are not read back. The string
        // value is quoted, as FromText expects.
        Directory.CreateDirectory("UserData");
        File.WriteAllText("UserData/MelonPreferences.cfg", "[QuantumStorage]\nPrice = 9000\nOpenKey = \"K\"\nNotifications = false\n");
        Assert.Contains("Status panel: F8   open bag: K   price: $9000", Run());
        // Nothing has been bought yet, so the configured open key K gets the purchase hint, and
        // with Notifications off no notification line is printed.
        string refused = Run("load Slot_1", "key K");
        Assert.Contains("Buy the Quantum Backpack at the hardware store from Bagman I.", refused);
        Assert.DoesNotContain("[notification]", refused);
        // Once Enabled is turned off, neither F8 nor the open key opens the bag panel.
        Assert.Contains("  (panel closed)", Run("set Enabled false"));
        Assert.DoesNotContain("bag panel opened", Run("key F8", "key K"));
    }

    [Fact]
    public void TheBackpackIsAClosetCloneWithItsOwnIdentityAndAPurpleIcon()
    {
        Assert.Contains("registered quantum_backpack from smallstoragecloset.", Run("wait 0"));
        BuildableItemDefinition bag = (BuildableItemDefinition)Registry.GetItem("quantum_backpack");
        Assert.Equal("Quantum Backpack", bag.Name);
        Assert.Equal(7500f, bag.BasePurchasePrice);
        Assert.Equal((ERank.Bagman, 1), (bag.RequiredRank.Rank, bag.RequiredRank.Tier));
        Assert.NotNull(bag.BuiltItem);
        Assert.Equal("Small Storage Closet", Registry.GetItem("smallstoragecloset").Name);
        // With 128 as the row width, 90 * 128 + 64 = 11584 picks column 64 of row 90, with rows
        // counted from the bottom.
        Color32 body = bag.Icon.texture.GetPixels32()[90 * 128 + 64];
        Assert.Equal(new byte[] { 126, 55, 224, 255 }, new[] { body.r, body.g, body.b, body.a });

        Restart();
        Run();
        // The item is added to the registry after the world starts but before the wait, so the mod
        // finds the ID taken and reuses that item; Assert.Same checks that it is the same object,
        // not just one with the same ID.
        BuildableItemDefinition earlier = new BuildableItemDefinition { ID = "quantum_backpack" };
        Singleton<Registry>.Instance.AddToRegistry(earlier);
        Assert.Contains("using the already-registered quantum_backpack.", Run("wait 1"));
        Assert.Same(earlier, Registry.GetItem("quantum_backpack"));
    }

    [Fact]
    public void TheHardwareStoreListsTheBackpackFromBagmanOneAtThePriceSetting()
    {
        // The listing depends on rank: it is absent at the starting rank and appears once the rank
        // is Bagman I.
        Assert.DoesNotContain("Quantum Backpack $", Run("load Slot_1", "wait 2", "look"));
        Assert.Contains("Hardware Store: Grow Tent $40, Quantum Backpack $7500", Run("rank Bagman 1", "wait 2", "look"));
        Assert.Contains("Quantum Backpack $9000", Run("set Price 9000", "wait 1", "look"));
    }

    [Fact]
    public void BuyingMarksTheRecordSavesItClosesTheShopAndWithdrawsTheListing()
    {
        string log = Bought();
        Assert.Contains("marked the backpack bought from the hardware store for host.", log);
        Assert.Contains("[notification] Quantum Backpack bought", log);
        Assert.Contains("player\thost\t1", File.ReadAllText(RecordPath));
        // The newline straight after the closet's price shows that nothing follows it in the list.
        Assert.Contains("Hardware Store: Grow Tent $40" + Environment.NewLine, Run("look"));
    }

    [Fact]
    public void TheRecordOutlivesTheGameAndANewSaveInTheSameSlotStartsClean()
    {
        Bought();
        Restart();
        // The same slot and date after a restart keep the record, so the panel shows no price. A
        // new date in the same slot counts as a different save.
        Assert.DoesNotContain("Price: $", Run("load Slot_1 2026-03-01", "key F8"));
        string log = Run("load Slot_1 2026-07-01", "key F8");
        Assert.Contains("the old bag record belonged to a different save; the new save starts clean.", log);
        Assert.Contains("Price: $7500", log);
    }

    [Fact]
    public void PlacedBackpacksArePurpleReachableAndLabelled()
    {
        Bought();
        string look = Run("place 10 0", "look");
        // Placed at (10, 0), the bag stays unbound; after the player moves to (9, 0) and a wait,
        // it is bound.
        Assert.Contains("\"Quantum Backpack\", \"Unbound — press B near it\", reach 10000, tint RGBA(0.560, 0.200, 0.920, 1.000)", look);
        Assert.Contains("\"Bound to Host\"", Run("move 9 0", "wait 1", "look"));
    }

    [Fact]
    public void ABuyerStandingNearAPlacedBagIsBoundToIt()
    {
        Bought();
        string log = Run("place 2 0");
        Assert.Contains("auto-bound the placed backpack for host.", log);
        Assert.Contains("[notification] Quantum Backpack bound", log);
        // The record line now holds five tab-separated fields: the bought flag, then a
        // 36-character GUID and the owner's name.
        Assert.Matches("player\thost\t1\t[0-9a-f-]{36}\tHost", File.ReadAllText(RecordPath));
    }

    [Fact]
    public void BBindsTheNearestBagThenOpensTheBoundBagFromAnywhereAndASecondBClosesIt()
    {
        Bought();
        string log = Run("place 6 0", "key B");
        Assert.Contains("Quantum Backpack bound to you.", log);
        Assert.Contains("opened the bound backpack from Host.", log);
        Assert.Contains("Storage menu: closed", Run("key B", "look"));
        // Standing far away at (300, 40), pressing B still opens the bag left at (6, 0).
        Assert.Contains("Storage menu: open on \"Quantum Backpack\" at (6, 0)", Run("move 300 40", "key B", "look"));
    }

    [Fact]
    public void F8ShowsTheStatusPanelWithLookOffAndTheCursorFree()
    {
        string open = Run("load Slot_1", "key F8", "look");
        Assert.Contains("  | Price: $7500", open);
        Assert.Contains("Camera look: off; cursor: None, visible", open);
        string closed = Run("key F8", "look");
        Assert.Contains("  (panel closed)", closed);
        Assert.Contains("Camera look: on; cursor: Locked, hidden", closed);
    }

    [Fact]
    public void OpenBackpackButtonOpensTheBoundBag()
    {
        Bought();
        // A button reports a click only when the queued text equals its label exactly.
        string log = Run("place 2 0", "move 300 40", "key F8", "click OPEN BACKPACK", "look");
        Assert.Contains("opened the bound backpack from Host.", log);
        Assert.Contains("Storage menu: open on \"Quantum Backpack\" at (2, 0)", log);
    }

    [Fact]
    public void RecoverGivesAFreeReplacementForALostBagAndUnbindsTheRecord()
    {
        Bought();
        Assert.Contains("Your bound backpack is not in this world. Press F8 to recover it.", Run("place 2 0", "destroy", "key B"));
        string log = Run("key F8", "click RECOVER LOST BACKPACK", "look");
        Assert.Contains("recovered a lost Quantum Backpack for host.", log);
        Assert.Contains("Inventory: Quantum Backpack x1", log);
        // After recovery, the GUID and name fields are empty, so the line ends in two tabs and a
        // bare \n on every platform.
        Assert.Contains("player\thost\t1\t\t" + Environment.NewLine.Replace("\r", ""), File.ReadAllText(RecordPath));
    }

    [Fact]
    public void AnOpenGameMenuBlocksTheKeysClosesThePanelAndHoldsBackLookUntilItCloses()
    {
        Run("load Slot_1", "key F8");
        string paused = Run("open pause", "key F8", "key B", "look");
        Assert.Contains("  (panel closed)", paused);
        Assert.DoesNotContain("bag panel opened", paused);
        Assert.Contains("Camera look: off", paused);
        Assert.Contains("Camera look: on; cursor: Locked", Run("close pause", "look"));
        // isFocused is a static that the host sets, so the test can clear it to show that keys are
        // ignored without focus.
        Application.isFocused = false;
        Assert.DoesNotContain("bag panel opened", Run("key F8"));
    }
}

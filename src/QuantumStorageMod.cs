/*
 * Runs the mod's per-frame loop. While in game, OnUpdate keeps a ledger loaded for the current
 * save slot, marks the bag bought once the item appears in inventory, lets BagTracker track and
 * record placed bags, and lets ShopIntegration add or remove the shop entry. The open and status
 * keys are routed from here, and every ledger change is written through SaveLedger. Leaving the
 * game drops the ledger and slot so the next load starts fresh. ShopIntegration adds an unlimited
 * listing to the scene shop that sells the grow tent and removes it once the current player has
 * bought a bag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using MelonLoader;
using QuantumStorage.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;

[assembly: MelonInfo(typeof(QuantumStorage.QuantumStorageMod), "Quantum Storage", "1.0.0", "Quantum Storage developers")]

namespace QuantumStorage;

public sealed class QuantumStorageMod : MelonMod
{
    /// <summary>
    /// Set in OnInitializeMelon; until then Log writes nothing.
    /// </summary>
    internal static QuantumStorageMod Instance { get; private set; }

    private ModSettings _settings;

    private StateStore _store;

    private BagLedger _ledger;

    private BagTracker _tracker;

    private PurchasePanel _panel;

    /// <summary>
    /// Slot name and creation ticks of the loaded ledger; EnsureLedger compares the live save
    /// against the slot name to detect a switch.
    /// </summary>
    private string _slot;

    private long _created;

    /// <summary>
    /// Set after the first record-loaded log line and cleared on leaving the game, so that line is
    /// written once per session.
    /// </summary>
    private bool _loggedRecordLoad;

    internal BagLedger Ledger => _ledger;

    /// <summary>
    /// Null whenever no ledger is loaded, which the panel shows as the save still loading.
    /// </summary>
    internal PlayerBag CurrentBag => _ledger?.Get(GameBridge.PlayerKey());

    internal float Price => _settings != null ? _settings.SafePrice : 7500f;

    // Does this player's bound bag exist in the current slot?
    internal bool BoundBagPresent
    {
        get
        {
            PlayerBag b = CurrentBag;
            return b != null && b.HasPlacedBag && _tracker != null &&
                   _tracker.FindByGuid(b.BagGuid) != null;
        }
    }

    /// <summary>
    /// Counts any tracked bag in the world, bound or not.
    /// </summary>
    internal bool HasWorldBag => _tracker != null && _tracker.Bags.Count > 0;

    internal bool HasBagInInventory()
    {
        return GameBridge.HasItem("quantum_backpack");
    }


    // ----- Melon lifecycle -----------------------------------------

    public override void OnInitializeMelon()
    {
        Instance = this;
        _settings = ModSettings.Create();
        _store = new StateStore();
        _tracker = new BagTracker();
        _panel = new PurchasePanel(this);

        Log($"Quantum Storage v{Info.Version} loaded.");
        Log($"Status panel: {_settings.BuyCode}   open bag: {_settings.OpenCode}   price: ${Mathf.RoundToInt(_settings.SafePrice)}");
        Log($"State: {_store.RootPath}");
    }

    public override void OnUpdate()
    {
        if (_settings == null)
        {
            return;
        }

        if (_panel != null)
        {
            // Runs before the Enabled check, so a panel closed by turning the mod off still gives
            // back look and cursor.
            _panel.TickRestore();
        }

        if (!_settings.Enabled.Value)
        {
            if (_panel != null)
            {
                _panel.Close();
            }
            return;
        }

        Catalog.EnsureRegistered();

        // Outside the game all per-save state is cleared, so returning to a different save loads
        // that save's own record.
        if (!GameBridge.InGame())
        {
            if (_panel != null)
            {
                _panel.Close();
            }
            _ledger = null;
            _slot = null;
            _created = 0L;
            _loggedRecordLoad = false;
            return;
        }

        try
        {
            EnsureLedger();
            // The ledger stays null until the save reports a slot name.
            if (_ledger == null)
            {
                return;
            }
            TrackShopPurchase();
            string key = GameBridge.PlayerKey();
            // SaveLedger is passed in so the tracker can write the record after its own changes.
            _tracker.Tick(_ledger, key, GameBridge.PlayerName(), SaveLedger);
            ShopIntegration.Tick(this);

            if (_panel.IsOpen && !GameBridge.CanUseGameplayKey())
            {
                _panel.Close();
            }

            // B first closes an open storage menu, so a second press shuts the bag; while the
            // panel is open or gameplay keys are blocked the press does nothing. The return skips
            // the status key check for that frame.
            if (Input.GetKeyDown(_settings.OpenCode))
            {
                if (GameBridge.CloseStorageIfOpen())
                {
                }
                else if (_panel.IsOpen || !GameBridge.CanUseGameplayKey())
                {
                }
                else
                {
                    HandleOpenKey();
                }
                return;
            }

            if (Input.GetKeyDown(_settings.BuyCode))
            {
                if (_panel.IsOpen)
                {
                    _panel.Close();
                }
                else if (GameBridge.CanUseGameplayKey())
                {
                    _panel.Open();
                }
            }
        }
        catch (Exception ex)
        {
            Log("update failed: " + ex);
        }
    }

    public override void OnGUI()
    {
        if (_settings == null || !_settings.Enabled.Value)
        {
            return;
        }
        if (_panel != null)
        {
            _panel.Draw();
        }
    }

    public override void OnApplicationQuit()
    {
        if (_panel != null)
        {
            _panel.Close();
        }
        SaveLedger();
    }


    // ----- Ledger --------------------------------------------------

    private void EnsureLedger()
    {
        string slot = GameBridge.SlotName();
        // An empty slot name means no save is loaded yet, so nothing is loaded or replaced.
        if (string.IsNullOrEmpty(slot))
        {
            return;
        }
        long created = GameBridge.SaveCreatedTicks();
        // Same slot: only the save identity is checked. If the record has no creation ticks yet,
        // the live ticks are stamped in and saved; if its ticks differ, for example because a new
        // save reused the slot name, the old record is saved and a fresh one is loaded.
        if (_ledger != null && string.Equals(slot, _slot, StringComparison.OrdinalIgnoreCase))
        {
            if (created > 0L)
            {
                if (_ledger.SaveCreatedTicks <= 0L)
                {
                    _ledger.SetSaveIdentity(slot, created);
                    SaveLedger();
                }
                else if (_ledger.SaveCreatedTicks != created)
                {
                    Log("the save identity changed; starting a new Quantum Storage record for " + slot + ".");
                    SaveLedger();
                    _ledger = _store.Load(slot, created);
                    _slot = slot;
                    _created = created;
                    if (_ledger.IdentityReset)
                    {
                        SaveLedger();
                    }
                }
            }
            return;
        }

        // The outgoing ledger is written before being replaced; with none loaded, SaveLedger
        // returns at once.
        SaveLedger();
        _ledger = _store.Load(slot, created);
        _slot = slot;
        _created = created;
        // When Load reports IdentityReset, the clean record is written straight away.
        if (_ledger.IdentityReset)
        {
            SaveLedger();
            Log("the old bag record belonged to a different save; the new save starts clean.");
        }
        if (!_loggedRecordLoad)
        {
            _loggedRecordLoad = true;
            Log("loaded bag record for " + slot + " (" + created + ").");
        }
    }

    internal void SaveLedger()
    {
        if (_ledger == null || _store == null)
        {
            return;
        }
        // A ledger without a slot name is never written.
        if (string.IsNullOrEmpty(_ledger.SaveSlot))
        {
            return;
        }
        if (!_store.Save(_ledger))
        {
            Log("could not save the bag record: " + _store.LastError);
        }
    }

    private void HandleOpenKey()
    {
        PlayerBag bag = CurrentBag;
        // A player who has not bought the bag gets the hint and the panel instead of a lookup.
        if (bag == null || !bag.Bought)
        {
            Status("Buy the Quantum Backpack at the hardware store from Bagman I.", true);
            _panel.Open();
            return;
        }

        string player = GameBridge.PlayerKey();
        // Refreshes the tracker first so the guid lookup and the nearest-bag search see the
        // current world.
        _tracker.Refresh(_ledger, player);

        PlaceableStorageEntity placed = _tracker.FindByGuid(bag.BagGuid);

        // Binding happens only when the player's record has no guid. The nearest tracked bag
        // within a distance of 8 is claimed only if it has a guid, nobody else is using it, and no
        // other player's record holds it. After a successful bind, the same press opens the bag.
        if (placed == null && string.IsNullOrEmpty(bag.BagGuid))
        {
            placed = _tracker.NearestWithin(8f);
            if (placed != null)
            {
                string guid = BagTracker.GuidOf(placed);
                if (string.IsNullOrEmpty(guid))
                {
                    Status("That backpack could not be bound. Try again.", true);
                    return;
                }
                if (BagTracker.InUseByOther(placed))
                {
                    Status("Another player is using that backpack.", true);
                    return;
                }
                if (BagTracker.ClaimedByOther(_ledger, player, guid))
                {
                    Status("That backpack is bound to another player.", true);
                    return;
                }
                if (!_ledger.Bind(player, guid, GameBridge.PlayerName()))
                {
                    Status("That backpack could not be bound. Try again.", true);
                    return;
                }
                SaveLedger();
                Status("Quantum Backpack bound to you.", true);
            }
        }

        // The message follows the same order as the panel: bound but missing, carried but not
        // placed, then nothing found.
        if (placed == null)
        {
            if (bag.HasPlacedBag)
            {
                Status("Your bound backpack is not in this world. Press F8 to recover it.", true);
            }
            else if (HasBagInInventory())
            {
                Status("Place the backpack with the normal build menu, then press B near it.", true);
            }
            else
            {
                Status("No placed Quantum Backpack was found. Press F8 for status and recovery.", true);
            }
            return;
        }

        OpenBag(placed);
    }

    /// <summary>
    /// Panel-button variant of the open key: it never binds and reports only in the panel.
    /// </summary>
    internal void OpenBoundBag()
    {
        PlayerBag bag = CurrentBag;
        if (bag == null || !bag.Bought)
        {
            _panel.Status("Buy the Quantum Backpack at the hardware store from Bagman I.");
            return;
        }
        _tracker.Refresh(_ledger, GameBridge.PlayerKey());
        PlaceableStorageEntity placed = _tracker.FindByGuid(bag.BagGuid);
        if (placed == null)
        {
            _panel.Status("Your bound backpack is not in this world.");
            return;
        }
        OpenBag(placed);
    }

    private void OpenBag(PlaceableStorageEntity placed)
    {
        StorageEntity storage = placed != null ? placed.StorageEntity : null;
        // A placed bag whose StorageEntity is still null cannot be opened yet.
        if (storage == null)
        {
            Status("That backpack is still loading. Try again in a second.", true);
            return;
        }

        // A very large access distance and full access let the storage menu open far from the bag.
        storage.MaxAccessDistance = 10000f;
        storage.AccessSettings = StorageEntity.EAccessSettings.Full;
        storage.StorageEntityName = "Quantum Backpack";

        // The panel is closed before the storage menu opens, so it is not drawn over it.
        _panel.Close();

        if (!GameBridge.OpenStorage(storage))
        {
            Status("The storage menu is not ready yet. Try B again.", true);
            return;
        }
        Log("opened the bound backpack from " + GameBridge.PlayerName() + ".");
    }


    // ----- Purchase tracking ---------------------------------------

    // The backpack is sold by the hardware shop. A shop purchase puts the
    // item into inventory, so a player who holds one has bought the bag.
    private void TrackShopPurchase()
    {
        if (_ledger == null)
        {
            return;
        }
        string player = GameBridge.PlayerKey();
        PlayerBag bag = _ledger.Get(player);
        // Only a record that is not yet bought is changed, so the save, the listing removal and
        // the notification happen once per player.
        if (bag == null || bag.Bought)
        {
            return;
        }
        if (!GameBridge.HasItem("quantum_backpack"))
        {
            return;
        }
        if (_ledger.MarkBought(player))
        {
            SaveLedger();
            ShopIntegration.MarkSold();
            Log("marked the backpack bought from the hardware store for " + player + ".");
            GameBridge.Notify("Quantum Backpack bought", "Place it with the normal build menu. Press B to open it anywhere.");
        }
    }

    /// <summary>
    /// Gives a free replacement only when the bag is really gone. The checks run in order: not
    /// bought, bound bag present, one already carried, an unbound player with some bag in the
    /// world, no free slot, and catalog not ready. A replacement is given only if all pass.
    /// </summary>
    internal void RecoverBackpack()
    {
        if (_ledger == null)
        {
            return;
        }
        string player = GameBridge.PlayerKey();
        PlayerBag bag = _ledger.Get(player);
        if (bag == null || !bag.Bought)
        {
            _panel.Status("Buy the Quantum Backpack at the hardware store from Bagman I.");
            return;
        }
        _tracker.Refresh(_ledger, player);

        if (bag.HasPlacedBag && _tracker.FindByGuid(bag.BagGuid) != null)
        {
            _panel.Status("Your backpack is already placed.");
            return;
        }
        if (HasBagInInventory())
        {
            _panel.Status("The backpack is already in your inventory. Place it with the build menu.");
            return;
        }
        if (!bag.HasPlacedBag && HasWorldBag)
        {
            _panel.Status("A backpack is already in the world. Press B near yours to bind it.");
            return;
        }
        if (!GameBridge.HasFreeInventorySlot())
        {
            _panel.Status("Free an inventory slot first.");
            return;
        }

        if (!Catalog.EnsureRegistered() || Catalog.Definition == null)
        {
            _panel.Status("The catalog entry is not ready yet. Try again.");
            return;
        }

        if (!GameBridge.GiveItem(Catalog.Definition, 1))
        {
            _panel.Status("The replacement could not be added to your inventory.");
            return;
        }
        // Clearing the guid and label makes the record unbound again, so the next bag placed can
        // be bound by the open key.
        if (bag.HasPlacedBag)
        {
            bag.BagGuid = "";
            bag.Label = "";
        }
        SaveLedger();
        _panel.Status("Recovered a replacement backpack. Place it with the build menu.");
        GameBridge.Notify("Quantum Backpack recovered", "Place it with the build menu, then press B.");
        Log("recovered a lost Quantum Backpack for " + player + ".");
    }

    // ----- Output --------------------------------------------------

    private void Status(string message, bool notify)
    {
        // The text always goes to the panel and the log; a game notification is sent only when
        // asked for and notifications are on, or when settings are missing.
        if (_panel != null)
        {
            _panel.Status(message);
        }
        if (notify && (_settings == null || _settings.Notifications.Value))
        {
            GameBridge.Notify("Quantum Storage", message);
        }
        Log(message);
    }

    internal static void Log(string message)
    {
        if (Instance != null)
        {
            Instance.LoggerInstance.Msg(message);
        }
    }
}


/// <summary>
/// Adds the backpack listing to the hardware shop once the rank is reached, and withdraws it when
/// the current player has bought one. It remembers one shop and one listing between calls.
/// </summary>
internal static class ShopIntegration
{
    /// <summary>
    /// A shop is treated as the hardware store when it lists this item ID.
    /// </summary>
    private const string HardwareItemId = "growtent";

    private const string ListingName = "Quantum Backpack";

    private static ShopInterface _shop;

    private static ShopListing _listing;

    private static float _nextScan;

    internal static void Tick(QuantumStorageMod mod)
    {
        if (Time.unscaledTime < _nextScan)
        {
            return;
        }
        // Scans run at most once every 2 unscaled seconds; the timer advances before the work, so
        // a failing scan is also throttled.
        _nextScan = Time.unscaledTime + 2f;

        try
        {
            if (mod == null || mod.Ledger == null)
            {
                return;
            }

            PlayerBag bag = mod.CurrentBag;
            // Once this player owns a bag, the listing is withdrawn instead of added.
            if (bag != null && bag.Bought)
            {
                RemoveListing();
                return;
            }

            if (!AtLeastBagmanOne())
            {
                return;
            }
            if (!Catalog.EnsureRegistered() || Catalog.Definition == null)
            {
                return;
            }

            ShopInterface shop = FindHardwareStore();
            if (shop == null)
            {
                return;
            }
            EnsureListing(shop, mod.Price);
        }
        catch (Exception ex)
        {
            QuantumStorageMod.Log("shop hook failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Any rank above Bagman passes, any rank below fails, and at exactly Bagman the tier must be 1
    /// or more: Bagman tier 0 gives false, tier 2 gives true.
    /// </summary>
    private static bool AtLeastBagmanOne()
    {
        LevelManager lm = NetworkSingleton<LevelManager>.Instance;
        if (lm == null)
        {
            return false;
        }

        if (lm.Rank > ERank.Bagman)
        {
            return true;
        }
        if (lm.Rank < ERank.Bagman)
        {
            return false;
        }
        return lm.Tier >= 1;
    }

    private static ShopInterface FindHardwareStore()
    {
        // FindObjectsOfTypeAll also returns assets and inactive objects; IsSceneObject keeps only
        // those that belong to a valid scene.
        ShopInterface[] all = Resources.FindObjectsOfTypeAll<ShopInterface>();
        if (all == null)
        {
            return null;
        }
        for (int i = 0; i < all.Length; i++)
        {
            ShopInterface shop = all[i];
            if (shop == null || shop.Listings == null)
            {
                continue;
            }
            if (!IsSceneObject(shop))
            {
                continue;
            }
            if (!HasGrowTent(shop))
            {
                continue;
            }
            return shop;
        }
        return null;
    }

    private static bool IsSceneObject(ShopInterface shop)
    {
        try
        {
            return shop.gameObject.scene.IsValid();
        }
        catch
        {
            return false;
        }
    }

    private static bool HasGrowTent(ShopInterface shop)
    {
        for (int i = 0; i < shop.Listings.Count; i++)
        {
            ShopListing listing = shop.Listings[i];
            if (listing == null || listing.Item == null)
            {
                continue;
            }
            if (listing.Item.ID == HardwareItemId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When the shop changes, the remembered listing is dropped. A listing still present only has
    /// its price updated, so a changed price setting applies within one scan. A listing removed
    /// from the shop is replaced with a new one.
    /// </summary>
    private static void EnsureListing(ShopInterface shop, float price)
    {
        if (_shop != shop)
        {
            _shop = shop;
            _listing = null;
        }
        if (_listing != null)
        {
            if (shop.Listings.Contains(_listing))
            {
                _listing.OverriddenPrice = price;
                return;
            }

            _listing = null;
        }

        // The new listing overrides the item's price, has unlimited stock, never restocks and
        // cannot be delivered; it is initialized against the shop before being added.
        ShopListing fresh = new ShopListing();
        fresh.name = ListingName;
        fresh.Item = Catalog.Definition;
        fresh.OverridePrice = true;
        fresh.OverriddenPrice = price;
        fresh.LimitedStock = false;
        fresh.DefaultStock = 0;
        fresh.RestockRate = ShopListing.ERestockRate.Never;
        fresh.CanBeDelivered = false;
        fresh.Initialize(shop);
        shop.Listings.Add(fresh);
        _listing = fresh;
        QuantumStorageMod.Log("added the Quantum Backpack to " + shop.ShopName + " (Bagman I).");
    }

    /// <summary>
    /// Closes the shop if it is open, then removes the listing; the reference is cleared even if
    /// either step throws.
    /// </summary>
    internal static void MarkSold()
    {
        if (_listing == null)
        {
            return;
        }
        try
        {
            if (_shop != null && _shop.IsOpen)
            {
                _shop.SetIsOpen(false);
            }
            if (_shop != null && _shop.Listings != null && _shop.Listings.Contains(_listing))
            {
                _shop.Listings.Remove(_listing);
            }
        }
        catch (Exception ex)
        {
            QuantumStorageMod.Log("could not clear the shop listing: " + ex.Message);
        }
        _listing = null;
    }

    private static void RemoveListing()
    {
        if (_listing == null)
        {
            return;
        }
        if (_shop == null || _shop.Listings == null)
        {
            _listing = null;
            return;
        }

        // While the shop is open, removal goes through MarkSold, which closes the shop first.
        if (_shop.IsOpen)
        {
            MarkSold();
            return;
        }

        if (_shop.Listings.Contains(_listing))
        {
            _shop.Listings.Remove(_listing);
            QuantumStorageMod.Log("removed the shop listing; this player already owns a backpack.");
        }
        _listing = null;
    }
}

/*
 * Wraps every read and action the mod needs from the running game in static methods that never let
 * an exception escape. Each query catches failures and falls back to a neutral answer (false,
 * null, 0, "local", "this player" or an empty list), so callers can poll it before the game scene,
 * the player or the menus exist. Most methods work on the local player or on scene singletons; the
 * only state kept here is a half-second cache of whether a shop is open and a cached player
 * camera. CanUseGameplayKey combines the menu checks, including the cached shop scan, into one
 * gate.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using LoadManager = Il2CppScheduleOne.Persistence.LoadManager;
using SaveManager = Il2CppScheduleOne.Persistence.SaveManager;
using SaveInfo = Il2CppScheduleOne.Persistence.SaveInfo;

namespace QuantumStorage
{
    /// <summary>IL2CPP access to the game. Every query tolerates being asked too early.</summary>
    internal static class GameBridge
    {
        public static bool InGame()
        {
            // Any failure while the load manager is unavailable reads as not in game.
            try
            {
                LoadManager lm = Singleton<LoadManager>.Instance;
                return lm != null && lm.IsInGameScene;
            }
            catch { return false; }
        }

        /// <summary>Name of the loaded save slot, or null when it cannot be told.</summary>
        public static string SlotName()
        {
            // The last segment of the loaded save folder path, else the save manager's name.
            try
            {
                LoadManager lm = Singleton<LoadManager>.Instance;
                if (lm != null)
                {
                    string path = lm.LoadedGameFolderPath;
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Trailing separators are removed first so that the last segment is the
                        // folder name; for "saves/Slot_2/" the trim gives "saves/Slot_2", the cut
                        // falls at index 5 and "Slot_2" is returned. Both slash kinds count.
                        string trimmed = path.TrimEnd('/', '\\');
                        int cut = trimmed.LastIndexOfAny(new[] { '/', '\\' });
                        return cut >= 0 ? trimmed.Substring(cut + 1) : trimmed;
                    }
                }
                // Reached when there is no load manager or its folder path is empty.
                SaveManager sm = Singleton<SaveManager>.Instance;
                if (sm != null && !string.IsNullOrEmpty(sm.SaveName)) return sm.SaveName;
            }
            catch { }
            // Also reached when either lookup throws.
            return null;
        }

        /// <summary>Save creation time in ticks, or 0 when it cannot be told.</summary>
        public static long SaveCreatedTicks()
        {
            try
            {
                LoadManager lm = Singleton<LoadManager>.Instance;
                if (lm == null) return 0L;
                SaveInfo info = lm.ActiveSaveInfo;
                if (info == null) return 0L;
                // Ticks of the save's creation timestamp; 0 means unknown to the caller.
                return info.DateCreated.Ticks;
            }
            catch { return 0L; }
        }

        /// <summary>Identity for the local player: PlayerCode, else PlayerName, else "local".</summary>
        public static string PlayerKey()
        {
            try
            {
                Player local = Player.Local;
                if (local == null) return "local";
                string code = local.PlayerCode;
                // Codes longer than 120 characters are cut to their first 120, so a 150-character
                // code yields its first 120.
                if (!string.IsNullOrEmpty(code)) return code.Length > 120 ? code.Substring(0, 120) : code;
                string name = local.PlayerName;
                // The "name:" prefix keeps a name-based key apart from a player code; the name is
                // cut to 100 characters first.
                if (!string.IsNullOrEmpty(name)) return "name:" + (name.Length > 100 ? name.Substring(0, 100) : name);
            }
            catch { }
            return "local";
        }

        public static string PlayerName()
        {
            try
            {
                Player local = Player.Local;
                if (local == null) return "this player";
                string name = local.PlayerName;
                return string.IsNullOrEmpty(name) ? "this player" : name;
            }
            catch { return "this player"; }
        }

        public static PlayerInventory Inventory()
        {
            // InstanceExists is checked first, so the Instance getter is only touched once the
            // inventory exists.
            try { return PlayerSingleton<PlayerInventory>.InstanceExists ? PlayerSingleton<PlayerInventory>.Instance : null; }
            catch { return null; }
        }

        public static bool HasFreeInventorySlot()
        {
            try
            {
                PlayerInventory inv = Inventory();
                if (inv == null) return false;
                Il2CppSystem.Collections.Generic.List<ItemSlot> slots = inv.GetAllInventorySlots();
                if (slots == null) return false;
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot = slots[i];
                    if (slot == null) continue;
                    // A slot counts as free only when it holds nothing and is not locked.
                    if (slot.ItemInstance == null && !slot.IsLocked) return true;
                }
            }
            catch (Exception ex) { QuantumStorageMod.Log("inventory probe failed: " + ex.Message); }
            return false;
        }

        /// <summary>True when any inventory slot holds the given item id.</summary>
        public static bool HasItem(string itemId)
        {
            try
            {
                PlayerInventory inv = Inventory();
                if (inv == null) return false;
                Il2CppSystem.Collections.Generic.List<ItemSlot> slots = inv.GetAllInventorySlots();
                if (slots == null) return false;
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot = slots[i];
                    if (slot == null || slot.ItemInstance == null) continue;
                    ItemDefinition def = slot.ItemInstance.Definition;
                    // Exact, case-sensitive comparison of the definition ID.
                    if (def != null && def.ID == itemId) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Puts an item straight in the player's inventory.</summary>
        public static bool GiveItem(ItemDefinition definition, int quantity)
        {
            if (definition == null) return false;
            try
            {
                PlayerInventory inv = Inventory();
                if (inv == null) return false;
                // The quantity is passed straight through; a null instance returns false without
                // touching the inventory.
                ItemInstance instance = definition.GetDefaultInstance(quantity);
                if (instance == null) return false;
                inv.AddItemToInventory(instance);
                // True means the add call returned without throwing; the inventory is not read
                // back afterwards.
                return true;
            }
            catch (Exception ex) { QuantumStorageMod.Log("could not give the backpack: " + ex.Message); return false; }
        }

        public static void Notify(string title, string subtitle)
        {
            try
            {
                NotificationsManager nm = Singleton<NotificationsManager>.Instance;
                // When no notifications manager exists, the call does nothing and logs nothing.
                if (nm != null) nm.SendNotification(title, subtitle, null, 5f, false);
            }
            catch (Exception ex) { QuantumStorageMod.Log("notification failed: " + ex.Message); }
        }

        /// <summary>
        /// Cache deadline and last answer for AnyShopOpen.
        /// </summary>
        private static float _nextShopCheck;
        private static bool _shopOpen;

        public static bool AnyShopOpen()
        {
            // FindObjectsOfTypeAll is costly, so the answer is reused for half a second.
            if (Time.unscaledTime < _nextShopCheck) return _shopOpen;
            // The deadline is set before scanning, so a scan that throws also yields a cached
            // false for the next half second.
            _nextShopCheck = Time.unscaledTime + 0.5f;
            _shopOpen = false;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so every shop interface is
                // checked whether it is active or not.
                ShopInterface[] shops = Resources.FindObjectsOfTypeAll<ShopInterface>();
                for (int i = 0; i < shops.Length; i++)
                {
                    ShopInterface shop = shops[i];
                    if (shop == null) continue;
                    if (shop.IsOpen) { _shopOpen = true; break; }
                }
            }
            catch { _shopOpen = false; }
            return _shopOpen;
        }

        /// <summary>True when no game menu is open that our gameplay key should not override.</summary>
        public static bool CanUseGameplayKey()
        {
            try
            {
                // Checks run cheapest first; the costly shop scan comes last and is reached only
                // when every other check passes. Any exception from a menu singleton blocks the
                // key.
                if (!Application.isFocused) return false;
                if (!InGame()) return false;
                if (PlayerSingleton<Phone>.InstanceExists && PlayerSingleton<Phone>.Instance.IsOpen) return false;
                if (Singleton<StorageMenu>.InstanceExists && Singleton<StorageMenu>.Instance.IsOpen) return false;
                if (Singleton<GameplayMenu>.InstanceExists && Singleton<GameplayMenu>.Instance.IsOpen) return false;
                if (Singleton<TextInputScreen>.InstanceExists && Singleton<TextInputScreen>.Instance.IsOpen) return false;
                if (Singleton<PauseMenu>.InstanceExists && Singleton<PauseMenu>.Instance.IsPaused) return false;
                if (AnyShopOpen()) return false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Found once by search and reused; cleared when a call on it throws, so the next call
        /// searches again.
        /// </summary>
        private static PlayerCamera _camera;

        /// <summary>Enables or disables looking around with the player camera.</summary>
        public static bool SetLook(bool canLook)
        {
            try
            {
                // Unity's null check is also true for a camera destroyed since it was cached,
                // which starts a new search.
                if (_camera == null) _camera = UnityEngine.Object.FindObjectOfType<PlayerCamera>();
                if (_camera == null) return false;
                _camera.SetCanLook(canLook);
                return true;
            }
            catch (Exception ex)
            {
                QuantumStorageMod.Log("camera look change failed: " + ex.Message);
                _camera = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a storage menu was open and has been closed.
        /// </summary>
        public static bool CloseStorageIfOpen()
        {
            try
            {
                if (!Singleton<StorageMenu>.InstanceExists) return false;
                if (!Singleton<StorageMenu>.Instance.IsOpen) return false;
                Singleton<StorageMenu>.Instance.Close();
                return true;
            }
            catch { return false; }
        }

        public static bool OpenStorage(StorageEntity entity)
        {
            if (entity == null) return false;
            try
            {
                if (!Singleton<StorageMenu>.InstanceExists) return false;
                // False when no storage menu exists or opening throws; true once Open has
                // returned.
                Singleton<StorageMenu>.Instance.Open(entity);
                return true;
            }
            catch (Exception ex)
            {
                QuantumStorageMod.Log("could not open the backpack: " + ex.Message);
                return false;
            }
        }

        /// <summary>Every placed Quantum Backpack in the loaded scene.</summary>
        public static List<PlaceableStorageEntity> QuantumBags()
        {
            List<PlaceableStorageEntity> found = new List<PlaceableStorageEntity>();
            try
            {
                // FindObjectsOfType returns only active objects in the loaded scenes.
                PlaceableStorageEntity[] all = UnityEngine.Object.FindObjectsOfType<PlaceableStorageEntity>();
                for (int i = 0; i < all.Length; i++)
                {
                    PlaceableStorageEntity entity = all[i];
                    if (entity == null) continue;
                    ItemInstance instance = entity.ItemInstance;
                    if (instance == null) continue;
                    ItemDefinition def = instance.Definition;
                    // Bags are recognised by their item definition ID, the same ID that Catalog
                    // registers its clone under.
                    if (def == null || def.ID != "quantum_backpack") continue;
                    found.Add(entity);
                }
            }
            catch (Exception ex) { QuantumStorageMod.Log("bag scan failed: " + ex.Message); }
            return found;
        }
    }
}

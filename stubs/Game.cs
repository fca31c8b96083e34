/*
 * Stands in for the game's assemblies (Il2CppScheduleOne.*), in the namespaces that the mod names:
 * the singletons, the item registry and definitions, inventory, ranks, the save being played, the
 * local player and camera, placed storage and the storage menu. Only what the mod and the host call;
 * the host (example/) builds the world out of these and sets what the player does.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The last component of type T made is the instance.</summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        protected Singleton()
        {
            Instance = (T)this;
        }

        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
    }

    public abstract class PlayerSingleton<T> : Singleton<T> where T : PlayerSingleton<T>
    {
    }

    public abstract class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T>
    {
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Item definitions by ID.</summary>
    public sealed class Registry : Singleton<Registry>
    {
        private readonly Dictionary<string, ItemDefinition> _items = new Dictionary<string, ItemDefinition>();

        public static bool ItemExists(string id)
        {
            return InstanceExists && Instance._items.ContainsKey(id);
        }

        public static ItemDefinition GetItem(string id)
        {
            return InstanceExists && Instance._items.TryGetValue(id, out ItemDefinition item) ? item : null;
        }

        public void AddToRegistry(ItemDefinition item)
        {
            _items[item.ID] = item;
        }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : UnityEngine.Object
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public int StackLimit;
        public bool AvailableInDemo;

        public ItemInstance GetDefaultInstance(int quantity)
        {
            return new ItemInstance { Definition = this, Quantity = quantity };
        }
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public bool RequiresLevelToPurchase;
        public FullRank RequiredRank;
    }

    public class BuildableItemDefinition : StorableItemDefinition
    {
        /// <summary>What placing the item builds.</summary>
        public BuildableItem BuiltItem;
    }

    public sealed class ItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity;
    }

    public sealed class ItemSlot
    {
        public ItemInstance ItemInstance;
        public bool IsLocked;
    }
}

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank { Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer }

    public readonly struct FullRank
    {
        public FullRank(ERank rank, int tier)
        {
            Rank = rank;
            Tier = tier;
        }

        public ERank Rank { get; }
        public int Tier { get; }
    }

    public sealed class LevelManager : NetworkSingleton<LevelManager>
    {
        public ERank Rank;
        public int Tier;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        public ItemInstance ItemInstance;
        public Il2CppSystem.Guid GUID;
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public sealed class PlaceableStorageEntity : BuildableItem
    {
        public StorageEntity StorageEntity;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public sealed class StorageEntity : MonoBehaviour
    {
        public enum EAccessSettings { Closed, SinglePlayerOnly, Full }

        public float MaxAccessDistance;
        public EAccessSettings AccessSettings;
        public string StorageEntityName;
        public string StorageEntitySubtitle;

        /// <summary>The player whose storage menu shows this storage, or null.</summary>
        public Player CurrentAccessor;
    }

    public sealed class StorageMenu : Singleton<StorageMenu>
    {
        public bool IsOpen { get; private set; }
        public StorageEntity OpenedStorageEntity { get; private set; }

        /// <summary>Shows the storage to the local player, who becomes its accessor.</summary>
        public void Open(StorageEntity entity)
        {
            Close();
            IsOpen = true;
            OpenedStorageEntity = entity;
            entity.CurrentAccessor = Player.Local;
        }

        public void Close()
        {
            if (OpenedStorageEntity != null) OpenedStorageEntity.CurrentAccessor = null;
            OpenedStorageEntity = null;
            IsOpen = false;
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        /// <summary>The player on this machine; the host sets it.</summary>
        public static Player Local { get; set; }

        public string PlayerCode;
        public string PlayerName;
    }

    public sealed class PlayerCamera : MonoBehaviour
    {
        public bool CanLook { get; private set; } = true;

        public void SetCanLook(bool canLook)
        {
            CanLook = canLook;
        }
    }

    public sealed class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        private readonly Il2CppSystem.Collections.Generic.List<ItemSlot> _slots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        public Il2CppSystem.Collections.Generic.List<ItemSlot> GetAllInventorySlots()
        {
            return _slots;
        }

        /// <summary>Fills the first free unlocked slot; with none free the item is not taken.</summary>
        public void AddItemToInventory(ItemInstance item)
        {
            ItemSlot free = _slots.Find(s => s.ItemInstance == null && !s.IsLocked);
            if (free != null) free.ItemInstance = item;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class SaveInfo
    {
        public DateTime DateCreated;
    }

    /// <summary>Which save is being played; the host sets it on entering and leaving a game.</summary>
    public sealed class LoadManager : Singleton<LoadManager>
    {
        public bool IsInGameScene;
        public string LoadedGameFolderPath;
        public SaveInfo ActiveSaveInfo;
    }

    public sealed class SaveManager : Singleton<SaveManager>
    {
        public string SaveName;
    }
}

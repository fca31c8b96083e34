/*
 * Stands in for the game's menus (Il2CppScheduleOne.UI, .UI.Phone, .UI.Shop): notifications, which
 * print, the menus that block gameplay keys while open, and the shops with their listings. The host
 * opens and closes them as the player does.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    public sealed class NotificationsManager : Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration, bool playSound)
        {
            Console.WriteLine("[notification] " + title + ": " + subtitle);
        }
    }

    public sealed class GameplayMenu : Singleton<GameplayMenu>
    {
        public bool IsOpen;
    }

    public sealed class TextInputScreen : Singleton<TextInputScreen>
    {
        public bool IsOpen;
    }

    public sealed class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused;
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public sealed class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public sealed class ShopInterface : MonoBehaviour
    {
        public string ShopName;
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new Il2CppSystem.Collections.Generic.List<ShopListing>();
        public bool IsOpen { get; private set; }

        public void SetIsOpen(bool isOpen)
        {
            IsOpen = isOpen;
        }
    }

    public sealed class ShopListing
    {
        public enum ERestockRate { Daily, Weekly, Never }

        public string name;
        public StorableItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public bool LimitedStock;
        public int DefaultStock;
        public ERestockRate RestockRate;
        public bool CanBeDelivered;

        /// <summary>The overridden price when set, else the item's own.</summary>
        public float Price => OverridePrice ? OverriddenPrice : Item.BasePurchasePrice;

        /// <summary>Ties the listing to its shop; this stand-in keeps no stock to set up.</summary>
        public void Initialize(ShopInterface shop)
        {
        }
    }
}

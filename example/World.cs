/*
 * What MelonLoader and the game do for the mod, played from typed commands. The constructor builds
 * a new game (a registry with the grow tent and a small storage closet, a hardware store listing
 * the grow tent, closed menus, a camera and a player with 8 inventory slots below Bagman, at the
 * main menu) and loads the mod as the loader does: it finds the MelonInfo type in the mod's
 * assembly, creates it and calls OnInitializeMelon. Run does one command and then one second of
 * frames, 0.1 s each, calling OnUpdate and OnGUI; a key or click applies on the first of them. The
 * panel's lines print whenever they change. Each save keeps its placed bags and each save and
 * player an inventory while the program runs; only the mod's own files outlive it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace QuantumStorage.Example;

/// <summary>
/// Holds one whole simulated game for the run. Program makes a single World and feeds it lines. The
/// saves, players, inventories and placed bags below live only in this object.
/// </summary>
internal sealed class World
{
    /// <summary>
    /// Printed for an unknown command word and for any command that fails to parse, so it should
    /// list what the switch in Run accepts.
    /// </summary>
    private const string Commands = "load SLOT [yyyy-mm-dd], menu, player CODE NAME, rank RANK TIER, buy, place X Z, move X Z, destroy, key NAME, click TEXT, open/close phone|pause|shop, set ID VALUE, wait SECONDS, look, quit";

    /// <summary>
    /// Every object the host creates goes into this scene. The closet prefab is the only exception.
    /// </summary>
    private static readonly Scene Main = new Scene("Main");

    /// <summary>
    /// Made by reflection in the constructor. Run and Frames then drive it through OnUpdate, OnGUI
    /// and OnApplicationQuit.
    /// </summary>
    private readonly MelonMod _mod;

    /// <summary>
    /// The constructor lists only the grow tent here. Buy reports no listing until an entry whose
    /// item ID is "quantum_backpack" has been added to this list.
    /// </summary>
    private readonly ShopInterface _store;

    /// <summary>
    /// Keyed by player code, so switching back to a code reuses its GameObject and keeps that
    /// player's position.
    /// </summary>
    private readonly Dictionary<string, Player> _players = new Dictionary<string, Player>();

    /// <summary>Inventory slots by save and player code; the menu counts as the save "".</summary>
    private readonly Dictionary<string, List<ItemSlot>> _inventories = new Dictionary<string, List<ItemSlot>>();

    /// <summary>Placed backpacks by save; those of the other saves are kept inactive.</summary>
    private readonly Dictionary<string, List<PlaceableStorageEntity>> _placed = new Dictionary<string, List<PlaceableStorageEntity>>();

    /// <summary>The save being played, as slot@date, or "" at the main menu.</summary>
    private string _save = "";

    /// <summary>
    /// The lines OnGUI drew on the last frame that changed them. Frames compares each new frame's
    /// lines against this list so only changes print.
    /// </summary>
    private List<string> _panel = new List<string>();

    /// <summary>
    /// The order matters: the singletons, the registry, the shop and a local player with an
    /// inventory all exist before OnInitializeMelon runs.
    /// </summary>
    internal World()
    {
        // A new game: nothing of an earlier one stays.
        foreach (Object o in Resources.FindObjectsOfTypeAll<Object>()) Object.Destroy(o);
        // Starts as live play does: window focused, cursor locked and hidden.
        Application.isFocused = true;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        // Each AddComponent of a Singleton subclass runs its constructor, which makes that
        // component the Instance the mod and host read.
        GameObject game = new GameObject("Game", Main);
        Registry registry = game.AddComponent<Registry>();
        game.AddComponent<LoadManager>();
        game.AddComponent<SaveManager>();
        game.AddComponent<NotificationsManager>();
        game.AddComponent<StorageMenu>();
        game.AddComponent<GameplayMenu>();
        game.AddComponent<TextInputScreen>();
        game.AddComponent<PauseMenu>();
        game.AddComponent<Phone>();
        game.AddComponent<LevelManager>().Rank = ERank.Hustler;
        new GameObject("Player Camera", Main).AddComponent<PlayerCamera>();

        StorableItemDefinition tent = new StorableItemDefinition { ID = "growtent", Name = "Grow Tent", BasePurchasePrice = 40f, StackLimit = 10 };
        // The closet's built item is a prefab: an asset outside any scene, never active.
        GameObject closetPrefab = new GameObject("Small Storage Closet");
        // Deactivated before the component is added, so the closet's PlaceableStorageEntity never
        // exists in an active object.
        closetPrefab.SetActive(false);
        BuildableItemDefinition closet = new BuildableItemDefinition { ID = "smallstoragecloset", Name = "Small Storage Closet", BasePurchasePrice = 100f, StackLimit = 10 };
        closet.BuiltItem = closetPrefab.AddComponent<PlaceableStorageEntity>();
        registry.AddToRegistry(tent);
        registry.AddToRegistry(closet);

        _store = new GameObject("Hardware Store", Main).AddComponent<ShopInterface>();
        _store.ShopName = "Hardware Store";
        _store.Listings.Add(new ShopListing { name = "Grow Tent", Item = tent });

        // Runs before the mod loads, so Player.Local and a PlayerInventory (keyed "/host" at the
        // menu) are present when it initializes.
        Become("host", "Host");

        Assembly assembly = Assembly.Load("QuantumStorage");
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        // Called once, before any command runs.
        _mod.OnInitializeMelon();
    }

    /// <summary>Does one command, then runs one second of frames; false once the game has quit.</summary>
    internal bool Run(string line)
    {
        // Splits off the command word at the first space. For "player p2 Jo Ann", rest is "p2 Jo
        // Ann" and args is ["p2", "Jo", "Ann"].
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.Length > 0 ? words[0].ToLowerInvariant() : "")
            {
                case "": return true;
                // Returns without running frames. Program stops on false and also sends "quit"
                // when input ends.
                case "quit": _mod.OnApplicationQuit(); return false;
                case "load": Load(args[0], args.Length > 1 ? args[1] : null); break;
                case "menu": Leave(); break;
                // The name is rest with the code cut off. In the "p2 Jo Ann" example, Substring(2)
                // gives " Jo Ann", which trims to "Jo Ann", so names keep their inner spaces.
                case "player": Become(args[0], rest.Substring(args[0].Length).Trim()); break;
                case "rank":
                    // Rank names parse case-insensitively. An unknown name throws
                    // ArgumentException, and a bad tier throws FormatException; both are caught
                    // below.
                    NetworkSingleton<LevelManager>.Instance.Rank = Enum.Parse<ERank>(args[0], true);
                    NetworkSingleton<LevelManager>.Instance.Tier = int.Parse(args[1], CultureInfo.InvariantCulture);
                    break;
                // Frames clears Pressed after the first frame, so the key is seen by exactly one
                // OnUpdate and one OnGUI.
                case "key": Input.Pressed.Add(Enum.Parse<KeyCode>(rest, true)); break;
                // Cleared after the first frame's OnGUI, so a click applies at most once.
                case "click": GUILayout.QueuedClick = rest; break;
                case "open": case "close": SetMenu(args[0], words[0] == "open"); break;
                case "set": Set(args[0], rest.Substring(args[0].Length).Trim()); break;
                // Seconds become 0.1 s frames, and the break still adds the usual 10. For example,
                // "wait 2.5" runs 25 + 10 = 35 frames.
                case "wait": Frames((int)Math.Round(Number(args[0]) * 10f)); break;
                case "look": Look(); break;
                case "buy": case "place": case "move": case "destroy":
                    // At the main menu these are refused, but the second of frames still runs.
                    if (_save.Length == 0) Console.WriteLine("Not in a game: load a save first.");
                    else InGame(words[0], args);
                    break;
                default: Console.WriteLine("Commands: " + Commands); return true;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
        {
            Console.WriteLine("Could not read \"" + line.Trim() + "\". Commands: " + Commands);
            return true;
        }
        // Each accepted command is followed by one second of game time.
        Frames(10);
        return true;
    }

    private void InGame(string command, string[] args)
    {
        switch (command)
        {
            case "buy": Buy(); break;
            case "place": Place(Number(args[0]), Number(args[1])); break;
            // Only x and z are set; y stays 0. Destroy measures from this position.
            case "move": Player.Local.transform.position = new Vector3(Number(args[0]), 0f, Number(args[1])); break;
            default: Destroy(); break;
        }
    }

    private static float Number(string text)
    {
        // Invariant culture makes "1.5" parse the same way on every locale.
        return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // The clock advances before the callbacks, so the mod sees time already moved on this
            // frame.
            Time.unscaledTime += 0.1f;
            _mod.OnUpdate();
            // Emptied so that Drawn holds only this frame's OnGUI lines.
            GUILayout.Drawn.Clear();
            _mod.OnGUI();
            // Input is cleared after OnGUI, so both callbacks of the same frame see a queued key.
            Input.Pressed.Clear();
            GUILayout.QueuedClick = null;
            if (GUILayout.Drawn.SequenceEqual(_panel)) continue;
            // A copy is kept because Drawn is cleared on the next frame.
            _panel = new List<string>(GUILayout.Drawn);
            PrintPanel();
        }
    }

    private void PrintPanel()
    {
        // Prints only when the lines changed. The first empty frame is therefore silent, because
        // _panel starts empty.
        if (_panel.Count == 0) Console.WriteLine("  (panel closed)");
        foreach (string text in _panel) Console.WriteLine("  | " + text);
    }

    private void Load(string slot, string date)
    {
        // The date is parsed before anything changes, so a bad date throws while the current save
        // is still entered.
        DateTime? created = date == null ? null : DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Another save is entered through the main menu, as the game does.
        if (_save.Length > 0)
        {
            Leave();
            // One frame at the main menu lets the mod observe the menu state between two saves.
            Frames(1);
        }
        LoadManager lm = Singleton<LoadManager>.Instance;
        lm.IsInGameScene = true;
        lm.LoadedGameFolderPath = "saves/" + slot;
        lm.ActiveSaveInfo = created.HasValue ? new SaveInfo { DateCreated = created.Value } : null;
        Singleton<SaveManager>.Instance.SaveName = slot;
        // The date is part of the key. "load A" and "load A" with a date use "A@" and "A@" plus
        // that date, so they keep separate bags and inventories.
        _save = slot + "@" + date;
        // Reactivates the bags left in this save on the last visit, which Leave had deactivated.
        foreach (PlaceableStorageEntity bag in Placed()) bag.gameObject.SetActive(true);
        // Must follow setting _save, since the inventory key includes the save.
        SwitchInventory();
        Console.WriteLine("Entered the game on save " + slot + (date != null ? " (created " + date + ")." : "."));
    }

    private void Leave()
    {
        // Already at the menu: nothing to undo and nothing is printed.
        if (_save.Length == 0) return;
        // Closing the storage menu also clears the opened storage's CurrentAccessor.
        Singleton<StorageMenu>.Instance.Close();
        _store.SetIsOpen(false);
        foreach (PlaceableStorageEntity bag in Placed()) bag.gameObject.SetActive(false);
        LoadManager lm = Singleton<LoadManager>.Instance;
        lm.IsInGameScene = false;
        lm.LoadedGameFolderPath = null;
        lm.ActiveSaveInfo = null;
        Singleton<SaveManager>.Instance.SaveName = null;
        _save = "";
        Console.WriteLine("Left to the main menu.");
    }

    private void Become(string code, string name)
    {
        if (!_players.TryGetValue(code, out Player player))
        {
            player = new GameObject("Player " + code, Main).AddComponent<Player>();
            player.PlayerCode = code;
            _players[code] = player;
        }
        player.PlayerName = name;
        Player.Local = player;
        SwitchInventory();
    }

    /// <summary>Makes the inventory of the current save and player, with 8 slots the first time.</summary>
    private void SwitchInventory()
    {
        // The old inventory object is destroyed. The new component then becomes Instance through
        // the Singleton constructor.
        if (PlayerSingleton<PlayerInventory>.InstanceExists) Object.Destroy(PlayerSingleton<PlayerInventory>.Instance.gameObject);
        // For example, "/host" at the menu, or "A@/p2" for player p2 in save A without a date.
        string key = _save + "/" + Player.Local.PlayerCode;
        if (!_inventories.TryGetValue(key, out List<ItemSlot> slots))
        {
            slots = Enumerable.Range(0, 8).Select(i => new ItemSlot()).ToList();
            _inventories[key] = slots;
        }
        // The same ItemSlot objects are handed over, so items changed through the inventory stay
        // in _inventories for the next switch.
        new GameObject("Inventory", Main).AddComponent<PlayerInventory>().GetAllInventorySlots().AddRange(slots);
    }

    private List<PlaceableStorageEntity> Placed()
    {
        // Creates the save's list on first use, so callers never get null.
        if (!_placed.TryGetValue(_save, out List<PlaceableStorageEntity> bags)) _placed[_save] = bags = new List<PlaceableStorageEntity>();
        return bags;
    }

    private static List<ItemSlot> Slots()
    {
        return PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots();
    }

    private void Buy()
    {
        ShopListing listing = _store.Listings.Find(l => l.Item.ID == "quantum_backpack");
        if (listing == null)
        {
            Console.WriteLine("The Hardware Store has no Quantum Backpack listing.");
            return;
        }
        _store.SetIsOpen(true);
        // Adds a single backpack. The confirmation below prints whether or not a free slot took
        // it.
        PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(listing.Item.GetDefaultInstance(1));
        Console.WriteLine("Bought the Quantum Backpack at the Hardware Store for $" + listing.Price.ToString(CultureInfo.InvariantCulture) + ".");
    }

    private void Place(float x, float z)
    {
        // Takes the first slot holding a backpack. The whole ItemInstance moves to the placed bag,
        // whatever its quantity.
        ItemSlot slot = Slots().Find(s => s.ItemInstance != null && s.ItemInstance.Definition.ID == "quantum_backpack");
        if (slot == null)
        {
            Console.WriteLine("No Quantum Backpack in the inventory to place.");
            return;
        }
        GameObject go = new GameObject("Quantum Backpack", Main);
        go.transform.position = new Vector3(x, 0f, z);
        // Look reads the tint from the bag's first Renderer, so one is given a material here.
        go.AddComponent<Renderer>().sharedMaterial = new Material();
        PlaceableStorageEntity bag = go.AddComponent<PlaceableStorageEntity>();
        bag.ItemInstance = slot.ItemInstance;
        bag.GUID = Il2CppSystem.Guid.NewGuid();
        bag.StorageEntity = go.AddComponent<StorageEntity>();
        // Emptied only after the bag holds the instance.
        slot.ItemInstance = null;
        Placed().Add(bag);
        Console.WriteLine("Placed the backpack at " + Where(bag) + ", GUID " + bag.GUID + ".");
    }

    private void Destroy()
    {
        Vector3 me = Player.Local.transform.position;
        // Considers only the current save's bags, ordered by distance from the local player.
        // OrderBy is stable, so on a tie the bag placed earlier goes first.
        PlaceableStorageEntity nearest = Placed().OrderBy(bag => Vector3.Distance(me, bag.transform.position)).FirstOrDefault();
        if (nearest == null)
        {
            Console.WriteLine("No placed backpack to destroy.");
            return;
        }
        Placed().Remove(nearest);
        Object.Destroy(nearest.gameObject);
        Console.WriteLine("Destroyed the backpack at " + Where(nearest) + ".");
    }

    private void SetMenu(string name, bool open)
    {
        switch (name.ToLowerInvariant())
        {
            case "phone": PlayerSingleton<Phone>.Instance.IsOpen = open; break;
            case "pause": Singleton<PauseMenu>.Instance.IsPaused = open; break;
            case "shop": _store.SetIsOpen(open); break;
            // Caught in Run, which prints the usage line.
            default: throw new ArgumentException("no menu " + name);
        }
    }

    private static void Set(string id, string value)
    {
        MelonPreferences_Entry entry = MelonPreferences.GetEntry("QuantumStorage", id);
        if (entry == null) throw new ArgumentException("no setting " + id);
        // The text is converted to the type of the entry's current value, so the setting keeps its
        // type.
        entry.BoxedValue = MelonPreferences_Entry.FromText(value, entry.BoxedValue.GetType());
        Console.WriteLine("Set " + id + " to " + value + ".");
    }

    private void Look()
    {
        IEnumerable<string> items = Slots().Where(s => s.ItemInstance != null).Select(s => s.ItemInstance.Definition.Name + " x" + s.ItemInstance.Quantity);
        Console.WriteLine("Inventory: " + (items.Any() ? string.Join(", ", items) : "empty"));
        Console.WriteLine(_store.ShopName + (_store.IsOpen ? " (open): " : ": ") + string.Join(", ", _store.Listings.Select(l => l.Item.Name + " $" + l.Price.ToString(CultureInfo.InvariantCulture))));
        int color = Shader.PropertyToID("_Color");
        foreach (PlaceableStorageEntity bag in Placed())
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // The true argument includes inactive children. Place puts the Renderer on the bag's
            // own object.
            bag.GetComponentsInChildren<Renderer>(true)[0].GetPropertyBlock(block);
            StorageEntity st = bag.StorageEntity;
            Console.WriteLine("Backpack at " + Where(bag) + ", GUID " + bag.GUID + ": \"" + st.StorageEntityName + "\", \"" + st.StorageEntitySubtitle
                + "\", reach " + st.MaxAccessDistance.ToString(CultureInfo.InvariantCulture) + ", tint " + block.GetColor(color));
        }
        StorageMenu menu = Singleton<StorageMenu>.Instance;
        Console.WriteLine("Storage menu: " + (menu.IsOpen ? "open on \"" + menu.OpenedStorageEntity.StorageEntityName + "\" at " + Where(menu.OpenedStorageEntity) : "closed"));
        Console.WriteLine("Camera look: " + (Object.FindObjectOfType<PlayerCamera>().CanLook ? "on" : "off") + "; cursor: " + Cursor.lockState + (Cursor.visible ? ", visible" : ", hidden"));
        Console.WriteLine("Panel:");
        PrintPanel();
    }

    private static string Where(Component c)
    {
        Vector3 p = c.transform.position;
        // Only x and z are shown, since placed bags and moves keep y at 0.
        return string.Format(CultureInfo.InvariantCulture, "({0}, {1})", p.x, p.z);
    }
}

/*
 * Registers the mod's preference category and exposes its entries, with read-side guards that turn
 * raw user values into a usable price and Unity key codes. Create must run before any entry is
 * read. The guards fall back to defaults when an entry is missing or its text does not parse, so a
 * bad value in the config yields a default instead of an exception.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace QuantumStorage;

internal sealed class ModSettings
{
    /// <summary>
    /// Assigned once in Create; the entries below are created inside this category.
    /// </summary>
    private MelonPreferences_Category _category;

    public MelonPreferences_Entry<bool> Enabled;

    public MelonPreferences_Entry<float> Price;

    public MelonPreferences_Entry<string> OpenKey;

    public MelonPreferences_Entry<string> BuyKey;

    public MelonPreferences_Entry<bool> Notifications;

    public MelonPreferences_Entry<bool> DebugLogging;

    /// <summary>
    /// Entries are created in a fixed order on the category; each one reads its stored value or
    /// uses the default shown here.
    /// </summary>
    public static ModSettings Create()
    {
        ModSettings settings = new ModSettings();
        MelonPreferences_Category category = MelonPreferences.CreateCategory("QuantumStorage", "Quantum Storage");
        settings._category = category;
        settings.Enabled = category.CreateEntry<bool>("Enabled", true, "Enable Quantum Storage", "Turns the backpack, the status panel and the B key off without uninstalling.", false, false, null, null);
        settings.Price = category.CreateEntry<float>("Price", 7500f, "Backpack price", "Cash price of the one-per-player purple backpack. Clamped to 0 or more.", false, false, null, null);
        settings.OpenKey = category.CreateEntry<string>("OpenKey", "B", "Open key", "Unity KeyCode that opens your bound Quantum Backpack from anywhere (default B).", false, false, null, null);
        settings.BuyKey = category.CreateEntry<string>("BuyKey", "F8", "Status panel key", "Unity KeyCode that opens the Quantum Storage status and recovery panel (default F8).", false, false, null, null);
        settings.Notifications = category.CreateEntry<bool>("Notifications", true, "Notifications", "Show a notification when the bag is bought, bound or cannot be opened.", false, false, null, null);
        settings.DebugLogging = category.CreateEntry<bool>("DebugLogging", false, "Debug logging", "Log bag scans and binding decisions.", false, false, null, null);
        return settings;
    }

    /// <summary>
    /// Keeps the price between 0 and 1,000,000: NaN or a negative value gives 0, 2,000,000 gives
    /// 1,000,000, and an entry that was never created gives the 7500 default.
    /// </summary>
    public float SafePrice
    {
        get
        {
            if (Price == null)
            {
                return 7500f;
            }
            float value = Price.Value;
            if (float.IsNaN(value) || value < 0f)
            {
                return 0f;
            }
            return Mathf.Min(value, 1000000f);
        }
    }

    public KeyCode OpenCode => ParseKey(OpenKey, KeyCode.B);

    public KeyCode BuyCode => ParseKey(BuyKey, KeyCode.F8);

    /// <summary>
    /// Trims the text and matches it to a KeyCode name ignoring case, so " f8 " gives KeyCode.F8;
    /// empty or unknown text returns the fallback.
    /// </summary>
    private static KeyCode ParseKey(MelonPreferences_Entry<string> entry, KeyCode fallback)
    {
        if (entry == null || string.IsNullOrEmpty(entry.Value))
        {
            return fallback;
        }
        string name = entry.Value.Trim();
        if (!Enum.TryParse<KeyCode>(name, true, out var code))
        {
            return fallback;
        }
        return code;
    }
}

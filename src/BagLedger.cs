/*
 * The per-save bag record: which players bought the Quantum Backpack and which placed bag each is
 * bound to. Serialize gives the plain UTF-8 text that StateStore keeps in bags_<slot>.txt, one
 * player a line with tab-separated fields and backslash escapes, so any key or name comes back
 * unchanged. Parse also checks the save's identity: a file written for another save that reused
 * the slot name gives a clean record with IdentityReset set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuantumStorage.Core;

/// <summary>One player's entry: bought or not, and the placed bag bound to them.</summary>
internal sealed class PlayerBag
{
    public bool Bought { get; internal set; }

    public string BagGuid { get; set; } = "";

    /// <summary>The name of the player who bound the bag, shown by the panel.</summary>
    public string Label { get; set; } = "";

    public bool HasPlacedBag => !string.IsNullOrEmpty(BagGuid);
}

internal sealed class BagLedger
{
    private const string Header = "QuantumStorage bags 1";

    private readonly Dictionary<string, PlayerBag> _players = new Dictionary<string, PlayerBag>(StringComparer.Ordinal);

    public BagLedger(string slot, long createdTicks)
    {
        SaveSlot = slot;
        SaveCreatedTicks = createdTicks;
    }

    public string SaveSlot { get; private set; }

    /// <summary>Creation time of the save the record belongs to; 0 while it is unknown.</summary>
    public long SaveCreatedTicks { get; private set; }

    /// <summary>
    /// Set by Parse when the file belonged to another save under the same slot name; the record is
    /// then empty.
    /// </summary>
    public bool IdentityReset { get; private set; }

    public IReadOnlyDictionary<string, PlayerBag> Players => _players;

    /// <summary>The player's entry, made on first use so a player new to the save has one.</summary>
    public PlayerBag Get(string playerKey)
    {
        if (!_players.TryGetValue(playerKey, out PlayerBag bag))
        {
            bag = new PlayerBag();
            _players[playerKey] = bag;
        }
        return bag;
    }

    /// <summary>True only when the entry was not bought before.</summary>
    public bool MarkBought(string playerKey)
    {
        PlayerBag bag = Get(playerKey);
        if (bag.Bought)
        {
            return false;
        }
        bag.Bought = true;
        return true;
    }

    /// <summary>Records the bag's guid and the player's name as its label; false on an empty key or guid.</summary>
    public bool Bind(string playerKey, string guid, string playerName)
    {
        if (string.IsNullOrEmpty(playerKey) || string.IsNullOrEmpty(guid))
        {
            return false;
        }
        PlayerBag bag = Get(playerKey);
        bag.BagGuid = guid;
        bag.Label = playerName ?? "";
        return true;
    }

    public void SetSaveIdentity(string slot, long createdTicks)
    {
        SaveSlot = slot;
        SaveCreatedTicks = createdTicks;
    }

    public string Serialize()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(Header).Append('\n');
        sb.Append("created\t").Append(SaveCreatedTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (KeyValuePair<string, PlayerBag> entry in _players)
        {
            sb.Append("player\t").Append(Escape(entry.Key)).Append('\t').Append(entry.Value.Bought ? '1' : '0').Append('\t')
              .Append(Escape(entry.Value.BagGuid)).Append('\t').Append(Escape(entry.Value.Label)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads what Serialize wrote, for the live save; throws FormatException on text it cannot
    /// read. A file without creation ticks takes the live ones.
    /// </summary>
    public static BagLedger Parse(string text, string slot, long createdTicks)
    {
        string[] lines = text.Split('\n');
        if (lines[0].TrimEnd('\r') != Header)
        {
            throw new FormatException("not a Quantum Storage bag record");
        }
        BagLedger ledger = new BagLedger(slot, createdTicks);
        long fileTicks = 0L;
        for (int i = 1; i < lines.Length; i++)
        {
            string[] f = lines[i].TrimEnd('\r').Split('\t');
            if (f.Length == 1 && f[0].Length == 0)
            {
                continue;
            }
            if (f.Length == 2 && f[0] == "created")
            {
                fileTicks = long.Parse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            else if (f.Length == 5 && f[0] == "player" && (f[2] == "0" || f[2] == "1"))
            {
                PlayerBag bag = ledger.Get(Unescape(f[1]));
                bag.Bought = f[2] == "1";
                bag.BagGuid = Unescape(f[3]);
                bag.Label = Unescape(f[4]);
            }
            else
            {
                throw new FormatException("unreadable line " + (i + 1) + " in the bag record");
            }
        }
        if (fileTicks > 0L && createdTicks > 0L && fileTicks != createdTicks)
        {
            return new BagLedger(slot, createdTicks) { IdentityReset = true };
        }
        ledger.SaveCreatedTicks = fileTicks > 0L ? fileTicks : createdTicks;
        return ledger;
    }

    private static string Escape(string value)
    {
        return (value ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
    }

    private static string Unescape(string value)
    {
        StringBuilder sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] != '\\')
            {
                sb.Append(value[i]);
                continue;
            }
            char next = ++i < value.Length ? value[i] : ' ';
            switch (next)
            {
                case '\\': sb.Append('\\'); break;
                case 't': sb.Append('\t'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                default: throw new FormatException("bad escape in the bag record");
            }
        }
        return sb.ToString();
    }
}

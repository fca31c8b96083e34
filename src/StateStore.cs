/*
 * Keeps one text ledger of stored bags per save slot in a folder under the mod loader's user data.
 * Load always returns a ledger, falling back to an empty one, and Save writes through a temporary
 * file while keeping the old file as a backup. Both record the path used in LastPath and any
 * failure message in LastError.
 */
using System;
using System.IO;
using System.Text;
using QuantumStorage.Core;

namespace QuantumStorage;

/// <summary>
/// One small file per save, under MelonLoader UserData.
/// </summary>
internal sealed class StateStore
{
    private readonly string _root;
    public string LastError { get; private set; }
    public string LastPath { get; private set; }

    public StateStore()
    {
        string user = null;
        // If the loader's directory can't be read or is empty, a UserData folder under the working
        // directory is used instead.
        try { user = MelonLoader.Utils.MelonEnvironment.UserDataDirectory; } catch { }
        if (string.IsNullOrEmpty(user)) user = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
        _root = Path.Combine(user, "QuantumStorage");
        // A failure here doesn't stop construction; later reads and writes will report their own
        // errors.
        try { Directory.CreateDirectory(_root); } catch (Exception ex) { LastError = ex.Message; }
    }

    public string RootPath { get { return _root; } }
    /// <summary>
    /// For example, slot "Save 1" maps to bags_Save_1.txt.
    /// </summary>
    public string PathFor(string slot) { return Path.Combine(_root, "bags_" + Sanitize(slot) + ".txt"); }

    public BagLedger Load(string slot, long saveCreatedTicks)
    {
        var p = PathFor(slot); LastPath = p;
        if (!File.Exists(p)) return new BagLedger(slot, saveCreatedTicks);
        // When parsing fails, an empty ledger is returned and the unreadable file stays on disk
        // until the next Save overwrites it.
        try { return BagLedger.Parse(File.ReadAllText(p, Encoding.UTF8), slot, saveCreatedTicks); }
        catch (Exception ex) { LastError = ex.Message; return new BagLedger(slot, saveCreatedTicks); }
    }

    public bool Save(BagLedger ledger)
    {
        if (ledger == null || string.IsNullOrEmpty(ledger.SaveSlot)) return false;
        var p = PathFor(ledger.SaveSlot); var tmp = p + ".tmp"; var bak = p + ".bak"; LastPath = p;
        try
        {
            // The new content goes to the temporary file first, so a failed write leaves the
            // current file intact.
            File.WriteAllText(tmp, ledger.Serialize(), new UTF8Encoding(false));
            if (File.Exists(p))
            {
                // The old content is kept in the .bak file; if Replace throws, the same result is
                // built with copies.
                try { File.Replace(tmp, p, bak, true); }
                catch { File.Copy(p, bak, true); File.Copy(tmp, p, true); File.Delete(tmp); }
            }
            else File.Move(tmp, p);
            LastError = null; return true;
        }
        catch (Exception ex) { LastError = ex.Message; return false; }
    }

    private static string Sanitize(string slot)
    {
        if (string.IsNullOrEmpty(slot)) return "default";
        var sb = new StringBuilder(slot.Length);
        // Names are capped at 64 characters, and every disallowed character becomes '_'.
        for (int i = 0; i < slot.Length && sb.Length < 64; i++)
        {
            char c = slot[i];
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c); else sb.Append('_');
        }
        return sb.Length == 0 ? "default" : sb.ToString();
    }
}

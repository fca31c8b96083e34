/*
 * Keeps a list of placed Quantum Backpacks in the scene, restyles them, and binds one to the local
 * player automatically. Tick is the periodic driver: it rescans through GameBridge.QuantumBags
 * every 0.75 s, runs Prepare on every bag, refreshes the ghost tint every 0.5 s, and then tries
 * the auto-bind. Refresh does the same scan on demand and pushes the next timed scan back. The
 * _bags list is shared state: NearestWithin, FindByGuid and Prepare read only what the last scan
 * filled in, so a bag placed since then is not seen until a scan or Refresh runs.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using QuantumStorage.Core;
using UnityEngine;

namespace QuantumStorage
{
    /// <summary>
    /// Finds placed Quantum Backpacks and restyles them on our own schedule.
    /// The scan runs every 0.75 seconds and the ghost tint every half second.
    /// </summary>
    internal sealed partial class BagTracker
    {
        /// <summary>
        /// Refilled in place on each scan rather than replaced, so the list exposed through Bags
        /// stays the same object.
        /// </summary>
        private readonly List<PlaceableStorageEntity> _bags = new List<PlaceableStorageEntity>();
        /// <summary>
        /// The current player's bound bag GUID as of the last Prepare or auto-bind, or empty when
        /// there is none; never null.
        /// </summary>
        private string _lastBoundGuid = "";
        /// <summary>
        /// Both deadlines start at zero, so the first Tick scans and tints immediately.
        /// </summary>
        private float _nextScan;
        private float _nextGhost;

        internal IList<PlaceableStorageEntity> Bags => _bags;

        internal string LastBoundGuid => _lastBoundGuid;

        internal void Tick(BagLedger ledger, string playerKey, string playerName, Action saveLedger)
        {
            // Unscaled time keeps the 0.75 s and 0.5 s cadences running even when the game's time
            // scale is paused or slowed.
            float now = Time.unscaledTime;
            if (now >= _nextScan)
            {
                _nextScan = now + 0.75f;
                _bags.Clear();
                List<PlaceableStorageEntity> found = GameBridge.QuantumBags();
                for (int i = 0; i < found.Count; i++) _bags.Add(found[i]);
                Prepare(ledger, playerKey);
            }
            if (now >= _nextGhost)
            {
                _nextGhost = now + 0.5f;
                PurpleTint.ApplyGhosts();
            }

            // Auto-bind: a player who bought the backpack but has not bound one yet gets
            // bound to the backpack they placed, so it pays off immediately.
            if (ledger == null || string.IsNullOrEmpty(playerKey)) return;
            PlayerBag mine = ledger.Get(playerKey);
            // Auto-bind needs an entry that is bought but has no placed bag; a player with no
            // ledger entry, or one already bound, is left alone.
            if (mine == null || !mine.Bought || mine.HasPlacedBag) return;

            // Only bags within 4 units of the player are considered, taken from the list of the
            // last scan.
            PlaceableStorageEntity nearest = NearestWithin(4.0f);
            if (nearest == null) return;
            // Someone else may already be using this one - never steal an open container.
            if (InUseByOther(nearest))
            {
                QuantumStorageMod.Log("auto-bind skipped: another player is using the nearest backpack.");
                return;
            }
            string guid = GuidOf(nearest);
            if (string.IsNullOrEmpty(guid)) return;
            if (ClaimedByOther(ledger, playerKey, guid))
            {
                QuantumStorageMod.Log("auto-bind skipped: the nearest backpack belongs to another player.");
                return;
            }

            // The save callback runs only when Bind reports success, so a rejected bind leaves the
            // saved ledger untouched; a null callback is skipped.
            if (ledger.Bind(playerKey, guid, playerName))
            {
                _lastBoundGuid = guid;
                saveLedger?.Invoke();
                QuantumStorageMod.Log("auto-bound the placed backpack for " + playerKey + ".");
                GameBridge.Notify("Quantum Backpack bound", "Press B to open it from anywhere.");
            }
        }

        /// <summary>Immediate scan, used right after a placement so nothing waits for the next scan.</summary>
        internal void Refresh(BagLedger ledger, string playerKey)
        {
            _bags.Clear();
            List<PlaceableStorageEntity> found = GameBridge.QuantumBags();
            for (int i = 0; i < found.Count; i++) _bags.Add(found[i]);
            // Pushing the deadline forward stops Tick from repeating this scan on its next call.
            _nextScan = Time.unscaledTime + 0.75f;
            Prepare(ledger, playerKey);
        }

        /// <summary>
        /// Everything that must be true of a placed Quantum Backpack: purple, reachable
        /// from anywhere, and labelled with whose it is. Re-run on every scan.
        /// </summary>
        internal void Prepare(BagLedger ledger, string playerKey)
        {
            for (int i = 0; i < _bags.Count; i++)
            {
                PlaceableStorageEntity bag = _bags[i];
                if (bag == null) continue;
                PurpleTint.Apply(bag);
                StorageEntity st = bag.StorageEntity;
                if (st == null) continue;
                // Applied again on every scan, so these settings are restored even if something
                // resets them on the entity.
                st.MaxAccessDistance = 10000f;
                st.AccessSettings = StorageEntity.EAccessSettings.Full;
                st.StorageEntityName = "Quantum Backpack";
                string owner = "";
                PlayerBag mine = ledger != null && !string.IsNullOrEmpty(playerKey) ? ledger.Get(playerKey) : null;
                // GUIDs are matched case-insensitively, as in FindByGuid and ClaimedByOther, so a
                // saved GUID in different letter case still matches.
                if (mine != null && mine.HasPlacedBag && string.Equals(mine.BagGuid, GuidOf(bag), StringComparison.OrdinalIgnoreCase))
                    owner = playerKey;
                st.StorageEntitySubtitle = string.IsNullOrEmpty(owner) ? "Unbound — press B near it" : "Bound to " + GameBridge.PlayerName();
            }
            // Read from the ledger rather than from the scan, so it holds the player's GUID even
            // when that bag was not found in the scene.
            _lastBoundGuid = ledger != null && !string.IsNullOrEmpty(playerKey) && ledger.Get(playerKey) != null
                ? (ledger.Get(playerKey).BagGuid ?? "") : "";
        }

        internal PlaceableStorageEntity FindByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            for (int i = 0; i < _bags.Count; i++)
            {
                PlaceableStorageEntity bag = _bags[i];
                if (bag == null) continue;
                if (string.Equals(GuidOf(bag), guid, StringComparison.OrdinalIgnoreCase)) return bag;
            }
            return null;
        }

        internal PlaceableStorageEntity NearestWithin(float range)
        {
            Vector3 pos;
            // If reading the position throws, no bag is returned.
            try { pos = PlayerPosition.LocalPosition(); }
            catch { return null; }

            PlaceableStorageEntity best = null;
            // The range is the starting cutoff; with range 4 and bags at 3 and then 2 units, the 3
            // is taken and then replaced by the 2, and a bag at exactly 4 still qualifies.
            float bestDist = range;
            for (int i = 0; i < _bags.Count; i++)
            {
                PlaceableStorageEntity bag = _bags[i];
                if (bag == null) continue;
                float d = Vector3.Distance(pos, bag.transform.position);
                if (d <= bestDist) { best = bag; bestDist = d; }
            }
            return best;
        }

        internal static string GuidOf(PlaceableStorageEntity bag)
        {
            // An empty string rather than null, on a null bag or a failed read, so callers can
            // test the result with string.IsNullOrEmpty.
            if (bag == null) return "";
            try
            {
                return bag.GUID.ToString();
            }
            catch { return ""; }
        }

        internal static bool ClaimedByOther(BagLedger ledger, string playerKey, string guid)
        {
            if (ledger == null || string.IsNullOrEmpty(guid)) return false;
            foreach (KeyValuePair<string, PlayerBag> entry in ledger.Players)
            {
                // The player's own entry is skipped by an exact, case-sensitive key match.
                if (string.Equals(entry.Key, playerKey, StringComparison.Ordinal)) continue;
                PlayerBag b = entry.Value;
                if (b != null && b.HasPlacedBag && string.Equals(b.BagGuid, guid, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}

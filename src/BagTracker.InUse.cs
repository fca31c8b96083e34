/*
 * The rest of BagTracker: whether a placed bag's storage is open in another player's hands, which
 * keeps auto-bind and the open key away from a container someone else is using.
 */
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;

namespace QuantumStorage
{
    internal sealed partial class BagTracker
    {
        /// <summary>
        /// True when the bag's storage is open to a player other than the local one; false when
        /// nobody has it open, when the local player does, or when the bag or its storage is missing.
        /// </summary>
        internal static bool InUseByOther(PlaceableStorageEntity bag)
        {
            StorageEntity storage = bag != null ? bag.StorageEntity : null;
            if (storage == null) return false;
            Player accessor = storage.CurrentAccessor;
            return accessor != null && accessor != Player.Local;
        }
    }
}

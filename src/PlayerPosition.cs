/*
 * Returns the local player's world position, or the origin when there is no local player;
 * NearestWithin measures bag distances from it.
 */
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;

namespace QuantumStorage
{
    /// <summary>Position of the local player, or zero when there is none.</summary>
    internal static class PlayerPosition
    {
        internal static Vector3 LocalPosition()
        {
            Player local = Player.Local;
            return local != null ? local.transform.position : Vector3.zero;
        }
    }
}

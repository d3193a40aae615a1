// Stand-in for BONELAB's own classes as the mod sees them (Il2CppSLZ.Marrow,
// Il2CppSLZ.Bonelab) and for BoneLib's Player shortcuts. Only what the mod and
// the hosts' start call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour
    {
        public float max_Health = 100f;
        public float curr_Health = 100f;

        // Kept a real call so that a Harmony prefix holds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TAKEDAMAGE(float damage)
        {
            curr_Health -= damage;
        }
    }

    public class Attack
    {
        public float damage;
    }

    /// <summary>Sits on a player's rig and hands the hits it takes to that rig's Health.</summary>
    public class PlayerDamageReceiver : MonoBehaviour
    {
        public Health health;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            health.TAKEDAMAGE(attack.damage);
        }
    }

    public class RigManager : MonoBehaviour
    {
        public Health health;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
    }

    public class PhysTorso
    {
        public Rigidbody rbPelvis;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public PhysTorso torso;
        public Rigidbody[] selfRbs;
        public Transform m_head;
        public Transform m_chest;
        public Hand leftHand;
        public Hand rightHand;
    }

    public class ControllerRig : MonoBehaviour
    {
        /// <summary>Where the player holds the movement stick.</summary>
        public Vector2 primaryAxis;

        public Vector2 GetPrimaryAxis() => primaryAxis;
    }

    public class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO;
        public PhysHand physHand;
    }

    public class PhysHand : MonoBehaviour
    {
        public Rigidbody rbHand;
        public Rigidbody rbUpper;
        public Rigidbody rbLower;

        public void ZeroTargets()
        {
            // The stand-in has no hand drive pulling the hands to the
            // controllers, so there is no target to zero.
        }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class SpawnableCrate
    {
        public string Barcode;
        public string Title;
    }

    /// <summary>The crates the game has loaded, by barcode.</summary>
    public static class AssetWarehouse
    {
        internal static readonly Dictionary<string, SpawnableCrate> Crates = new Dictionary<string, SpawnableCrate>();

        public static void LoadCrate(string barcode, string title)
        {
            Crates[barcode] = new SpawnableCrate { Barcode = barcode, Title = title };
        }
    }

    public class SpawnableCrateReference
    {
        public readonly string Barcode;

        public SpawnableCrateReference(string barcode)
        {
            Barcode = barcode;
        }

        public SpawnableCrate Crate => Barcode != null && AssetWarehouse.Crates.TryGetValue(Barcode, out SpawnableCrate crate) ? crate : null;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference crateRef;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class ZoneCheckpoint : MonoBehaviour
    {
    }
}

namespace BoneLib
{
    /// <summary>BoneLib's shortcuts to the local player's rig.</summary>
    public static class Player
    {
        /// <summary>Set when the game spawns the local rig.</summary>
        public static RigManager RigManager { get; set; }

        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
        public static ControllerRig ControllerRig => RigManager?.controllerRig;
        public static Transform Head => PhysicsRig?.m_head;
        public static Transform Chest => PhysicsRig?.m_chest;
        public static Hand LeftHand => PhysicsRig?.leftHand;
        public static Hand RightHand => PhysicsRig?.rightHand;
    }
}

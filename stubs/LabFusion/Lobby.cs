// Stand-in for LabFusion's lobby and local player: who is in the lobby and who
// hosts it, the overrides Fusion puts on the local rig, popups (printed to the
// console), and spawning crates locally or for the whole lobby. Only what the mod
// and the hosts' start call.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Scene;
using LabFusion.SDK.Gamemodes;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
    }

    public static class NetworkHelper
    {
        /// <summary>Hosts a lobby on the current level, the local player as SmallID 0.</summary>
        public static void StartServer()
        {
            JoinServer(0);
            NetworkInfo.IsHost = true;
        }

        /// <summary>Joins another's lobby as the given SmallID.</summary>
        public static void JoinServer(byte localSmallId)
        {
            Disconnect();
            NetworkInfo.HasServer = true;
            NetworkSceneManager.IsLevelNetworked = true;
            LabFusion.Player.PlayerIDManager.LocalSmallID = localSmallId;
            LabFusion.Player.PlayerIDManager.PlayerIDs.Add(new LabFusion.Player.PlayerID(localSmallId));
        }

        public static void Disconnect()
        {
            GamemodeManager.StopGamemode();
            NetworkInfo.HasServer = NetworkInfo.IsHost = NetworkSceneManager.IsLevelNetworked = false;
            LabFusion.Player.PlayerIDManager.PlayerIDs.Clear();
            LabFusion.Player.PlayerIDManager.LocalSmallID = 0;
        }
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked { get; internal set; }
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public PlayerID(byte smallId)
        {
            SmallID = smallId;
        }

        public byte SmallID { get; }
    }

    public static class PlayerIDManager
    {
        public static readonly List<PlayerID> PlayerIDs = new List<PlayerID>();

        public static int PlayerCount => PlayerIDs.Count;
        public static byte LocalSmallID { get; internal set; }

        /// <summary>A player arrives in the lobby; a started gamemode hears of it.</summary>
        public static void AddPlayerID(PlayerID playerId)
        {
            PlayerIDs.Add(playerId);
            if (GamemodeManager.IsGamemodeStarted) GamemodeManager.ActiveGamemode.OnPlayerJoined(playerId);
        }
    }

    public static class LocalPlayer
    {
        public static void TeleportToPosition(Vector3 position)
        {
            RigManager rig = BoneLib.Player.RigManager;
            if (rig != null) rig.transform.position = position;
        }

        public static void ReleaseGrips()
        {
            foreach (Hand hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                if (hand != null) hand.m_CurrentAttachedGO = null;
            }
        }
    }

    public static class LocalAvatar
    {
        public static float? HeightOverride { get; set; }
    }

    public static class LocalHealth
    {
        /// <summary>
        /// These overrides are only stored, and nothing in this stub applies them to the rig. In
        /// LabFusion they change the local player's health.
        /// </summary>
        public static float? VitalityOverride { get; set; }
        public static bool? MortalityOverride { get; set; }
        public static bool? RegenerationOverride { get; set; }

        public static void SetFullHealth()
        {
            Health health = BoneLib.Player.RigManager?.health;
            if (health != null) health.curr_Health = health.max_Health;
        }
    }

    public static class LocalControls
    {
        public static bool LockedMovement { get; set; }
        public static bool DisableInteraction { get; set; }
    }

    public static class LocalVision
    {
        public static bool Blind { get; set; }
        public static Color BlindColor { get; set; }
    }

    public static class LocalRagdoll
    {
        private static float _until = float.MinValue;

        public static bool KnockedOut => Time.time < _until;
        public static bool FadedOut { get; private set; }

        /// <summary>Knocks the local rig out for length seconds, fading the view to black if asked.</summary>
        public static void Knockout(float length, bool fade)
        {
            if (BoneLib.Player.RigManager == null) return;
            _until = Time.time + length;
            FadedOut = fade;
        }
    }

    public static class LocalInventory
    {
        public static int Ammo { get; private set; }

        public static void SetAmmo(int count) => Ammo = count;

        public static void ClearAmmo() => Ammo = 0;
    }
}

namespace LabFusion.UI.Popups
{
    public enum NotificationType
    {
        INFORMATION
    }

    public class NotificationText
    {
        /// <summary>
        /// Only the text is kept: color and richText are dropped, where LabFusion's
        /// NotificationText keeps both for the popup's look.
        /// </summary>
        public NotificationText(string text, Color color, bool richText)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class Notification
    {
        public NotificationText Title;
        public NotificationText Message;
        public string Tag;
        public bool ShowPopup;
        public bool SaveToMenu;
        public float PopupLength;
        public NotificationType Type;
    }

    public static class Notifier
    {
        /// <summary>Every popup shown, oldest first.</summary>
        public static readonly List<Notification> Shown = new List<Notification>();

        public static void Send(Notification notification)
        {
            // ShowPopup is the only field read. The popup is recorded and printed at once, and
            // Tag, SaveToMenu, PopupLength and Type change nothing. LabFusion shows the popup for
            // PopupLength seconds and keeps it in the menu when SaveToMenu is set.
            if (!notification.ShowPopup) return;
            Shown.Add(notification);
            Console.WriteLine("[Popup] " + notification.Title.Text + " | " + notification.Message.Text);
        }
    }
}

namespace LabFusion.Entities
{
    public enum EntitySource
    {
        Unknown
    }
}

namespace LabFusion.Marrow.Pool
{
    public static class LocalAssetSpawner
    {
        private static readonly HashSet<string> _registered = new HashSet<string>();

        public static Spawnable CreateSpawnable(string barcode)
        {
            return new Spawnable { crateRef = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference(barcode) };
        }

        /// <summary>Readies a pool for the spawnable's crate, if the game has it loaded.</summary>
        public static void Register(Spawnable spawnable)
        {
            if (spawnable.crateRef.Crate != null) _registered.Add(spawnable.crateRef.Barcode);
        }

        /// <summary>Hands the callback the spawned object's Poolee, or null when nothing could spawn.</summary>
        public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation, Action<Poolee> spawnCallback)
        {
            Poolee poolee = _registered.Contains(spawnable.crateRef.Barcode) ? Create(spawnable, position, rotation) : null;
            spawnCallback?.Invoke(poolee);
        }

        internal static Poolee Create(Spawnable spawnable, Vector3 position, Quaternion rotation)
        {
            Il2CppSLZ.Marrow.Warehouse.SpawnableCrate crate = spawnable.crateRef.Crate;
            if (crate == null) return null;

            GameObject spawned = new GameObject(crate.Title);
            spawned.transform.position = position;
            spawned.transform.rotation = rotation;
            return spawned.AddComponent<Poolee>();
        }
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public LabFusion.Entities.EntitySource SpawnSource;
        }

        /// <summary>Spawns for the whole lobby at the request's position and rotation.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            // Only a local copy is made, through LocalAssetSpawner.Create, with no pool
            // registration. SpawnEffect and SpawnSource are ignored. LabFusion's spawner sends the
            // request so the object exists for every player.
            if (!NetworkInfo.HasServer) return;
            LabFusion.Marrow.Pool.LocalAssetSpawner.Create(info.Spawnable, info.Position, info.Rotation);
        }
    }
}

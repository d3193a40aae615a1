// Stand-in for LabFusion's gamemode SDK: registration, the manager that selects,
// starts, runs and stops the gamemode, the gamemode's metadata (the lobby's key
// and value store) and the menu's settings elements. Only what the mod and the
// hosts' start call.
using System;
using System.Collections.Generic;
using LabFusion.Menu.Data;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Metadata;

namespace LabFusion.SDK.Gamemodes
{
    public abstract class Gamemode
    {
        public abstract string Title { get; }
        public abstract string Author { get; }
        public abstract string Barcode { get; }
        public virtual string Description => string.Empty;

        public NetworkMetadata Metadata { get; } = new NetworkMetadata();

        public bool IsStarted { get; internal set; }
        public bool IsSelected => GamemodeManager.ActiveGamemode == this;

        public virtual void OnGamemodeRegistered() { }
        public virtual GroupElementData CreateSettingsGroup() => new GroupElementData(Title);
        public virtual bool CheckReadyConditions() => true;
        public virtual bool CanAttack(PlayerID player) => true;
        public virtual void OnGamemodeStarted() { }
        public virtual void OnGamemodeStopped() { }
        public virtual void OnLevelReady() { }
        protected internal virtual void OnPlayerJoined(PlayerID playerId) { }
        protected internal virtual void OnUpdate() { }
        protected internal virtual void OnFixedUpdate() { }
    }

    public static class GamemodeRegistration
    {
        /// <summary>Creates the gamemode and keeps it in place of any other with its barcode.</summary>
        public static void RegisterGamemode<T>() where T : Gamemode, new()
        {
            T gamemode = new T();
            GamemodeManager.Gamemodes.RemoveAll(g => g.Barcode == gamemode.Barcode);
            GamemodeManager.Gamemodes.Add(gamemode);
            gamemode.OnGamemodeRegistered();
        }
    }

    public static class GamemodeManager
    {
        public static readonly List<Gamemode> Gamemodes = new List<Gamemode>();

        public static Gamemode ActiveGamemode { get; private set; }
        public static bool IsGamemodeStarted => ActiveGamemode != null && ActiveGamemode.IsStarted;

        public static void SelectGamemode(Gamemode gamemode)
        {
            StopGamemode();
            ActiveGamemode = gamemode;
        }

        public static bool ValidateReadyConditions()
        {
            return ActiveGamemode != null && ActiveGamemode.CheckReadyConditions();
        }

        /// <summary>The host starts the selected gamemode, if its ready conditions hold.</summary>
        public static bool StartGamemode()
        {
            if (IsGamemodeStarted || !NetworkInfo.IsHost || !ValidateReadyConditions()) return false;
            ActiveGamemode.IsStarted = true;
            ActiveGamemode.OnGamemodeStarted();
            return true;
        }

        /// <summary>A player joining a running round: the server reports the gamemode started.</summary>
        public static void MarkStartedByServer()
        {
            if (ActiveGamemode != null) ActiveGamemode.IsStarted = true;
        }

        public static void StopGamemode()
        {
            if (!IsGamemodeStarted) return;
            ActiveGamemode.IsStarted = false;
            ActiveGamemode.OnGamemodeStopped();
        }

        public static void OnUpdate()
        {
            if (IsGamemodeStarted) ActiveGamemode.OnUpdate();
        }

        public static void OnFixedUpdate()
        {
            if (IsGamemodeStarted) ActiveGamemode.OnFixedUpdate();
        }
    }
}

namespace LabFusion.SDK.Metadata
{
    /// <summary>The lobby's shared keys and values: what the host writes, every player reads.</summary>
    public class NetworkMetadata
    {
        internal readonly Dictionary<string, string> LocalDictionary = new Dictionary<string, string>();

        public void ForceSetLocalMetadata(string key, string value) => LocalDictionary[key] = value;

        public void ForceRemoveLocalMetadata(string key) => LocalDictionary.Remove(key);
    }

    public class MetadataVariable
    {
        public MetadataVariable(string key, NetworkMetadata metadata)
        {
            Key = key;
            Metadata = metadata;
        }

        public string Key { get; }
        public NetworkMetadata Metadata { get; }

        public void SetValue(string value) => Metadata.ForceSetLocalMetadata(Key, value);

        public string GetValueOrEmpty() => Metadata.LocalDictionary.TryGetValue(Key, out string value) ? value : string.Empty;

        public void Remove() => Metadata.ForceRemoveLocalMetadata(Key);
    }
}

namespace LabFusion.Menu.Data
{
    public abstract class ElementData
    {
        public string Title;
    }

    public class GroupElementData : ElementData
    {
        public readonly List<ElementData> Elements = new List<ElementData>();

        public GroupElementData(string title)
        {
            Title = title;
        }

        public void AddElement(ElementData element) => Elements.Add(element);
    }

    /// <summary>The menu calls OnValueChanged when the user changes the value.</summary>
    public class IntElementData : ElementData
    {
        public int Value;
        public int Increment;
        public int MinValue;
        public int MaxValue;
        public Action<int> OnValueChanged;
    }

    public class BoolElementData : ElementData
    {
        public bool Value;
        public Action<bool> OnValueChanged;
    }
}

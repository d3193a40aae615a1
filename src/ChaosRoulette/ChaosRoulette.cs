/*
 * Registers a Fusion gamemode for BONELAB. The host rolls two perk numbers for each player and
 * stores them as string metadata keyed by the player's small ID, along with a spawn position when
 * scattering is on. Each client reads its own entries back, teleports, and applies its perks. On
 * each client the round moves from Idle to Rolling, where it retries the teleport and tries the
 * reveal after a short delay, then to Running, where the perk runtime ticks until the host stops
 * the mode at the round length. The MelonLoader mod class creates preferences, applies two Harmony
 * damage prefixes and polls until Fusion's assembly is loaded before registering the gamemode.
 */
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using LabFusion.Menu.Data;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Gamemodes;
using LabFusion.SDK.Metadata;
using LabFusion.UI.Popups;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[assembly: MelonInfo(typeof(ChaosRoulette.ChaosRouletteMod), ChaosRoulette.ChaosRouletteMod.ModName, ChaosRoulette.ChaosRouletteMod.ModVersion, "GarraDor")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace ChaosRoulette
{
    /// <summary>
    /// Every peer runs its own instance of this gamemode. Only the host writes roll and position
    /// metadata, and every peer, the host included, reads back the entries for its own small ID.
    /// </summary>
    public class ChaosRouletteGamemode : Gamemode
    {
        /// <summary>
        /// All popups this mode sends carry this tag.
        /// </summary>
        public const string NotificationTag = "ChaosRoulette";
        public const string BarcodeId = "Cosmic.ChaosRoulette";

        /// <summary>
        /// Holds the host's round counter. It is written last in HostRoll and removed in
        /// ClearHostMetadata, and nothing in this class reads it back.
        /// </summary>
        private const string RoundKey = "cr_round";
        /// <summary>
        /// Rolling waits at least RollSeconds before trying to reveal. From then until RollTimeout,
        /// TryReveal is retried every frame, and after the timeout the client moves to Running with
        /// no perks.
        /// </summary>
        private const float RollSeconds = 3.4f;
        private const float RollTimeout = 15f;

        /// <summary>
        /// Idle before the first start and after a stop, Rolling while waiting for the host's roll,
        /// Running while perks tick.
        /// </summary>
        private enum Phase { Idle, Rolling, Running }

        private Phase _phase = Phase.Idle;
        /// <summary>
        /// Perks parsed from this client's own roll. The list is cleared when a sequence starts and
        /// when the mode stops.
        /// </summary>
        private readonly List<Perk> _localPerks = new List<Perk>();

        private int _minimumPlayers = 1;
        /// <summary>
        /// Seconds spent in Rolling. It is reset by StartLocalSequence and compared against both
        /// roll constants.
        /// </summary>
        private float _phaseTime;
        /// <summary>
        /// Seconds spent in Running. Only the host acts on it, to end the round.
        /// </summary>
        private float _roundTime;
        /// <summary>
        /// Set only after a teleport succeeds, so Rolling keeps retrying until then.
        /// </summary>
        private bool _teleported;
        /// <summary>
        /// Counts starts seen by this instance. The host publishes its value under RoundKey.
        /// </summary>
        private int _round;

        /// <summary>
        /// Public fields set from preferences and from the settings menu.
        /// </summary>
        public int RoundMinutes = 5;
        public bool TeleportOnStart = true;

        public int MinimumPlayers
        {
            get { return _minimumPlayers; }
            // The setter does not clamp the value. OnGamemodeRegistered clamps to at least 1 and
            // the menu element's minimum is 1.
            set
            {
                _minimumPlayers = value;

                // Re-runs Fusion's ready check while the mode is selected but not yet started, so
                // lobby readiness follows the new minimum right away. Any error is ignored.
                if (!IsStarted && IsSelected)
                {
                    try { GamemodeManager.ValidateReadyConditions(); } catch { }
                }
            }
        }

        public override string Title => "Chaos Roulette";
        public override string Author => "GarraDor";
        public override string Barcode => BarcodeId;

        public override string Description =>
            "Both players roll two random perks - and they are different for everyone. " +
            "You might pull Super Speed and a Katana, or Blindfolded and Frozen Legs. " +
            "Pulls range from absurdly lucky to hilariously unlucky. Good luck.";

        /// <summary>
        /// Called by the mod's TryRegister once the LabFusion assembly is found.
        /// </summary>
        public static void Register()
        {
            GamemodeRegistration.RegisterGamemode<ChaosRouletteGamemode>();
        }

        /// <summary>
        /// Reads the values the user last saved from MelonPreferences.cfg.
        /// </summary>
        public override void OnGamemodeRegistered()
        {
            try
            {
                // Writes the backing field directly, so no ready validation runs here. Math.Max
                // lifts bad saved values: a 0 or -3 in the cfg becomes 1. The teleport flag is
                // taken as saved.
                _minimumPlayers = Math.Max(1, ChaosRouletteMod.PrefMinimumPlayers.Value);
                RoundMinutes = Math.Max(1, ChaosRouletteMod.PrefRoundMinutes.Value);
                TeleportOnStart = ChaosRouletteMod.PrefTeleport.Value;
            }
            catch
            {
                // Prefs unavailable - keep the factory defaults.
            }
        }

        /// <summary>
        /// Shown in the Fusion gamemode menu under the mode's settings. Each value
        /// also has a matching preference in MelonPreferences.cfg.
        /// </summary>
        public override GroupElementData CreateSettingsGroup()
        {
            // Fusion's base group comes first, and this mode's elements go into a "Round Settings"
            // subgroup.
            GroupElementData group = base.CreateSettingsGroup();

            GroupElementData roundSettings = new GroupElementData("Round Settings");
            group.AddElement(roundSettings);

            // Each element's callback updates the live value, the preference entry and the saved
            // cfg, so a change made in the menu survives a restart. Menu bounds are 1–8 players
            // and 1–60 minutes.
            IntElementData minimumPlayers = new IntElementData
            {
                Title = "Minimum Players",
                Value = MinimumPlayers,
                Increment = 1,
                MinValue = 1,
                MaxValue = 8,
                OnValueChanged = (int value) =>
                {
                    // Goes through the property rather than the field, so the ready check runs
                    // again.
                    MinimumPlayers = value;
                    ChaosRouletteMod.PrefMinimumPlayers.Value = value;
                    ChaosRouletteMod.SavePref(ChaosRouletteMod.PrefMinimumPlayers);
                }
            };
            roundSettings.AddElement(minimumPlayers);

            IntElementData roundMinutes = new IntElementData
            {
                Title = "Round Length (minutes)",
                Value = RoundMinutes,
                Increment = 1,
                MinValue = 1,
                MaxValue = 60,
                OnValueChanged = (int value) =>
                {
                    RoundMinutes = value;
                    ChaosRouletteMod.PrefRoundMinutes.Value = value;
                    ChaosRouletteMod.SavePref(ChaosRouletteMod.PrefRoundMinutes);
                }
            };
            roundSettings.AddElement(roundMinutes);

            BoolElementData scatterPlayers = new BoolElementData
            {
                Title = "Scatter Players",
                Value = TeleportOnStart,
                OnValueChanged = (bool value) =>
                {
                    TeleportOnStart = value;
                    ChaosRouletteMod.PrefTeleport.Value = value;
                    ChaosRouletteMod.SavePref(ChaosRouletteMod.PrefTeleport);
                }
            };
            roundSettings.AddElement(scatterPlayers);

            return group;
        }

        /// <summary>
        /// Blocks starting until enough players are in the lobby.
        /// </summary>
        public override bool CheckReadyConditions()
        {
            try
            {
                // With the default minimum of 1, a host alone in the lobby counts as ready. Any
                // exception counts as not ready.
                return PlayerIDManager.PlayerCount >= MinimumPlayers;
            }
            catch
            {
                return false;
            }
        }

        public override bool CanAttack(PlayerID player)
        {
            // Every player may attack every other player.
            return true;
        }

        public override void OnGamemodeStarted()
        {
            // Order matters here. The counter rises before HostRoll so the host publishes the new
            // round number, and every peer enters Rolling before the host writes the metadata it
            // will poll for.
            base.OnGamemodeStarted();

            _round++;
            _roundTime = 0f;
            _teleported = false;

            StartLocalSequence();

            if (NetworkInfo.IsHost)
            {
                HostRoll();
            }
        }

        public override void OnGamemodeStopped()
        {
            base.OnGamemodeStopped();

            // Idle makes OnUpdate and OnFixedUpdate stop driving perks. Perk effects are handed to
            // PerkRuntime.Reset.
            _phase = Phase.Idle;
            _localPerks.Clear();
            PerkRuntime.Reset();

            // The host removes roll, position and round keys so a later start cannot reveal a
            // stale roll before HostRoll writes new ones.
            if (NetworkInfo.IsHost)
            {
                ClearHostMetadata();
            }

            ModHelpers.Notify("CHAOS ROULETTE", "Round over!", 4f, NotificationTag);
        }

        public override void OnLevelReady()
        {
            base.OnLevelReady();

            // If the mode is started but this client's phase is Idle, a new Rolling sequence
            // begins so the client still reads and applies its roll.
            if (IsStarted && _phase == Phase.Idle)
            {
                StartLocalSequence();
            }
        }

        protected override void OnPlayerJoined(PlayerID playerId)
        {
            base.OnPlayerJoined(playerId);

            // Only the host rolls for a player who joins mid-round.
            if (!NetworkInfo.IsHost || playerId == null) return;

            try
            {
                // The seed mixes tick count and small ID. With TickCount 1000 and ID 3 the seed is
                // 31003, so two joiners in the same tick still get different seeds.
                PerkPool.RollTwo(new System.Random(Environment.TickCount * 31 + playerId.SmallID), out int first, out int second);
                // Stored as "first|second" in invariant culture, for example "4|11". TryReveal
                // splits on '|'.
                SetMeta(RollKey(playerId.SmallID), first.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + second.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // This can return more than one point, because every checkpoint is added, so only
                // the first shuffled entry is used. The joiner only teleports if its own
                // TeleportOnStart is set.
                List<Vector3> spots = ModHelpers.PickSpawnPoints(1);
                if (spots.Count > 0)
                {
                    SetMeta(PosKey(playerId.SmallID), FormatVector(spots[0]));
                }
            }
            catch (Exception e)
            {
                ModHelpers.Warning("rolling for a late joiner failed: " + e.Message);
            }
        }

        private void StartLocalSequence()
        {
            // Resetting the timer makes the reveal wait RollSeconds again, even after a level
            // reload.
            _localPerks.Clear();
            _phase = Phase.Rolling;
            _phaseTime = 0f;
            _teleported = false;

            ModHelpers.Notify("CHAOS ROULETTE", "Rolling...", 4f, NotificationTag);
        }

        protected override void OnUpdate()
        {
            if (!IsStarted) return;

            if (_phase == Phase.Rolling)
            {
                _phaseTime += Time.deltaTime;

                // Retried on every Rolling frame, because the rig or the host's position entry may
                // not exist yet. Once Running starts, no further attempt is made.
                if (TeleportOnStart && !_teleported)
                {
                    TryTeleport();
                }

                // At 60 fps the first reveal attempt comes near frame 204. If the host never
                // writes a roll, the client gives up at 15 s and runs the round with no perks.
                if (_phaseTime >= RollSeconds)
                {
                    if (TryReveal())
                    {
                        _phase = Phase.Running;
                    }
                    else if (_phaseTime >= RollTimeout)
                    {
                        ModHelpers.Notify("CHAOS ROULETTE", "No roll came back from the host - free round!", 5f, NotificationTag);
                        _phase = Phase.Running;
                    }
                }
            }
            else if (_phase == Phase.Running)
            {
                // The perk runtime only receives frame time while Running.
                PerkRuntime.Tick(Time.deltaTime);
                _roundTime += Time.deltaTime;

                if (NetworkInfo.IsHost)
                {
                    // Only the host enforces the limit. RoundMinutes of 5 gives 300 s of Running,
                    // and Mathf.Max turns 0 or a negative value into 60 s.
                    float limit = Mathf.Max(1, RoundMinutes) * 60f;
                    if (_roundTime >= limit)
                    {
                        // Errors are swallowed. Because _roundTime stays past the limit, the stop
                        // is attempted again on the next frame until IsStarted turns false.
                        try { GamemodeManager.StopGamemode(); } catch { }
                    }
                }
            }
        }

        protected override void OnFixedUpdate()
        {
            if (!IsStarted || _phase != Phase.Running) return;
            // Physics-rate perk work also runs only while Running.
            PerkRuntime.TickFixed();
        }

        private void TryTeleport()
        {
            try
            {
                // Each early return leaves _teleported false, so the caller retries next frame.
                // That covers a missing rig, no position key yet, or text that does not parse.
                if (BoneLib.Player.RigManager == null) return;

                byte id = PlayerIDManager.LocalSmallID;
                string raw = GetMeta(PosKey(id));
                if (string.IsNullOrEmpty(raw)) return;

                if (!TryParseVector(raw, out Vector3 point)) return;

                // Goes through Fusion's local player teleport using the host-chosen point.
                LabFusion.Player.LocalPlayer.TeleportToPosition(point);
                _teleported = true;
            }
            catch (Exception e)
            {
                // Logged on every failed frame, since the retry repeats.
                ModHelpers.Warning("teleport retry: " + e.Message);
            }
        }

        private bool TryReveal()
        {
            // Parses "a|b" into perks. Parts that are not integers, or numbers PerkPool.Get
            // returns null for, are skipped, so "7|x" yields one perk. With no perks it returns
            // false and Rolling continues until the timeout.
            try
            {
                byte id = PlayerIDManager.LocalSmallID;
                string raw = GetMeta(RollKey(id));
                if (string.IsNullOrEmpty(raw)) return false;

                List<Perk> rolled = new List<Perk>();
                foreach (string part in raw.Split('|'))
                {
                    if (int.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int number))
                    {
                        Perk perk = PerkPool.Get(number);
                        if (perk != null) rolled.Add(perk);
                    }
                }

                if (rolled.Count == 0) return false;

                _localPerks.Clear();
                _localPerks.AddRange(rolled);

                // The log copy of the description has the color tag markers removed.
                ModHelpers.Log("rolled (server=" + NetworkInfo.HasServer + " host=" + NetworkInfo.IsHost + "): " +
                    PerkPool.Describe(_localPerks).Replace("<color=#", "").Replace("</color>", ""));

                // Perks are applied before the popup, and only once, because the caller switches
                // to Running on true.
                PerkRuntime.Apply(_localPerks);
                ModHelpers.Notify("You rolled...", PerkPool.Describe(_localPerks), 7f, NotificationTag);
                return true;
            }
            catch (Exception e)
            {
                ModHelpers.Warning("reveal failed: " + e.Message);
                return false;
            }
        }

        private void HostRoll()
        {
            try
            {
                // Sorting by SmallID fixes which spawn point and which roll each player receives
                // for a given seed.
                List<PlayerID> players = PlayerIDManager.PlayerIDs.Where(p => p != null).OrderBy(p => p.SmallID).ToList();
                if (players.Count == 0) return;

                // Old keys are cleared first so nothing from a previous round mixes with the new
                // one.
                ClearHostMetadata();

                if (TeleportOnStart)
                {
                    List<Vector3> spots = ModHelpers.PickSpawnPoints(players.Count);
                    // When fewer points than players come back, the later players get no position
                    // key and their clients simply never teleport.
                    for (int i = 0; i < players.Count && i < spots.Count; i++)
                    {
                        SetMeta(PosKey(players[i].SmallID), FormatVector(spots[i]));
                    }
                }

                // For example, TickCount 2000 with 3 players gives 62000 + 23757 = 85757. In C#'s
                // default unchecked context a large tick count wraps instead of throwing.
                System.Random random = new System.Random(Environment.TickCount * 31 + players.Count * 7919);
                HashSet<int> used = new HashSet<int>();

                for (int i = 0; i < players.Count; i++)
                {
                    int first, second, key;
                    // Re-rolls while the pair was already handed out, up to 16 times, so 17 rolls
                    // in total. After that the duplicate is accepted, and adding it to the set
                    // changes nothing.
                    int guard = 0;
                    do
                    {
                        PerkPool.RollTwo(random, out first, out second);
                        // Order-independent, so (3,7) and (7,3) count as the same pair.
                        key = PairKey(first, second);
                    }
                    while (used.Contains(key) && guard++ < 16);

                    used.Add(key);
                    SetMeta(RollKey(players[i].SmallID), first.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + second.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // The round number is written after every roll entry.
                SetMeta(RoundKey, _round.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                ModHelpers.Warning("host roll failed: " + e.Message);
            }
        }

        private void ClearHostMetadata()
        {
            try
            {
                // Only keys for players currently in the ID list are removed. Any error ends the
                // cleanup quietly.
                foreach (PlayerID player in PlayerIDManager.PlayerIDs)
                {
                    if (player == null) continue;
                    RemoveMeta(RollKey(player.SmallID));
                    RemoveMeta(PosKey(player.SmallID));
                }

                RemoveMeta(RoundKey);
            }
            catch
            {
            }
        }

        private void RemoveMeta(string key)
        {
            try
            {
                // Removes through the metadata variable. On the host the local entry is also
                // force-removed, and all errors are swallowed.
                Meta(key).Remove();

                if (NetworkInfo.IsHost)
                {
                    Metadata.ForceRemoveLocalMetadata(key);
                }
            }
            catch
            {
            }
        }

        private static string RollKey(byte id)
        {
            return "cr_roll_" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int PairKey(int first, int second)
        {
            // Pairs map to a*1000+b, so (2,15) becomes 2015. Keys stay distinct while both numbers
            // are between 0 and 999.
            int a = Math.Min(first, second);
            int b = Math.Max(first, second);
            return a * 1000 + b;
        }

        private static string PosKey(byte id)
        {
            return "cr_pos_" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private MetadataVariable Meta(string key)
        {
            // A fresh wrapper over this gamemode's Metadata is made on each call.
            return new MetadataVariable(key, Metadata);
        }

        private void SetMeta(string key, string value)
        {
            try
            {
                // On the host the local entry is force-set before the regular set through the
                // variable. A failure is logged with the key name.
                if (NetworkInfo.IsHost)
                {
                    Metadata.ForceSetLocalMetadata(key, value);
                }

                Meta(key).SetValue(value);
            }
            catch (Exception e)
            {
                ModHelpers.Warning("setting metadata '" + key + "' failed: " + e.Message);
            }
        }

        private string GetMeta(string key)
        {
            try
            {
                // An empty string stands for both "not written yet" and "error". Callers treat
                // empty as not ready.
                return Meta(key).GetValueOrEmpty();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FormatVector(Vector3 value)
        {
            // Three decimals, invariant culture, separated by ';'. For example (1.5, 0, -2.25)
            // becomes "1.500;0.000;-2.250", so a comma-decimal locale cannot break parsing on
            // other peers.
            return value.x.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ";" +
                   value.y.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ";" +
                   value.z.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool TryParseVector(string text, out Vector3 result)
        {
            // The result stays zero on every failure path. Text needs exactly three parts that
            // each parse as invariant floats.
            result = Vector3.zero;

            string[] parts = text.Split(';');
            if (parts.Length != 3) return false;

            if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)) return false;
            if (!float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)) return false;
            if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)) return false;

            result = new Vector3(x, y, z);
            return true;
        }
    }

    /// <summary>
    /// Entry point loaded by MelonLoader. It owns the preferences, the Harmony patches and the
    /// delayed registration with Fusion.
    /// </summary>
    public class ChaosRouletteMod : MelonMod
    {
        public const string ModName = "Chaos Roulette";
        public const string ModVersion = "1.2.1";

        public static MelonLogger.Instance Log;

        /// <summary>
        /// Created in OnInitializeMelon. The gamemode reads them in OnGamemodeRegistered, and its
        /// try/catch keeps the defaults if they are not usable.
        /// </summary>
        public static MelonPreferences_Entry<int> PrefMinimumPlayers;
        public static MelonPreferences_Entry<int> PrefRoundMinutes;
        public static MelonPreferences_Entry<bool> PrefTeleport;

        private static HarmonyLib.Harmony _harmony;

        private static bool _registered;
        /// <summary>
        /// _ticks counts update frames until registration succeeds. _warnings counts messages
        /// passed through Warn.
        /// </summary>
        private static int _ticks;
        private static int _warnings;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            // Defaults are 1 player, 5 minutes and scattering on. Saved cfg values take their
            // place when present.
            MelonPreferences_Category category = MelonPreferences.CreateCategory("ChaosRoulette", ModName);

            PrefMinimumPlayers = category.CreateEntry("MinimumPlayers", 1, "Minimum Players");
            PrefRoundMinutes = category.CreateEntry("RoundMinutes", 5, "Round Length (minutes)");
            PrefTeleport = category.CreateEntry("TeleportOnStart", true, "Scatter players at round start");

            // The patches are installed at load and stay in place. Each prefix checks
            // PerkRuntime.OneShot itself on every call.
            ApplyPatches();

            MelonLogger.Msg(ModName + " " + ModVersion + " loaded.");
        }

        /// <summary>
        /// Patches each class separately, so one class failing to patch does not
        /// take every other patch down with it.
        /// </summary>
        private static void ApplyPatches()
        {
            try
            {
                _harmony = new HarmonyLib.Harmony("ChaosRoulette.Core");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Chaos Roulette: could not create the harmony instance: " + e.Message);
                // Without a Harmony instance PatchOne could not run, so no patches are attempted.
                return;
            }

            PatchOne(typeof(OneShotDamagePatch), "one shot pistol (NPCs and props)");
            PatchOne(typeof(OneShotPlayerDamagePatch), "one shot pistol (other players)");
        }

        private static void PatchOne(Type patchType, string label)
        {
            try
            {
                // Each patch class is processed on its own, and a failure is only logged.
                _harmony.CreateClassProcessor(patchType).Patch();
                MelonLogger.Msg("Chaos Roulette: patch applied - " + label);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Chaos Roulette: patch FAILED - " + label + ": " + e.Message);
            }
        }

        public override void OnUpdate()
        {
            // Once registered, this update does nothing more.
            if (_registered) return;

            _ticks++;
            // Registration is tried on frames 1–5 and then only on multiples of 30. At 60 fps that
            // is twice a second after the first five frames.
            if (_ticks > 5 && (_ticks % 30) != 0) return;

            TryRegister();
        }

        private static void TryRegister()
        {
            try
            {
                // Waits until an assembly named LabFusion is present.
                if (!IsFusionLoaded())
                {
                    Warn("Fusion is not loaded yet, waiting...");
                    return;
                }

                RegisterWithFusion();
                // The flag is set only after registration returns without throwing. Any exception
                // leaves it false, so the attempt repeats on the polling schedule.
                _registered = true;
                MelonLogger.Msg(ModName + ": gamemode registered with Fusion.");
            }
            catch (Exception e)
            {
                Warn("could not register the gamemode yet (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        private static void RegisterWithFusion()
        {
            ChaosRouletteGamemode.Register();
        }

        private static bool IsFusionLoaded()
        {
            try
            {
                // Returns false on any error, which keeps the polling going.
                return AppDomain.CurrentDomain.GetAssemblies().Any(a => a != null && a.GetName().Name == "LabFusion");
            }
            catch
            {
                return false;
            }
        }

        private static void Warn(string message)
        {
            // The first three warnings always print. After that only calls on a frame count
            // divisible by 900 print, about every 15 s at 60 fps, and since attempts fall on
            // multiples of 30 this is every 30th attempt.
            if (_warnings >= 3 && (_ticks % 900) != 0) return;
            _warnings++;
            MelonLogger.Warning(ModName + ": " + message);
        }

        public static void SavePref<T>(MelonPreferences_Entry<T> entry)
        {
            // Saves the entry's whole category. A failed save is ignored, so the in-memory value
            // still applies.
            try { entry.Category.SaveToFile(false); } catch { }
        }
    }

    internal static class ModHelpers
    {
        public static void Notify(string title, string message, float length = 4f, string tag = null)
        {
            try
            {
                // A light blue title over a white message. The popup is shown but not kept in the
                // notification menu.
                LabFusion.UI.Popups.Notifier.Send(new LabFusion.UI.Popups.Notification
                {
                    Title = new LabFusion.UI.Popups.NotificationText(title, new Color(0.35f, 0.85f, 1f), true),
                    Message = new LabFusion.UI.Popups.NotificationText(message, Color.white, true),
                    Tag = tag,
                    ShowPopup = true,
                    SaveToMenu = false,
                    PopupLength = length,
                    Type = LabFusion.UI.Popups.NotificationType.INFORMATION
                });
            }
            catch (Exception e)
            {
                // A dropped notification must never take the round down with it.
                Warning("notification failed: " + e.Message);
            }
        }

        /// <summary>
        /// Spawns the given crate as a prop next to the local player.
        /// </summary>
        public static void GiveWeapon(string barcode, string label)
        {
            // Gives up early if the barcode is blank, there is no rig, or the barcode does not
            // resolve to a loaded crate. Otherwise it picks an anchor from the chest, then the
            // head, then the rig root raised 1.2 m, and spawns the crate slightly right of and in
            // front of it.
            try
            {
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    Warning("give weapon: empty barcode for " + label);
                    return;
                }

                Il2CppSLZ.Marrow.RigManager rig = BoneLib.Player.RigManager;
                if (rig == null)
                {
                    Warning("give weapon: no player rig for " + label);
                    return;
                }

                Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference crateReference = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference(barcode);
                if (crateReference.Crate == null)
                {
                    Warning("give weapon: '" + label + "' barcode " + barcode + " is not a loaded crate");
                    return;
                }

                Transform chest = BoneLib.Player.Chest;
                Transform head = BoneLib.Player.Head;

                Vector3 anchor;
                Vector3 sideways;
                Vector3 facing;

                if (chest != null)
                {
                    anchor = chest.position;
                    sideways = chest.right;
                    facing = chest.forward;
                }
                else if (head != null)
                {
                    anchor = head.position;
                    sideways = head.right;
                    facing = head.forward;
                }
                else
                {
                    Transform fallback = rig.transform;
                    anchor = fallback.position + Vector3.up * 1.2f;
                    sideways = fallback.right;
                    facing = fallback.forward;
                }

                // For a chest at (0,1.4,0) facing +z with right as +x, this gives (0.6,1.15,0.2).
                Vector3 at = anchor + sideways * 0.6f + facing * 0.2f - Vector3.up * 0.25f;

                // Only yaw is kept so the item stands upright. When looking straight up or down
                // the flat vector is nearly zero, and world forward is used so LookRotation gets a
                // valid direction.
                Vector3 flat = new Vector3(facing.x, 0f, facing.z);
                if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
                Quaternion rot = Quaternion.LookRotation(flat.normalized, Vector3.up);

                // The same spawnable is used by both paths below.
                Il2CppSLZ.Marrow.Data.Spawnable spawnable = LabFusion.Marrow.Pool.LocalAssetSpawner.CreateSpawnable(barcode);

                // Networked only when a server exists and the level is networked. Otherwise the
                // crate is spawned for this player alone.
                if (CanSpawnNetworked())
                {
                    // NetworkAssetSpawner hands position and rotation to the object
                    // when it is created.
                    LabFusion.RPC.NetworkAssetSpawner.SpawnRequestInfo request = new LabFusion.RPC.NetworkAssetSpawner.SpawnRequestInfo
                    {
                        Spawnable = spawnable,
                        Position = at,
                        Rotation = rot,
                        SpawnEffect = true,
                        SpawnSource = LabFusion.Entities.EntitySource.Unknown
                    };

                    Log("spawning " + label + " beside the player at " + at.ToString("F1") + " (networked - the whole lobby will see it)");
                    LabFusion.RPC.NetworkAssetSpawner.Spawn(request);
                    return;
                }

                // No lobby open - a purely local spawn.
                Log("spawning " + label + " beside the player at " + at.ToString("F1") + " (local only - no Fusion lobby)");

                // The spawnable is registered with the local spawner before spawning it.
                LabFusion.Marrow.Pool.LocalAssetSpawner.Register(spawnable);

                LabFusion.Marrow.Pool.LocalAssetSpawner.Spawn(spawnable, at, rot, delegate (Il2CppSLZ.Marrow.Pool.Poolee poolee)
                {
                    try
                    {
                        // The callback checks for a missing result before touching the transform.
                        if (poolee == null || poolee.gameObject == null)
                        {
                            Warning("give weapon: '" + label + "' spawned nothing");
                            return;
                        }

                        // Poolees are pooled and reused, so re-anchoring here makes
                        // sure a recycled crate still lands next to the player.
                        poolee.gameObject.transform.position = at;
                        poolee.gameObject.transform.rotation = rot;
                        Log("spawned " + label + " next to the player");
                    }
                    catch (Exception ex)
                    {
                        Warning("give weapon post-spawn for " + label + " failed: " + ex.Message);
                    }
                });
            }
            catch (Exception e)
            {
                Warning("give weapon (" + label + ") failed: " + e.Message);
            }
        }

        /// <summary>
        /// True while a Fusion lobby is open and the current level is networked.
        /// </summary>
        private static bool CanSpawnNetworked()
        {
            // Any exception counts as not networked, which sends GiveWeapon down the local path.
            try
            {
                return LabFusion.Network.NetworkInfo.HasServer
                    && LabFusion.Scene.NetworkSceneManager.IsLevelNetworked;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Gathers spawn points. Checkpoints in the level come first, then
        /// ray-sampled ground positions, then finally a ring around the player.
        /// </summary>
        public static List<Vector3> PickSpawnPoints(int count)
        {
            // The count is a target, not a cap. Every valid checkpoint is added even past it,
            // while ground samples and the ring only fill up to it. More than 32 ring points are
            // never added, so a large count can still come back short.
            List<Vector3> points = new List<Vector3>();

            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Il2CppSLZ.Bonelab.ZoneCheckpoint> checkpoints = UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Bonelab.ZoneCheckpoint>();
                if (checkpoints != null)
                {
                    for (int i = 0; i < checkpoints.Length; i++)
                    {
                        Il2CppSLZ.Bonelab.ZoneCheckpoint checkpoint = checkpoints[i];
                        if (checkpoint == null) continue;

                        Vector3 position = checkpoint.transform.position;
                        // Checkpoints with a NaN coordinate are skipped.
                        if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)) continue;

                        points.Add(position + Vector3.up * 0.25f);
                    }
                }
            }
            catch (Exception e)
            {
                Warning("checkpoint scan failed: " + e.Message);
            }

            // Only the checkpoints are shuffled. Points added after this keep their order.
            Shuffle(points);

            int guard = 0;
            // Up to 40 ground samples. It stops at the first failed sample, which already tried 14
            // rays.
            while (points.Count < count && guard++ < 40)
            {
                Vector3? sampled = FindGroundPoint();
                if (!sampled.HasValue) break;
                points.Add(sampled.Value);
            }

            Il2CppSLZ.Marrow.RigManager rigManager = BoneLib.Player.RigManager;
            Vector3 center = rigManager != null ? rigManager.transform.position : Vector3.zero;

            // Rings of 8 points each, with radius 4, 7, 10, then 13 m. For example i=9 gives an
            // angle of 405°, the same as 45°, at radius 7 m, lifted 0.2 m.
            for (int i = 0; points.Count < count && i < 32; i++)
            {
                float angle = i * (Mathf.PI * 2f / 8f);
                float radius = 4f + (i / 8) * 3f;
                points.Add(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius + Vector3.up * 0.2f);
            }

            return points;
        }

        private static Vector3? FindGroundPoint()
        {
            try
            {
                Il2CppSLZ.Marrow.RigManager rigManager = BoneLib.Player.RigManager;
                // Centers on the rig, or on the world origin when there is none.
                Vector3 center = rigManager != null ? rigManager.transform.position : Vector3.zero;

                for (int attempt = 0; attempt < 14; attempt++)
                {
                    // Picks a random point 12–34 m away, casts down from 30 m above it for up to
                    // 80 m ignoring triggers, and accepts surfaces whose normal y is above 0.35,
                    // meaning slopes under roughly 69.5°.
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float distance = UnityEngine.Random.Range(12f, 34f);
                    Vector3 xz = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;

                    Ray ray = new Ray(center + xz + Vector3.up * 30f, Vector3.down);
                    RaycastHit hit;
                    if (Physics.Raycast(ray, out hit, 80f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.normal.y > 0.35f)
                        {
                            // Raised 0.4 m off the hit point. Null is returned when all 14
                            // attempts miss or are too steep.
                            return hit.point + Vector3.up * 0.4f;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Warning("ground sample failed: " + e.Message);
            }

            return null;
        }

        private static void Shuffle(List<Vector3> list)
        {
            // A Fisher–Yates shuffle. Unity's integer Range excludes its maximum, so j falls in
            // 0..i.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Vector3 tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        public static void Log(string message)
        {
            // Every message gets a common prefix. Logging errors are swallowed so a log call never
            // throws.
            try { MelonLoader.MelonLogger.Msg("Chaos Roulette: " + message); } catch { }
        }

        public static void Warning(string message)
        {
            try { MelonLoader.MelonLogger.Warning("Chaos Roulette: " + message); } catch { }
        }
    }

    /// <summary>
    /// While the one shot perk is active, any damage dealt to a health other than
    /// the local player's own becomes lethal. Damage dealt to the local player is
    /// left untouched.
    /// </summary>
    [HarmonyPatch(typeof(Health), nameof(Health.TAKEDAMAGE))]
    internal static class OneShotDamagePatch
    {
        /// <summary>
        /// The prefix returns void, so the original method always runs afterwards with the
        /// rewritten damage.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Health __instance, ref float damage)
        {
            try
            {
                if (!PerkRuntime.OneShot || __instance == null) return;

                // The local player's own health is left alone.
                if (IsLocalPlayerHealth(__instance)) return;

                // The damage is replaced with a fixed value large enough to kill.
                damage = 100000f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The health counts as the local player's only when it is the same object as the local
        /// rig's. On error this returns false, so the prefix then makes the damage lethal.
        /// </summary>
        private static bool IsLocalPlayerHealth(Health health)
        {
            try
            {
                RigManager rig = BoneLib.Player.RigManager;
                return health != null && rig != null && rig.health == health;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The same for damage that lands on another player's rig: while the one
    /// shot perk is active, any attack on a player other than the local one
    /// becomes lethal.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack))]
    internal static class OneShotPlayerDamagePatch
    {
        /// <summary>
        /// The attack's damage is raised before ReceiveAttack runs, and the original method is not
        /// skipped.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PlayerDamageReceiver __instance, Attack attack)
        {
            try
            {
                if (!PerkRuntime.OneShot || __instance == null || attack == null) return;

                if (IsLocalPlayerReceiver(__instance)) return;

                attack.damage = 100000f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The receiver counts as local when its health is the same as the local rig's. It returns
        /// false if there is no rig or on error.
        /// </summary>
        private static bool IsLocalPlayerReceiver(PlayerDamageReceiver receiver)
        {
            try
            {
                RigManager rig = BoneLib.Player.RigManager;
                return rig != null && receiver.health == rig.health;
            }
            catch
            {
                return false;
            }
        }
    }
}

/*
 * Exercises ChaosRouletteGamemode through Fusion's GamemodeManager, from mod load to round end.
 * The host publishes per-player metadata: cr_roll_<id> holds two perk ids joined by '|', and
 * cr_pos_<id> holds x;y;z. Each client reads its own roll once its level is ready, moves the rig
 * to its spot, then shows and applies the perks. Timing is checked with Frames in seconds: the
 * reveal lands 3.5 s after start, a free round starts at 15 s if no roll arrives, and the round
 * stops after RoundMinutes with its metadata cleared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LabFusion.Menu.Data;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Gamemodes;
using LabFusion.SDK.Metadata;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ChaosRoulette.Tests
{
    public class RoundTests : HostTest
    {
        /// <summary>
        /// Single fails the test if registration leaves no instance or more than one in the
        /// manager.
        /// </summary>
        private static ChaosRouletteGamemode Register()
        {
            ChaosRouletteGamemode.Register();
            return GamemodeManager.Gamemodes.OfType<ChaosRouletteGamemode>().Single();
        }

        /// <summary>A lobby hosted by the local player, with the gamemode selected.</summary>
        private static ChaosRouletteGamemode HostLobby(int players)
        {
            // The local host is SmallID 0, and ids 1 to players−1 are added as the other players.
            NetworkHelper.StartServer();
            for (int i = 1; i < players; i++)
            {
                PlayerIDManager.AddPlayerID(new PlayerID((byte)i));
            }
            ChaosRouletteGamemode gamemode = Register();
            GamemodeManager.SelectGamemode(gamemode);
            return gamemode;
        }

        private static string Meta(Gamemode gamemode, string key) => new MetadataVariable(key, gamemode.Metadata).GetValueOrEmpty();

        private static Vector3 Spot(Gamemode gamemode, byte id)
        {
            // Parses with the invariant culture so that a comma-decimal machine culture cannot
            // break the ';'-separated floats.
            float[] xyz = Meta(gamemode, "cr_pos_" + id).Split(';').Select(p => float.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }

        [Fact]
        public void Load_AppliesBothPatches_ThenRegistersTheGamemodeWithFusion()
        {
            GamemodeManager.Gamemodes.Clear();
            MelonMod mod = LoadMod();

            // Loading logs both patches and the version. The gamemode registration appears only
            // after the first OnUpdate.
            Assert.IsType<ChaosRouletteMod>(mod);
            Assert.Contains("patch applied - one shot pistol (NPCs and props)", Log.ToString());
            Assert.Contains("patch applied - one shot pistol (other players)", Log.ToString());
            Assert.Contains("Chaos Roulette 1.2.1 loaded.", Log.ToString());

            mod.OnUpdate();

            Assert.Single(GamemodeManager.Gamemodes.OfType<ChaosRouletteGamemode>());
            Assert.Contains("gamemode registered with Fusion.", Log.ToString());
        }

        [Fact]
        public void Settings_ChangedInTheMenu_AreSavedAndReadBackOnTheNextLoad()
        {
            LoadMod();
            GroupElementData settings = Register().CreateSettingsGroup();
            IntElementData roundLength = settings.Elements.OfType<GroupElementData>().SelectMany(g => g.Elements)
                .OfType<IntElementData>().Single(e => e.Title == "Round Length (minutes)");

            // The menu change writes RoundMinutes = 7 to the prefs file, and the next load reads
            // it back. A value hand-edited to 0 is raised to 1 on load.
            roundLength.OnValueChanged(7);

            Assert.Contains("RoundMinutes = 7", File.ReadAllLines(PrefsFile));
            LoadMod();
            Assert.Equal(7, Register().RoundMinutes);

            File.WriteAllText(PrefsFile, File.ReadAllText(PrefsFile).Replace("RoundMinutes = 7", "RoundMinutes = 0"));
            LoadMod();
            Assert.Equal(1, Register().RoundMinutes);
        }

        [Fact]
        public void ReadyCheck_RefusesToStart_UntilMinimumPlayersAreIn()
        {
            ChaosRouletteGamemode gamemode = HostLobby(1);
            // With only the host in the lobby, a minimum of 2 refuses the start. Adding PlayerID 1
            // makes two players, and the start then succeeds.
            gamemode.MinimumPlayers = 2;

            Assert.False(GamemodeManager.StartGamemode());
            Assert.False(gamemode.IsStarted);

            PlayerIDManager.AddPlayerID(new PlayerID(1));

            Assert.True(GamemodeManager.StartGamemode());
            Assert.True(gamemode.IsStarted);
        }

        [Fact]
        public void HostRoll_GivesEachPlayerTheirOwnPairAndSpot()
        {
            LoadLevel(1);
            ChaosRouletteGamemode gamemode = HostLobby(3);

            Assert.True(GamemodeManager.StartGamemode());

            List<string> pairs = new List<string>();
            for (byte id = 0; id < 3; id++)
            {
                int[] pair = Meta(gamemode, "cr_roll_" + id).Split('|').Select(int.Parse).ToArray();
                Assert.Equal(2, pair.Length);
                Assert.NotEqual(pair[0], pair[1]);
                Assert.All(pair, perk => Assert.InRange(perk, 0, 27));
                pairs.Add(pair.Min() + "|" + pair.Max());
            }
            // Pairs are stored as min|max so that order does not matter. Three distinct entries
            // therefore mean no two players got the same two perks.
            Assert.Equal(3, pairs.Distinct().Count());

            // one checkpoint (0.25 above it), then two ground samples (0.4 above the floor)
            List<float> heights = Enumerable.Range(0, 3).Select(id => Spot(gamemode, (byte)id).y).OrderBy(y => y).ToList();
            Assert.Equal(new[] { 0.25f, 0.4f, 0.4f }, heights);
            // Compares the raw cr_pos_ strings, so all three players must get different spots.
            Assert.Equal(3, Enumerable.Range(0, 3).Select(id => Meta(gamemode, "cr_pos_" + id)).Distinct().Count());
        }

        [Fact]
        public void Reveal_MovesTheRigToItsSpot_ThenAppliesAndShowsTheRoll()
        {
            ChaosRouletteGamemode gamemode = HostLobby(2);
            GamemodeManager.StartGamemode();
            // Overwrites the host's roll for id 0. After 1 s the rig stands on its spot and only
            // "Rolling..." has shown. By 3.5 s id 2 has turned Molasses on and the Describe text
            // for the pair is shown.
            gamemode.Metadata.ForceSetLocalMetadata("cr_roll_0", "2|24");

            Frames(1f);

            AssertNear(Spot(gamemode, 0), Rig.transform.position);
            Assert.Equal(new[] { "Rolling..." }, Popups());

            Frames(2.5f);

            Assert.True(PerkRuntime.Molasses);
            Assert.Contains(PerkPool.Describe(new List<Perk> { PerkPool.Get(2), PerkPool.Get(24) }), Popups());
        }

        [Fact]
        public void Reveal_WithNoRollFromTheHost_GivesAFreeRoundAt15Seconds()
        {
            // A client with SmallID 1 whose roll is never set. The popup is absent at 14.5 s and
            // present by 15.1 s.
            NetworkHelper.JoinServer(1);
            ChaosRouletteGamemode gamemode = Register();
            GamemodeManager.SelectGamemode(gamemode);
            GamemodeManager.MarkStartedByServer();
            gamemode.OnLevelReady();

            Frames(14.5f);
            Assert.DoesNotContain("No roll came back from the host - free round!", Popups());

            Frames(0.6f);
            Assert.Contains("No roll came back from the host - free round!", Popups());
        }

        [Fact]
        public void LateJoiner_GetsARollFromTheHost_AndRevealsItOnceTheirLevelIsReady()
        {
            ChaosRouletteGamemode host = HostLobby(2);
            GamemodeManager.StartGamemode();

            // A player who joins after the start gets a roll and a spot published at once under
            // their SmallID.
            PlayerIDManager.AddPlayerID(new PlayerID(2));

            Assert.Matches(@"^\d+\|\d+$", Meta(host, "cr_roll_2"));
            Assert.NotEqual("", Meta(host, "cr_pos_2"));

            // now on the joining player's side: the host published 3|20 for SmallID 1
            NetworkHelper.JoinServer(1);
            ChaosRouletteGamemode joined = Register();
            GamemodeManager.SelectGamemode(joined);
            joined.Metadata.ForceSetLocalMetadata("cr_roll_1", "3|20");
            GamemodeManager.MarkStartedByServer();
            Frames(5f);
            // Without OnLevelReady, 5 s pass with no reveal. After it, the reveal comes 3.5 s
            // later and Frozen Legs locks movement.
            Assert.DoesNotContain(Popups(), p => p.Contains("Katana"));

            joined.OnLevelReady();
            Frames(3.5f);

            Assert.Contains(Popups(), p => p.Contains("Katana") && p.Contains("Frozen Legs"));
            Assert.True(LocalControls.LockedMovement);
        }

        [Fact]
        public void RoundEnd_AfterTheRoundLength_StopsAndResetsEverything()
        {
            ChaosRouletteGamemode gamemode = HostLobby(2);
            gamemode.RoundMinutes = 1;
            GamemodeManager.StartGamemode();
            // These ids give a swapped avatar material and locked movement, which the round end
            // must both undo.
            gamemode.Metadata.ForceSetLocalMetadata("cr_roll_0", "13|20");
            UnityEngine.Renderer avatar = Rig.GetComponentsInChildren<UnityEngine.Renderer>(true).Single();
            UnityEngine.Material skin = avatar.sharedMaterial;

            Frames(3.5f);
            Assert.NotSame(skin, avatar.sharedMaterial);
            Assert.True(LocalControls.LockedMovement);

            Frames(59f);
            // Still started at 62.5 s in total, and stopped by 63.6 s.
            Assert.True(gamemode.IsStarted);

            Frames(1.1f);
            Assert.False(gamemode.IsStarted);
            Assert.Same(skin, avatar.sharedMaterial);
            Assert.False(LocalControls.LockedMovement);
            // The concatenation is empty only if all four keys were cleared.
            Assert.Equal("", Meta(gamemode, "cr_roll_0") + Meta(gamemode, "cr_pos_0") + Meta(gamemode, "cr_roll_1") + Meta(gamemode, "cr_round"));
            Assert.Equal("Round over!", Popups().Last());
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.SDK.Gamemodes;
using LabFusion.UI.Popups;
using MelonLoader;
using UnityEngine;
using Xunit;

// The perk, Fusion and game state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosRoulette.Tests
{
    /// <summary>
    /// Each test starts as the hosts would leave it: no lobby, no popups, no
    /// perks, no saved preferences, a fresh level with four checkpoints and the
    /// local rig standing at the origin.
    /// </summary>
    public abstract class HostTest
    {
        protected const float Step = 0.02f;
        protected static readonly string PrefsFile = Path.Combine("UserData", "MelonPreferences.cfg");

        protected readonly StringWriter Log = new StringWriter();
        protected RigManager Rig;

        protected HostTest()
        {
            Console.SetOut(Log);
            ChaosRouletteMod.PrefMinimumPlayers = null;
            ChaosRouletteMod.PrefRoundMinutes = null;
            ChaosRouletteMod.PrefTeleport = null;
            NetworkHelper.Disconnect();
            GamemodeManager.SelectGamemode(null);
            PerkRuntime.Reset();
            Notifier.Shown.Clear();
            // Removing the file keeps values saved by an earlier test from coming back.
            if (File.Exists(PrefsFile)) File.Delete(PrefsFile);
            LoadLevel(4);
        }

        protected void LoadLevel(int checkpoints)
        {
            BonelabStandIn.Game.LoadLevel(checkpoints);
            Rig = BonelabStandIn.Game.SpawnRig(Vector3.zero);
            // LoadLevel clears BoneLib.Player.RigManager, so the rig can be set only after it.
            BoneLib.Player.RigManager = Rig;
        }

        /// <summary>MelonLoader's start-up: finds, creates and initializes the mod.</summary>
        protected static MelonMod LoadMod() => MelonHandler.LoadMod(typeof(ChaosRouletteMod).Assembly);

        protected static List<string> Popups() => Notifier.Shown.Select(n => n.Message.Text).ToList();

        private protected static void Apply(params PerkId[] ids)
        {
            PerkRuntime.Apply(ids.Select(id => PerkPool.Get((int)id)).ToList());
        }

        /// <summary>Advances the clock and runs what the hosts run each frame.</summary>
        protected static void Run(float seconds, Action frame)
        {
            for (float t = 0f; t < seconds; t += Step)
            {
                Time.deltaTime = Step;
                Time.fixedDeltaTime = Step;
                // Never reset between tests; it keeps counting from where the last test stopped.
                Time.time += Step;
                frame();
            }
        }

        protected static void Frames(float seconds) => Run(seconds, () =>
        {
            // Fixed update comes before update, the order Unity runs them in within a frame.
            GamemodeManager.OnFixedUpdate();
            GamemodeManager.OnUpdate();
        });

        protected static void Ticks(float seconds) => Run(seconds, () => PerkRuntime.Tick(Step));

        protected static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);
        }
    }
}

// The start: plays the hosts' part around the mod. As MelonLoader it loads the
// mod and calls it every frame; as BONELAB it lays a level and the local rig; as
// LabFusion it hosts a lobby of N players (first argument, default 2), selects and
// starts Chaos Roulette and runs frames until the round ends by itself.
using System;
using System.Linq;
using System.Reflection;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Gamemodes;
using MelonLoader;
using UnityEngine;

const float FrameSeconds = 1f / 60f;
int players = args.Length > 0 ? int.Parse(args[0]) : 2;

// MelonLoader: find the mod in its assembly, create and initialize it.
MelonMod mod = MelonHandler.LoadMod(Assembly.Load("ChaosRoulette"));
if (mod == null) return 1;

// BONELAB: a level with four checkpoints, and the local player's rig.
BonelabStandIn.Game.LoadLevel(4);
BoneLib.Player.RigManager = BonelabStandIn.Game.SpawnRig(Vector3.zero);

// LabFusion: the local player hosts, the others join.
NetworkHelper.StartServer();
for (int i = 1; i < players; i++)
{
    PlayerIDManager.AddPlayerID(new PlayerID((byte)i));
}

Gamemode chaos = null;
for (int frame = 0; chaos == null && frame < 600; frame++)
{
    RunFrame();
    chaos = GamemodeManager.Gamemodes.FirstOrDefault(g => g.Title == "Chaos Roulette");
}

GamemodeManager.SelectGamemode(chaos);
if (chaos == null || !GamemodeManager.StartGamemode())
{
    Console.WriteLine("Chaos Roulette could not start.");
    return 1;
}

while (chaos.IsStarted)
{
    RunFrame();
}
return 0;

void RunFrame()
{
    Time.deltaTime = FrameSeconds;
    Time.fixedDeltaTime = FrameSeconds;
    Time.time += FrameSeconds;

    mod.OnUpdate();
    GamemodeManager.OnFixedUpdate();
    GamemodeManager.OnUpdate();
}

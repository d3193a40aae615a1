// Stand-in for what BONELAB itself does before a mod sees the world: it loads a
// level (a floor, its checkpoints, the stock crates) and spawns the local
// player's rig. The start and the tests call it as the game would.
using System.Collections.Generic;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BonelabStandIn
{
    public static class Game
    {
        /// <summary>The stock crates that the perks hand out, by barcode.</summary>
        public static readonly Dictionary<string, string> StockCrates = new Dictionary<string, string>
        {
            { "c1534c5a-fcfc-4f43-8fb0-d29531393131", "Pistol" },
            { "c1534c5a-0c8a-4b82-9f8b-7a9543726f77", "Crowbar" },
            { "c1534c5a-282b-4430-b009-58954b617461", "Katana" },
            { "c1534c5a-1f5a-4993-bbc1-03be4d656c65", "Sledgehammer" },
            { "c1534c5a-7f05-402f-9320-609647756e35", "Shotgun" },
            { "c1534c5a-cebf-42cc-be3a-4595506f7765", "Power Punch" },
            { "c1534c5a-6b38-438a-a324-d7e147616467", "Nimbus Gun" },
            { "c1534c5a-c6a8-45d0-aaa2-2c954465764d", "Gravity Gun" },
            { "SLZ.BONELAB.Content.Spawnable.BoxTurret", "Box Turret" }
        };

        /// <summary>
        /// Unloads the last level and lays a new one: a floor whose top is at
        /// y = 0, checkpoints on a ring of 10 m, and the stock crates.
        /// </summary>
        public static void LoadLevel(int checkpoints)
        {
            foreach (Transform transform in Object.FindObjectsOfType<Transform>())
            {
                if (transform.parent == null) Object.Destroy(transform.gameObject);
            }
            BoneLib.Player.RigManager = null;

            GameObject floor = new GameObject("Floor");
            BoxCollider ground = floor.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(200f, 1f, 200f);

            for (int i = 0; i < checkpoints; i++)
            {
                float angle = i * Mathf.PI * 2f / checkpoints;
                GameObject checkpoint = new GameObject("ZoneCheckpoint " + i);
                checkpoint.AddComponent<ZoneCheckpoint>();
                checkpoint.transform.position = new Vector3(Mathf.Cos(angle) * 10f, 0f, Mathf.Sin(angle) * 10f);
            }

            foreach (KeyValuePair<string, string> crate in StockCrates)
            {
                AssetWarehouse.LoadCrate(crate.Key, crate.Value);
            }
        }

        /// <summary>
        /// A player's rig standing at the given point: health, a physics rig
        /// (pelvis, chest, head, two arms of hand, upper and lower bodies), a
        /// controller rig, a damage receiver and one renderer.
        /// </summary>
        public static RigManager SpawnRig(Vector3 at)
        {
            GameObject root = new GameObject("[RigManager (Blank)]");
            root.transform.position = at;
            RigManager rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Health>();

            GameObject physics = Child(root, "PhysicsRig", Vector3.zero);
            rig.physicsRig = physics.AddComponent<PhysicsRig>();
            List<Rigidbody> bodies = new List<Rigidbody>();

            rig.physicsRig.torso = new PhysTorso { rbPelvis = Body(physics, "Pelvis", new Vector3(0f, 1f, 0f), bodies) };
            rig.physicsRig.m_chest = Body(physics, "Chest", new Vector3(0f, 1.3f, 0f), bodies).transform;
            rig.physicsRig.m_head = Child(physics, "Head", new Vector3(0f, 1.7f, 0f)).transform;
            rig.physicsRig.leftHand = Arm(physics, "Left", -1f, bodies);
            rig.physicsRig.rightHand = Arm(physics, "Right", 1f, bodies);
            rig.physicsRig.selfRbs = bodies.ToArray();
            rig.physicsRig.m_chest.gameObject.AddComponent<PlayerDamageReceiver>().health = rig.health;

            rig.controllerRig = Child(root, "ControllerRig", Vector3.zero).AddComponent<ControllerRig>();

            Material skin = new Material { name = "Avatar" };
            skin.SetColor("_Color", Color.white);
            skin.SetFloat("_Mode", 0f);
            skin.SetInt("_SrcBlend", 1);
            skin.SetInt("_DstBlend", 0);
            skin.SetInt("_ZWrite", 1);
            Child(root, "Avatar", Vector3.zero).AddComponent<Renderer>().sharedMaterial = skin;

            return rig;
        }

        private static Hand Arm(GameObject physics, string side, float x, List<Rigidbody> bodies)
        {
            Rigidbody hand = Body(physics, side + " Hand", new Vector3(0.45f * x, 1.1f, 0.3f), bodies);
            PhysHand physHand = hand.gameObject.AddComponent<PhysHand>();
            physHand.rbHand = hand;
            physHand.rbUpper = Body(physics, side + " Upper Arm", new Vector3(0.25f * x, 1.4f, 0f), bodies);
            physHand.rbLower = Body(physics, side + " Lower Arm", new Vector3(0.35f * x, 1.2f, 0.15f), bodies);

            Hand result = hand.gameObject.AddComponent<Hand>();
            result.physHand = physHand;
            return result;
        }

        private static Rigidbody Body(GameObject parent, string name, Vector3 local, List<Rigidbody> bodies)
        {
            Rigidbody body = Child(parent, name, local).AddComponent<Rigidbody>();
            bodies.Add(body);
            return body;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            GameObject child = new GameObject(name);
            child.transform.parent = parent.transform;
            child.transform.localPosition = local;
            return child;
        }
    }
}

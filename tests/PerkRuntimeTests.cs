/*
 * Drives PerkRuntime perk by perk and checks the effects it writes onto the local rig and onto the
 * LocalControls, LocalAvatar, LocalHealth, LocalVision, LocalRagdoll and LocalInventory state.
 * Physics perks are stepped with FixedFrames, which calls TickFixed. Timed perks are stepped with
 * Ticks in seconds. Each Apply call acts as a whole new perk list: a later Apply undoes effects
 * from an earlier one, such as the invisibility tint, and PerkRuntime.Reset clears the overrides
 * checked here.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace ChaosRoulette.Tests
{
    public class PerkRuntimeTests : HostTest
    {
        /// <summary>
        /// Calls TickFixed once per simulated physics step.
        /// </summary>
        private static void FixedFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                PerkRuntime.TickFixed();
            }
        }

        private Rigidbody Pelvis => Rig.physicsRig.torso.rbPelvis;

        /// <summary>
        /// Zeroes every self rigidbody so the next perk's velocity is measured from rest and not
        /// added to the previous perk's.
        /// </summary>
        private void StopBodies()
        {
            foreach (Rigidbody body in Rig.physicsRig.selfRbs)
            {
                body.velocity = Vector3.zero;
            }
        }

        [Fact]
        public void Movement_RunsWhereTheHeadFaces_AtThePerksSpeed()
        {
            Rig.physicsRig.m_head.rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
            // The head faces +x and the stick is fully forward, so movement must follow the head.
            // The expected x speed is 4.6 × 2.4 = 11.04 for Super Speed, 4.6 × 0.28 = 1.288 for
            // Molasses, and −4.6 for Backwards Day, which reverses direction.
            Rig.controllerRig.primaryAxis = new Vector2(0f, 1f);

            Apply(PerkId.SuperSpeed);
            FixedFrames(3);
            AssertNear(new Vector3(4.6f * 2.4f, 0f, 0f), Pelvis.velocity);

            StopBodies();
            Apply(PerkId.Molasses);
            FixedFrames(3);
            AssertNear(new Vector3(4.6f * 0.28f, 0f, 0f), Pelvis.velocity);

            StopBodies();
            Apply(PerkId.BackwardsDay);
            FixedFrames(3);
            AssertNear(new Vector3(-4.6f, 0f, 0f), Pelvis.velocity);

            // inside the dead zone the stick does nothing
            StopBodies();
            // Backwards Day is still applied here, so a zero velocity shows that the small stick
            // input is ignored, not reversed.
            Rig.controllerRig.primaryAxis = new Vector2(0f, 0.2f);
            FixedFrames(3);
            AssertNear(Vector3.zero, Pelvis.velocity);
        }

        [Fact]
        public void BouncyBones_HopsEveryFewTenthsOverTheFloor_AndNotInTheAir()
        {
            Apply(PerkId.BouncyBones);

            // There is no upward speed after 12 fixed frames and 7 after 16, so the hop fires
            // within frames 13 to 16. Lifting the rig 10 units then stops any hop for 50 frames,
            // so the hop needs the floor below.
            FixedFrames(12);
            Assert.Equal(0f, Pelvis.velocity.y);
            FixedFrames(4);
            Assert.Equal(7f, Pelvis.velocity.y, 3);

            StopBodies();
            Rig.transform.position = new Vector3(0f, 10f, 0f);
            FixedFrames(50);
            Assert.Equal(0f, Pelvis.velocity.y);
        }

        [Fact]
        public void FrozenLegsAndNoHands_LockTheRig_AndHoldTheArmsAgainstTheChest()
        {
            Rigidbody hand = Rig.physicsRig.leftHand.physHand.rbHand;
            Vector3 captured = hand.position;

            Apply(PerkId.FrozenLegs, PerkId.NoHands);

            Assert.True(LocalControls.LockedMovement);
            Assert.True(LocalControls.DisableInteraction);

            // The chest moves 1 on x while the hand is pushed 2 on z and given speed. After one
            // frame the hand sits at its captured spot plus the chest offset, with zero velocity,
            // so it is held relative to the chest.
            Rig.physicsRig.m_chest.position += new Vector3(1f, 0f, 0f);
            hand.position += new Vector3(0f, 0f, 2f);
            hand.velocity = new Vector3(3f, 0f, 0f);
            FixedFrames(1);

            AssertNear(captured + new Vector3(1f, 0f, 0f), hand.position);
            AssertNear(Vector3.zero, hand.velocity);

            PerkRuntime.Reset();
            Assert.False(LocalControls.LockedMovement);
            Assert.False(LocalControls.DisableInteraction);
        }

        [Fact]
        public void Butterfingers_DropsWhatTheHandHolds()
        {
            // The object is put in the right hand before Apply, and it must be gone within 10
            // seconds.
            Rig.physicsRig.rightHand.m_CurrentAttachedGO = new GameObject("Pistol");
            Apply(PerkId.Butterfingers);

            Ticks(10f);

            Assert.Null(Rig.physicsRig.rightHand.m_CurrentAttachedGO);
        }

        [Fact]
        public void BodyAndHealthPerks_SetFusionsOverrides_AndResetClearsThem()
        {
            // Health is set to 40 before Invincible is applied. Applying restores it to 100, and
            // after a second drop to 40 it is back at 100 within 2.1 s.
            Rig.health.curr_Health = 40f;
            Apply(PerkId.Kaiju, PerkId.Invincible);

            Assert.Equal(3f, LocalAvatar.HeightOverride);
            Assert.Equal(3f, LocalHealth.VitalityOverride);
            Assert.False(LocalHealth.MortalityOverride);
            Assert.True(LocalHealth.RegenerationOverride);
            Assert.Equal(100f, Rig.health.curr_Health);

            Rig.health.curr_Health = 40f;
            Ticks(2.1f);
            Assert.Equal(100f, Rig.health.curr_Health);

            // This second Apply replaces Kaiju and Invincible, so each override takes the new
            // perks' values. A null mortality override and a false regeneration override are
            // distinct states.
            Apply(PerkId.AntMan, PerkId.GlassBones);
            Assert.Equal(0.5f, LocalAvatar.HeightOverride);
            Assert.Equal(0.3f, LocalHealth.VitalityOverride);
            Assert.Null(LocalHealth.MortalityOverride);
            Assert.False(LocalHealth.RegenerationOverride);

            PerkRuntime.Reset();
            Assert.Null(LocalAvatar.HeightOverride);
            Assert.Null(LocalHealth.VitalityOverride);
            Assert.Null(LocalHealth.RegenerationOverride);
        }

        [Fact]
        public void KnockoutsAndBlindfold_ComeAndGoOnTheirTimers()
        {
            Apply(PerkId.RagdollEveryFive, PerkId.Blindfolded);
            Assert.True(LocalVision.Blind);
            Assert.Equal(Color.black, LocalVision.BlindColor);

            // Ragdoll Every Five is down between 4.9 s and 5.1 s with no fade, and is up again by
            // 6.4 s. Blindfold is clear at 8.4 s and blind again at 12.4 s. Blackout alone knocks
            // out with a fade by 6.1 s.
            Ticks(4.9f);
            Assert.False(LocalRagdoll.KnockedOut);
            Ticks(0.2f);
            Assert.True(LocalRagdoll.KnockedOut);
            Assert.False(LocalRagdoll.FadedOut);
            Ticks(1.3f);
            Assert.False(LocalRagdoll.KnockedOut);

            Ticks(2f);
            Assert.False(LocalVision.Blind);
            Ticks(4f);
            Assert.True(LocalVision.Blind);

            Apply(PerkId.Blackout);
            Ticks(6.1f);
            Assert.True(LocalRagdoll.KnockedOut);
            Assert.True(LocalRagdoll.FadedOut);
        }

        [Fact]
        public void NearlyInvisible_TintsTheRigsOwnMaterial_AndANewListOrResetRestoresTheShared()
        {
            // The rig has a single renderer. NearlyInvisible swaps in a separate material with
            // alpha 0.2 and render queue 3000, and it must leave the shared skin's alpha at 1.
            Renderer avatar = Rig.GetComponentsInChildren<Renderer>(true).Single();
            Material skin = avatar.sharedMaterial;

            Apply(PerkId.NearlyInvisible);

            Assert.NotSame(skin, avatar.sharedMaterial);
            Assert.Equal(0.2f, avatar.sharedMaterial.GetColor("_Color").a);
            Assert.Equal(3000, avatar.sharedMaterial.renderQueue);
            Assert.Equal(1f, skin.GetColor("_Color").a);

            // A list without NearlyInvisible puts the original shared material back, and Reset
            // does the same.
            Apply(PerkId.SuperSpeed);
            Assert.Same(skin, avatar.sharedMaterial);

            Apply(PerkId.NearlyInvisible);
            PerkRuntime.Reset();
            Assert.Same(skin, avatar.sharedMaterial);
        }

        [Fact]
        public void AmmoPerks_KeepTopping_OrEmptying_TheInventory()
        {
            // Ammo is cleared before each perk, so reaching 9999 within 1.05 s shows that each of
            // these perks refills it. EmptyPockets drains it to 0 in the same time.
            foreach (PerkId perk in new[] { PerkId.InfiniteAmmo, PerkId.OneShotPistol, PerkId.Shotgun })
            {
                LocalInventory.ClearAmmo();
                Apply(perk);
                Ticks(1.05f);
                Assert.Equal(9999, LocalInventory.Ammo);
            }

            Apply(PerkId.EmptyPockets);
            Ticks(1.05f);
            Assert.Equal(0, LocalInventory.Ammo);
        }

        [Fact]
        public void Weapons_SpawnBesideTheChest_LocallyOrForTheLobby_AndNotWithoutACrateOrRig()
        {
            // The point beside the chest where both the local and the networked spawns must land.
            Vector3 beside = new Vector3(0.6f, 1.05f, 0.2f);

            Apply(PerkId.Katana);
            Poolee katana = Object.FindObjectsOfType<Poolee>().Single();
            Assert.Equal("Katana", katana.name);
            AssertNear(beside, katana.transform.position);
            Assert.Contains("spawned Katana next to the player", Log.ToString());

            // With a server running, the spawn goes through the networked path, as the log line
            // shows, but lands on the same spot.
            NetworkHelper.StartServer();
            Apply(PerkId.Crowbar);
            AssertNear(beside, Object.FindObjectsOfType<Poolee>().Single(p => p.name == "Crowbar").transform.position);
            Assert.Matches(@"spawning Crowbar beside the player at \(.*\) \(networked", Log.ToString());

            // An empty barcode, a barcode that is not a loaded crate, and a null RigManager each
            // skip the spawn and log their own reason. The Poolee count therefore stays at the 2
            // from before.
            ModHelpers.GiveWeapon("", "Air");
            ModHelpers.GiveWeapon("SLZ.NotACrate", "Ghost");
            BoneLib.Player.RigManager = null;
            Apply(PerkId.Sledgehammer);

            Assert.Equal(2, Object.FindObjectsOfType<Poolee>().Length);
            Assert.Contains("give weapon: empty barcode for Air", Log.ToString());
            Assert.Contains("give weapon: 'Ghost' barcode SLZ.NotACrate is not a loaded crate", Log.ToString());
            Assert.Contains("give weapon: no player rig for Sledgehammer", Log.ToString());
        }
    }
}

/*
 * Turns a list of rolled perks into changes on the local player. Apply clears every flag, then
 * sets flags and override values for each perk, and some perks also hand out a weapon.
 * SyncOverrides then pushes height, health, movement and interaction locks, blindness and
 * transparency into the Local* helpers, writing only what differs from its cached last-written
 * values. Tick, given elapsed seconds, drives ammo, dropped grips, health refills, knockouts and
 * blindfold cycles from the flags. TickFixed, which steps by Time.fixedDeltaTime, drives forced
 * walking, hopping and held arm poses. Reset writes every override back to default and resets the
 * caches, so a later Apply starts from nothing applied.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using LabFusion.Player;
using LabFusion.Network;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChaosRoulette
{
    /// <summary>
    /// Turns a server-issued perk list into real gameplay changes on the
    /// LOCAL player. Everything here is client-side.
    /// </summary>
    internal static class PerkRuntime
    {
        // ---- perk flags ---------------------------------------------
        public static bool SuperSpeed;
        public static bool Molasses;
        public static bool Backwards;
        public static bool Bouncy;
        public static bool OneShot;
        public static bool InfiniteAmmo;
        public static bool EmptyPockets;
        public static bool Blind;
        public static bool Frozen;
        public static bool NoHands;
        public static bool Butterfingers;
        public static bool Invisible;
        public static bool Invincible;
        public static bool Blackout;
        public static bool RagdollEveryFive;

        // ---- state read by other code -------------------------------
        /// <summary>Set by Juggernaut/Kaiju/AntMan, -1 = normal.</summary>
        public static float HeightOverride = -1f;
        /// <summary>Set by Juggernaut/Kaiju/GlassBones, -1 = normal.</summary>
        public static float Vitality = -1f;

        // ---- state we only use to avoid redundant engine calls ------
        private static float _appliedHeight = -1f;
        /// <summary>
        /// Holds the Vitality last written and is compared with a 0.001 tolerance; it starts at -1
        /// to match Vitality's no-override value, so no write happens when no health perk was
        /// rolled.
        /// </summary>
        private static float _appliedVitality = -1f;

        /// <summary>
        /// _ammoTimer, _butterTimer, _bounceTimer, _moveLogTimer and _healthTimer count seconds up
        /// to their thresholds, while _blackoutTimer, _ragdollTimer and _blindTimer count down to
        /// zero.
        /// </summary>
        private static float _ammoTimer;
        private static float _butterTimer;
        private static float _bounceTimer;
        private static float _moveLogTimer;
        private static float _healthTimer;
        private static float _blackoutTimer;
        private static float _ragdollTimer;

        // frozen arms state. Each tracked arm segment remembers its own local
        // position / rotation relative to a fixed anchor (the chest). Every
        // tick after the velocity has been zeroed, we snap the segment back
        // to where it was captured.
        private static Transform _frozenAnchor;
        /// <summary>
        /// The three lists are index-aligned: entry i of the position and rotation lists belongs to
        /// _frozenRbs[i]. They are only added to together in AddFrozenRb and cleared together in
        /// ReleaseFrozenArms.
        /// </summary>
        private static readonly List<Rigidbody> _frozenRbs = new List<Rigidbody>();
        private static readonly List<Vector3> _frozenLocalPositions = new List<Vector3>();
        private static readonly List<Quaternion> _frozenLocalRotations = new List<Quaternion>();

        // invisibility state. Renderer.material is auto-instanced, so we tint
        // the player's renderers to translucent and restore the original
        // shared materials on reset.
        private static readonly List<Renderer> _tintedRenderers = new List<Renderer>();
        /// <summary>
        /// Index-aligned with _tintedRenderers: entry i is the shared material renderer i had
        /// before tinting. When that entry is null, RestoreMaterials leaves the renderer as it is.
        /// </summary>
        private static readonly List<Material> _originalMaterials = new List<Material>();

        // change-detection caches. Engine writes into vitality / mortality /
        // movement-lock / interaction-lock / blindness / height are gated on
        // whether the requested value actually differs from the value we
        // last wrote.
        private static bool _appliedImmortal;
        private static bool _appliedLock;
        private static bool _appliedNoHands;
        private static bool _appliedBlind;

        /// <summary>
        /// _blindTimer counts down the current phase; _blindOn says whether that phase is the
        /// closed one.
        /// </summary>
        private static float _blindTimer;
        private static bool _blindOn;

        // ---- tunables ----
        private const float BaseWalkSpeed = 4.6f;
        /// <summary>
        /// Walk speeds are 4.6 plain, 4.6 × 2.4 = 11.04 with SuperSpeed and 4.6 × 0.28 = 1.288 with
        /// Molasses; with both, the multipliers stack to about 3.09.
        /// </summary>
        private const float SuperSpeedMultiplier = 2.4f;
        private const float MolassesMultiplier = 0.28f;
        private const float JumpStrength = 7f;
        /// <summary>
        /// RagdollEveryFive knocks the player out for 1.2 s each time its 5 s countdown runs out.
        /// </summary>
        private const float RagdollEveryFiveInterval = 5f;
        private const float RagdollEveryFiveLength = 1.2f;
        /// <summary>
        /// Blackouts last 2.6 s and repeat every 12 s, after a first 6 s wait set in Apply.
        /// </summary>
        private const float BlackoutInterval = 12f;
        private const float BlackoutLength = 2.6f;
        /// <summary>
        /// The blindfold cycle is 8 s closed, then 4 s open, a 12 s round.
        /// </summary>
        private const float BlindPeriod = 8f;
        private const float SightPeriod = 4f;

        // ---------------------------------------------------------------
        // Applying a perk list
        // ---------------------------------------------------------------

        public static void Apply(List<Perk> perks)
        {
            // Starts from all flags off and all timers zeroed, so a perk from an earlier roll only
            // stays if it is in this list too.
            ClearFlags();

            var applied = new List<string>();
            // A null list behaves like an empty one: everything is cleared and then synced back to
            // normal.
            if (perks != null)
            {
                foreach (var perk in perks)
                {
                    // A perk that throws is logged and left out of the applied names, but the rest
                    // of the list still applies; any flags it set before throwing stay set.
                    try { ApplyOne(perk); applied.Add(perk.Name); }
                    catch (Exception e) { ModHelpers.Warning("applying " + perk.Name + " failed: " + e); }
                }
            }

            // push the new flags into the engine (height, health, locks...)
            SyncOverrides();

            // Set after ClearFlags zeroed them, so the first forced ragdoll comes 5 s after the
            // roll and the first blackout 6 s after, rather than on the next tick.
            _ragdollTimer = RagdollEveryFiveInterval;
            _blackoutTimer = 6f;
            ModHelpers.Log(applied.Count == 0 ? "no perks to apply" : "applied: " + string.Join(", ", applied));
        }

        private static void ApplyOne(Perk perk)
        {
            // Ids with no matching case, such as numbers past the enum, change nothing. Perks
            // apply in list order, so later ones win on shared values: [Kaiju, GlassBones] ends
            // with HeightOverride 3 and Vitality 0.3, while [GlassBones, Kaiju] ends with Vitality
            // 3.
            switch ((PerkId)perk.Id)
            {
                case PerkId.SuperSpeed:     SuperSpeed = true;      break;
                case PerkId.Molasses:       Molasses = true;        break;
                case PerkId.BackwardsDay:   Backwards = true;       break;
                case PerkId.BouncyBones:    Bouncy = true;          break;

                // OneShotPistol also turns on InfiniteAmmo, so TickAmmo keeps refilling; Shotgun
                // does the same.
                case PerkId.OneShotPistol:
                    OneShot = true;
                    InfiniteAmmo = true;
                    ModHelpers.GiveWeapon("c1534c5a-fcfc-4f43-8fb0-d29531393131", "One Shot Pistol");
                    break;
                // Each weapon perk passes a spawnable barcode and a display name to
                // ModHelpers.GiveWeapon; a list holding the same weapon perk twice calls it twice.
                case PerkId.Crowbar:        ModHelpers.GiveWeapon("c1534c5a-0c8a-4b82-9f8b-7a9543726f77", "Crowbar"); break;
                case PerkId.Katana:         ModHelpers.GiveWeapon("c1534c5a-282b-4430-b009-58954b617461", "Katana"); break;
                case PerkId.Sledgehammer:   ModHelpers.GiveWeapon("c1534c5a-1f5a-4993-bbc1-03be4d656c65", "Sledgehammer"); break;
                case PerkId.Shotgun:        InfiniteAmmo = true; ModHelpers.GiveWeapon("c1534c5a-7f05-402f-9320-609647756e35", "Shotgun"); break;
                case PerkId.SuperStrength:  ModHelpers.GiveWeapon("c1534c5a-cebf-42cc-be3a-4595506f7765", "Super Strength"); break;
                case PerkId.NimbusGun:      ModHelpers.GiveWeapon("c1534c5a-6b38-438a-a324-d7e147616467", "Nimbus Gun"); break;
                case PerkId.GodManipulator: ModHelpers.GiveWeapon("c1534c5a-c6a8-45d0-aaa2-2c954465764d", "God Manipulator"); break;
                case PerkId.BoxTurret:      ModHelpers.GiveWeapon("SLZ.BONELAB.Content.Spawnable.BoxTurret", "Box Turret"); break;

                // HeightOverride holds a height in metres and Vitality the value SyncOverrides
                // pushes into LocalHealth.VitalityOverride; AntMan changes height only.
                case PerkId.Juggernaut:
                    HeightOverride = 2.15f;
                    Vitality = 8f;
                    break;
                case PerkId.Kaiju:
                    HeightOverride = 3f;
                    Vitality = 3f;
                    break;
                case PerkId.AntMan:         HeightOverride = 0.5f; break;

                case PerkId.InfiniteAmmo:   InfiniteAmmo = true; break;
                case PerkId.Invincible:     Invincible = true; break;

                case PerkId.NearlyInvisible:
                    Invisible = true;
                    break;

                case PerkId.Blackout:
                    Blackout = true;
                    break;
                case PerkId.RagdollEveryFive: RagdollEveryFive = true; break;
                case PerkId.Blindfolded:
                    Blind = true;
                    break;
                case PerkId.FrozenLegs:     Frozen = true; break;
                case PerkId.EmptyPockets:   EmptyPockets = true; break;

                case PerkId.GlassBones:
                    Vitality = 0.3f;
                    break;
                case PerkId.Butterfingers:  Butterfingers = true; break;
                case PerkId.NoHands:        NoHands = true; break;

                // AbsolutelyNothing deliberately does nothing.
                case PerkId.AbsolutelyNothing: break;
            }
        }

        private static void ClearFlags()
        {
            SuperSpeed = Molasses = Backwards = false;
            Bouncy = OneShot = InfiniteAmmo = EmptyPockets = false;
            Invisible = Invincible = false;
            Blackout = RagdollEveryFive = false;
            Blind = Frozen = NoHands = Butterfingers = false;
            // -1 is the sentinel SyncOverrides reads as no override, since it only applies values
            // above zero.
            HeightOverride = Vitality = -1f;

            _ammoTimer = 0f;
            _butterTimer = 0f;
            _bounceTimer = 0f;
            _moveLogTimer = 0f;
            _healthTimer = 0f;
            _blackoutTimer = 0f;
            _ragdollTimer = 0f;
            _blindTimer = 0f;
            _blindOn = false;

            // Drops the captured arm pose and anchor as well. _appliedNoHands is not touched here,
            // so SyncOverrides captures again only when the NoHands flag differs from its cached
            // value.
            ReleaseFrozenArms();
        }

        /// <summary>
        /// Drop back to a normal human: no height override, normal health,
        /// nothing locked, blind or tinted, so the next session starts from
        /// a clean slate.
        /// </summary>
        public static void Reset()
        {
            // Clears flags and timers, then writes the engine defaults directly instead of going
            // through SyncOverrides. Each write has its own try, so one failure does not skip the
            // rest.
            ClearFlags();

            try { LocalAvatar.HeightOverride = null; } catch { }
            try { LocalHealth.VitalityOverride = null; } catch { }
            try { LocalHealth.RegenerationOverride = null; } catch { }
            try { LocalHealth.MortalityOverride = null; } catch { }
            try { LocalControls.LockedMovement = false; } catch { }
            try { LocalControls.DisableInteraction = false; } catch { }
            try { LocalVision.Blind = false; } catch { }
            // The caches are set to match the defaults just written, so the next SyncOverrides
            // compares against a player with nothing applied.
            _appliedHeight = -1f;
            _appliedVitality = -1f;
            _appliedImmortal = false;
            _appliedLock = false;
            _appliedNoHands = false;
            _appliedBlind = false;
            // Restoring also empties the tinted-renderer lists, so a later NearlyInvisible roll
            // tints the renderers again.
            RestoreMaterials();
        }

        // pushes the current flags into LabFusion's local overrides. Only
        // writes when the value actually changed.
        private static void SyncOverrides()
        {
            // height
            if (HeightOverride > 0f)
            {
                // Only values above zero count as an override, and the 0.001 tolerance avoids
                // rewriting the same height. Example: Kaiju after Juggernaut goes from 2.15 to 3
                // and writes; Kaiju again does not.
                if (Mathf.Abs(_appliedHeight - HeightOverride) > 0.001f)
                {
                    try { LocalAvatar.HeightOverride = HeightOverride; _appliedHeight = HeightOverride; ModHelpers.Log("height override -> " + HeightOverride.ToString("0.00") + "m"); }
                    catch (Exception e) { ModHelpers.Warning("height override failed: " + e.Message); }
                }
            }
            else if (_appliedHeight > 0f)
            {
                // A height had been applied but no perk asks for one now, so the override is
                // removed and the cache goes back to -1.
                try { LocalAvatar.HeightOverride = null; _appliedHeight = -1f; ModHelpers.Log("height override cleared"); }
                catch (Exception e) { ModHelpers.Warning("clearing height failed: " + e.Message); }
            }

            // vitality / mortality / regeneration through LocalHealth's
            // override hooks.
            if (Mathf.Abs(_appliedVitality - Vitality) > 0.001f ||
                _appliedImmortal != Invincible)
            {
                // Vitality, mortality and regeneration are written together whenever vitality or
                // invincibility changed. GlassBones alone gives vitality 0.3, mortality untouched
                // and regeneration off; Invincible alone gives no vitality override, mortality
                // false and regeneration on.
                try
                {
                    LocalHealth.VitalityOverride = (Vitality > 0f) ? Vitality : (float?)null;
                    LocalHealth.MortalityOverride = Invincible ? false : (bool?)null;
                    // Invincible takes precedence: regeneration is on whenever it is set, even
                    // with a low vitality such as GlassBones.
                    LocalHealth.RegenerationOverride = Invincible ? true : (Vitality > 0f ? false : (bool?)null);
                    // The caches update only after all three writes succeed, so after a failure
                    // they stay unchanged and the next SyncOverrides tries again.
                    _appliedVitality = Vitality;
                    _appliedImmortal = Invincible;
                    ModHelpers.Log("health override | vitality=" + (Vitality > 0f ? Vitality.ToString("0.00") : "normal")
                        + " immortal=" + Invincible + " (server=" + NetworkInfo.HasServer + ")");
                }
                catch (Exception e) { ModHelpers.Warning("health override failed: " + e.Message); }
            }

            // frozen legs. LockedMovement stops the rig.
            if (_appliedLock != Frozen)
            {
                try
                {
                    LocalControls.LockedMovement = Frozen;
                    _appliedLock = Frozen;
                    ModHelpers.Log("movement lock = " + Frozen + " (server=" + NetworkInfo.HasServer + ")");
                }
                catch (Exception e) { ModHelpers.Warning("movement lock failed: " + e.Message); }
            }

            // no hands. DisableInteraction stops the grip system; frozen-arm
            // iteration handles drift. Engaging also snapshots the current
            // arm pose so the tick can pull the bodies back to it.
            if (_appliedNoHands != NoHands)
            {
                try
                {
                    LocalControls.DisableInteraction = NoHands;
                    // The capture runs after interaction is disabled and snapshots whatever pose
                    // the arms hold at that moment.
                    if (NoHands) CaptureFrozenArms();
                    else ReleaseFrozenArms();
                    _appliedNoHands = NoHands;
                    ModHelpers.Log("no hands = " + NoHands + " | frozen arm bodies = " + _frozenRbs.Count + " (server=" + NetworkInfo.HasServer + ")");
                }
                catch (Exception e) { ModHelpers.Warning("interaction lock failed: " + e.Message); }
            }

            // blindfold. Starts closed; TickBlindfold flips it open/closed
            // when the timer runs out.
            if (_appliedBlind != Blind)
            {
                try
                {
                    if (Blind)
                    {
                        // Blindness begins closed with an 8 s timer; TickBlindfold handles every
                        // later open and closed flip.
                        LocalVision.BlindColor = Color.black;
                        _blindOn = true;
                        _blindTimer = BlindPeriod;
                    }
                    else
                    {
                        _blindOn = false;
                        _blindTimer = 0f;
                    }
                    LocalVision.Blind = Blind;
                    _appliedBlind = Blind;
                    ModHelpers.Log("blindfold = " + Blind + (Blind ? " (closed for " + BlindPeriod + "s, open for " + SightPeriod + "s, repeating)" : ""));
                }
                catch (Exception e) { ModHelpers.Warning("blind failed: " + e.Message); }
            }

            // tint the current avatar's renderers while the perk is on,
            // and put the original materials back once it is off
            if (Invisible)
            {
                try
                {
                    // MakeInvisible skips renderers it already tinted, so a repeated sync only
                    // tints and counts renderers added since.
                    int tinted = MakeInvisible();
                    ModHelpers.Log("invisibility applied to " + tinted + " renderers");
                }
                catch (Exception e) { ModHelpers.Warning("invisibility failed: " + e.Message); }
            }
            else
            {
                // Runs on every sync without the perk; when nothing is tinted the loop does
                // nothing.
                RestoreMaterials();
            }

            // start the round at full health.
            try { LocalHealth.SetFullHealth(); } catch { }
        }

        // ---------------------------------------------------------------
        // Ticking
        // ---------------------------------------------------------------

        public static void Tick(float dt)
        {
            // Each effect has its own try, so a failure in one, such as missing player parts, does
            // not stop the others in this call.
            try { TickAmmo(dt); } catch { }
            try { TickButterfingers(dt); } catch { }
            try { TickHealth(dt); } catch { }
            try { TickRagdolls(dt); } catch { }
            try { TickBlindfold(dt); } catch { }
        }

        public static void TickFixed()
        {
            // These effects push rigidbodies and time themselves with Time.fixedDeltaTime, making
            // this the physics-step counterpart of Tick.
            try { TickMovement(); } catch { }
            try { TickBounce(); } catch { }
            try { TickFrozenArms(); } catch { }
        }

        // ---------------------- locomotion ---------------------------

        private static void TickMovement()
        {
            // Unless a locomotion perk is on, this returns before touching the rig, and the
            // movement trace below is skipped too.
            if (!SuperSpeed && !Molasses && !Backwards) return;

            var rig = Player.PhysicsRig;
            if (rig == null || rig.torso == null) return;
            var body = rig.torso.rbPelvis;
            if (body == null) return;

            var controller = Player.ControllerRig;
            if (controller == null) return;

            // 25% dead zone filters out stick jitter.
            Vector2 input = controller.GetPrimaryAxis();
            if (input.magnitude >= 0.25f)
            {
                Vector3 forward, right;
                var head = Player.Head;
                // Direction comes from where the head faces, falling back to the pelvis. The
                // vertical part is removed, so looking up or down does not tilt the push.
                if (head != null) { forward = head.forward; right = head.right; }
                else { forward = body.transform.forward; right = body.transform.right; }
                forward.y = 0f; right.y = 0f;
                forward = forward.normalized; right = right.normalized;

                // Stick x steers along right and y along forward. Looking straight down can
                // flatten forward to zero, which the length check below catches.
                Vector3 dir = right * input.x + forward * input.y;
                if (dir.sqrMagnitude > 0.0001f)
                {
                    dir = dir.normalized;
                    // Backwards flips the whole direction, so pushing forward walks the player
                    // back and pushing right walks left.
                    if (Backwards) dir = -dir;

                    float speed = BaseWalkSpeed;
                    if (SuperSpeed) speed *= SuperSpeedMultiplier;
                    if (Molasses) speed *= MolassesMultiplier;

                    Vector3 desired = dir * speed;
                    // Every non-kinematic body of the rig is pushed toward the same horizontal
                    // velocity, and vertical velocity is left to physics. The change is capped at
                    // 8 per body per step: from rest with SuperSpeed, the first step adds 8 of the
                    // wanted 11.04 and the next step adds the rest, ignoring other forces.
                    foreach (var rb in rig.selfRbs)
                    {
                        if (rb == null || rb.isKinematic) continue;
                        Vector3 current = rb.velocity;
                        var horizontal = new Vector3(current.x, 0f, current.z);
                        var delta = desired - horizontal;
                        delta = Vector3.ClampMagnitude(delta, 8f);
                        rb.AddForce(new Vector3(delta.x, 0f, delta.z), ForceMode.VelocityChange);
                    }
                }
            }

            // rate-limited movement trace.
            _moveLogTimer += Time.fixedDeltaTime;
            // The trace time builds up even while the stick is idle, so pelvis ground speed is
            // logged every 2 s while any locomotion perk is on.
            if (_moveLogTimer >= 2f)
            {
                _moveLogTimer = 0f;
                Vector3 v = body.velocity;
                float bodySpeed = new Vector3(v.x, 0f, v.z).magnitude;
                ModHelpers.Log("movement | stick=" + input.magnitude.ToString("0.00") +
                    " bodySpeed=" + bodySpeed.ToString("0.00") +
                    " super=" + SuperSpeed + " slow=" + Molasses + " back=" + Backwards);
            }
        }

        /// <summary>
        /// Lifts the body whenever ground is directly below the pelvis, so
        /// the player keeps hopping. A short cooldown spaces the hops.
        /// </summary>
        private static void TickBounce()
        {
            if (!Bouncy) return;

            Il2CppSLZ.Marrow.PhysicsRig rig = Player.PhysicsRig;
            if (rig == null || rig.torso == null) return;
            Rigidbody body = rig.torso.rbPelvis;
            if (body == null) return;

            // only hop when the ground is actually under us (all layers but
            // Ignore Raycast)
            if (!Physics.Raycast(body.position, Vector3.down, 1.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // Leaving the ground resets the cooldown, so each landing needs 0.3 s of grounded
                // steps before the next hop.
                _bounceTimer = 0f;
                return;
            }

            // While the body still rises faster than 1.5, the cooldown pauses instead of counting.
            if (body.velocity.y > 1.5f) return;

            _bounceTimer += Time.fixedDeltaTime;
            if (_bounceTimer < 0.3f) return;
            _bounceTimer = 0f;

            foreach (var rb in rig.selfRbs)
            {
                if (rb == null || rb.isKinematic) continue;
                // Adding JumpStrength minus the current vertical speed sets each body's vertical
                // velocity to exactly 7. A body falling at -3 gets +10, and one at rest gets +7.
                rb.AddForce(new Vector3(0f, JumpStrength - rb.velocity.y, 0f), ForceMode.VelocityChange);
            }
        }

        // ---------------------- combat / health ----------------------

        private static void TickAmmo(float dt)
        {
            // Runs once a second. InfiniteAmmo wins when both are set, so OneShotPistol with
            // EmptyPockets keeps setting ammo to 9999 and never clears it.
            if (!InfiniteAmmo && !EmptyPockets) return;
            _ammoTimer += dt;
            if (_ammoTimer < 1f) return;
            _ammoTimer = 0f;

            try
            {
                if (InfiniteAmmo) LocalInventory.SetAmmo(9999);
                else if (EmptyPockets) LocalInventory.ClearAmmo();
            }
            catch { }
        }

        private static void TickHealth(float dt)
        {
            // On top of the mortality override, Invincible refills health every 2 s.
            if (!Invincible) return;
            _healthTimer += dt;
            if (_healthTimer < 2f) return;
            _healthTimer = 0f;

            try { LocalHealth.SetFullHealth(); } catch { }
        }

        // ---------------------- knockouts ----------------------------
        // Ragdolls and blackouts both go through LocalRagdoll.Knockout;
        // a blackout also fades the view to black.

        private static void TickRagdolls(float dt)
        {
            if (!Blackout && !RagdollEveryFive) return;

            // Each knockout has its own timer. A timer that overshoots past zero restarts at the
            // full interval without carrying the overshoot, so gaps can run slightly past the
            // interval.
            if (RagdollEveryFive)
            {
                _ragdollTimer -= dt;
                if (_ragdollTimer <= 0f)
                {
                    _ragdollTimer = RagdollEveryFiveInterval;
                    try { LocalRagdoll.Knockout(RagdollEveryFiveLength, false); ModHelpers.Log("ragdolled (every " + RagdollEveryFiveInterval + "s)"); }
                    catch (Exception e) { ModHelpers.Warning("ragdoll failed: " + e.Message); }
                }
            }

            if (Blackout)
            {
                _blackoutTimer -= dt;
                if (_blackoutTimer <= 0f)
                {
                    _blackoutTimer = BlackoutInterval;
                    try { LocalRagdoll.Knockout(BlackoutLength, true); ModHelpers.Log("blacked out for " + BlackoutLength + "s"); }
                    catch (Exception e) { ModHelpers.Warning("blackout failed: " + e.Message); }
                }
            }
        }

        // ---------------------- butterfingers ------------------------

        private static void TickButterfingers(float dt)
        {
            if (!Butterfingers) return;

            // Checked every 0.5 s, and each check drops held items about half the time, so a held
            // object lasts about a second on average.
            _butterTimer += dt;
            if (_butterTimer < 0.5f) return;
            _butterTimer = 0f;

            // when holding something, release every grip half of the time
            // and let physics drop it.
            var right = Player.RightHand;
            var left = Player.LeftHand;
            bool holdingSomething =
                (right != null && right.m_CurrentAttachedGO != null) ||
                (left != null && left.m_CurrentAttachedGO != null);

            // A Random.value above 0.5 skips this check. Otherwise both hands' grips are released
            // at once, even if only one hand held something.
            if (!holdingSomething || UnityEngine.Random.value > 0.5f) return;
            try { LocalPlayer.ReleaseGrips(); ModHelpers.Log("butterfingers: dropped what we were holding"); }
            catch (Exception e) { ModHelpers.Warning("butterfingers failed: " + e.Message); }
        }

        // ---------------------- blindfold ----------------------------

        private static void TickBlindfold(float dt)
        {
            if (!Blind) return;

            _blindTimer -= dt;
            // As with the knockout timers, a phase that overshoots restarts at the full period.
            if (_blindTimer > 0f) return;

            // flip between closed (8 s) and open (4 s), forever
            _blindOn = !_blindOn;
            // Example: closed for 8 s, open for 4 s, then closed for 8 s again; each flip writes
            // LocalVision.Blind.
            _blindTimer = _blindOn ? BlindPeriod : SightPeriod;

            try
            {
                LocalVision.Blind = _blindOn;
                ModHelpers.Log(_blindOn
                    ? "blindfold closed for " + BlindPeriod + "s"
                    : "blindfold open for " + SightPeriod + "s");
            }
            catch (Exception e) { ModHelpers.Warning("blindfold toggle failed: " + e.Message); }
        }

        // ---------------------- frozen arms ---------------------------
        // Each arm has hand / upper / lower rigidbodies. We record each
        // body's local position and rotation relative to the chest when the
        // perk activates, disable hand interaction so nothing can be grabbed,
        // and then pull every body back to its saved local pose each tick
        // after zeroing its velocity / angular velocity.

    /// <summary>
    /// Suspend the tracked arm segments in space. Anchor = chest so the
    /// position stays stable as the torso moves around.
    /// </summary>
    private static void CaptureFrozenArms()
    {
        // Clearing first makes a new capture replace the old pose instead of adding to it.
        ReleaseFrozenArms();
        // The chest is preferred, with the rig manager's transform as fallback. With neither,
        // nothing is tracked and TickFrozenArms stays idle.
        _frozenAnchor = Player.Chest != null
            ? Player.Chest
            : (Player.RigManager != null ? Player.RigManager.transform : null);
        if (_frozenAnchor == null) return;
        AddFrozenArm(Player.LeftHand);
        AddFrozenArm(Player.RightHand);
        ModHelpers.Log("froze " + _frozenRbs.Count + " arm bodies in place, locked to the chest");
    }

    private static void AddFrozenArm(Hand hand)
    {
        if (hand == null) return;
        var phys = hand.physHand;
        if (phys == null) return;
        // Up to three bodies per arm, six in all; each one is checked separately in AddFrozenRb.
        AddFrozenRb(phys.rbHand);
        AddFrozenRb(phys.rbUpper);
        AddFrozenRb(phys.rbLower);
    }

    private static void AddFrozenRb(Rigidbody rb)
    {
        // A null or kinematic body, or a missing anchor, adds nothing, which keeps the three lists
        // the same length.
        if (rb == null || rb.isKinematic || _frozenAnchor == null) return;
        _frozenRbs.Add(rb);
        // The pose is stored in the anchor's local frame, so when the chest moves, the held arm
        // pose moves with it.
        _frozenLocalPositions.Add(_frozenAnchor.InverseTransformPoint(rb.position));
        _frozenLocalRotations.Add(Quaternion.Inverse(_frozenAnchor.rotation) * rb.rotation);
    }

    /// <summary>
    /// Per-tick. Zero velocities first so anything physics did this frame is
    /// wiped, then snap each tracked rb back to its captured pose.
    /// </summary>
    private static void TickFrozenArms()
    {
        if (!NoHands || _frozenRbs.Count == 0 || _frozenAnchor == null) return;

        // hands should stay limp - zero PhysHand targets too so the
        // bodies don't get pulled around every frame
        try
        {
            var left = Player.LeftHand;
            if (left != null && left.physHand != null) left.physHand.ZeroTargets();
            var right = Player.RightHand;
            if (right != null && right.physHand != null) right.physHand.ZeroTargets();
        }
        catch { }

        // Each body has its own try, so one destroyed or failing body does not stop the rest from
        // being held.
        for (int i = 0; i < _frozenRbs.Count; i++)
        {
            try
            {
                var rb = _frozenRbs[i];
                if (rb == null) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                // The stored local pose is turned back into world space with the anchor's current
                // transform, the reverse of AddFrozenRb.
                rb.position = _frozenAnchor.TransformPoint(_frozenLocalPositions[i]);
                rb.rotation = _frozenAnchor.rotation * _frozenLocalRotations[i];
            }
            catch { }
        }
    }

    private static void ReleaseFrozenArms()
    {
        _frozenAnchor = null;
        _frozenRbs.Clear();
        _frozenLocalPositions.Clear();
        _frozenLocalRotations.Clear();
    }

    // ---------------------- invisibility -------------------------

    /// <summary>
    /// Walk every renderer on the local rig and make its material
    /// instance translucent, remembering the original shared material.
    /// </summary>
    private static int MakeInvisible()
    {
        var rigManager = Player.RigManager;
        // With no rig manager, nothing is tinted and the count is 0.
        if (rigManager == null) return 0;

        // Passing true includes inactive children, so renderers on disabled parts are tinted too.
        var renderers = rigManager.GetComponentsInChildren<Renderer>(true);
        if (renderers == null) return 0;
        int tinted = 0;
        foreach (var r in renderers)
        {
            if (r == null) continue;
            if (_tintedRenderers.Contains(r)) continue;
            try
            {
                // The shared material is read before .material, because reading .material gives
                // the renderer its own copy; read afterwards, it would return that copy instead of
                // the original.
                var sourceShared = r.sharedMaterial;
                var src = r.material;
                if (src == null) continue;
                // Alpha 0.2 goes into whichever colour properties exist. Failures inside SetAlpha
                // are swallowed there, so the renderer is still tracked and counted.
                SetAlpha(src, 0.2f);
                _tintedRenderers.Add(r);
                _originalMaterials.Add(sourceShared);
                tinted++;
            }
            catch { }
        }
        return tinted;
    }

    private static void SetAlpha(Material material, float alpha)
    {
        try
        {
            // Set the alpha on whichever color properties the shader has.
            if (material.HasProperty("_Color"))
            {
                Color c = material.GetColor("_Color");
                c.a = alpha;
                material.SetColor("_Color", c);
            }
            if (material.HasProperty("_BaseColor"))
            {
                Color c = material.GetColor("_BaseColor");
                c.a = alpha;
                material.SetColor("_BaseColor", c);
            }
            if (material.HasProperty("_Mode"))
            {
                // Set Mode to transparent (Unlit / Standard transparent)
                material.SetFloat("_Mode", 3f);
            }
            if (material.HasProperty("_SrcBlend"))
            {
                // Standard alpha blending: the surface colour times its alpha plus the background
                // times one minus that alpha.
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            }
            if (material.HasProperty("_DstBlend"))
            {
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            }
            if (material.HasProperty("_ZWrite"))
            {
                // Turning off depth writes lets surfaces behind the translucent parts still draw.
                material.SetInt("_ZWrite", 0);
            }
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            // The transparent queue draws these after opaque geometry, so they blend over what is
            // behind them.
            material.renderQueue = (int)RenderQueue.Transparent;
        }
        catch { }
    }

    private static void RestoreMaterials()
    {
        // Both lists are walked together by index. Null or destroyed renderers and null originals
        // are skipped, but the Clear below still drops their entries.
        for (int i = 0; i < _tintedRenderers.Count; i++)
        {
            try
            {
                var r = _tintedRenderers[i];
                if (r != null)
                {
                    var src = _originalMaterials[i];
                    // Putting the shared material back takes the tinted copy out of use; the copy
                    // itself is not destroyed here.
                    if (src != null) r.sharedMaterial = src;
                }
            }
            catch { }
        }
        _tintedRenderers.Clear();
        _originalMaterials.Clear();
    }
    }
}

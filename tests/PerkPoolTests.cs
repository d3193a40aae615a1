/*
 * Checks PerkPool's rolling, lookup and description helpers, and the one-shot pistol damage
 * patches that act on these perks. RollTwo must be repeatable for a given seed and must reach all
 * 28 ids, 0 to 27. Get must return null outside that range. The pistol test applies the perk, hits
 * four targets for 5 damage each, then calls PerkRuntime.Reset and hits fresh targets, so the
 * patches are shown to follow the active perk list and not the objects that existed when it was
 * applied.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace ChaosRoulette.Tests
{
    public class PerkPoolTests : HostTest
    {
        [Fact]
        public void RollTwo_GivesTwoDifferentPerks_AndTheSameSeedTheSamePair()
        {
            // Collects every id drawn across all 2000 seeds, so the final count proves each id
            // from 0 to 27 can come up.
            HashSet<int> seen = new HashSet<int>();
            for (int seed = 0; seed < 2000; seed++)
            {
                PerkPool.RollTwo(new System.Random(seed), out int first, out int second);
                // A fresh Random with the same seed must give the same pair, so RollTwo may draw
                // only from the generator it is handed.
                PerkPool.RollTwo(new System.Random(seed), out int firstAgain, out int secondAgain);

                Assert.InRange(first, 0, 27);
                Assert.InRange(second, 0, 27);
                Assert.NotEqual(first, second);
                Assert.Equal((first, second), (firstAgain, secondAgain));
                seen.Add(first);
                seen.Add(second);
            }

            // Exactly 28 distinct ids, which matches the 0 to 27 range checked inside the loop.
            Assert.Equal(28, seen.Count);
        }

        [Fact]
        public void Get_GivesTheNamedPerk_AndNullOutsideThePool()
        {
            Assert.Equal("Super Speed", PerkPool.Get(0).Name);
            Assert.Equal("Ragdoll Every Five", PerkPool.Get((int)PerkId.RagdollEveryFive).Name);
            Assert.Equal(27, PerkPool.Get(27).Id);
            // -1 and 28 sit one step past each end of the pool, so both bounds are covered.
            Assert.Null(PerkPool.Get(-1));
            Assert.Null(PerkPool.Get(28));
        }

        [Fact]
        public void Describe_ColoursLuckyAndUnluckyPerksApart()
        {
            string text = PerkPool.Describe(new List<Perk> { PerkPool.Get((int)PerkId.Katana), PerkPool.Get((int)PerkId.FrozenLegs) });

            // Captures the six-digit uppercase hex colour wrapped around each name. Katana stands
            // for the lucky side and Frozen Legs for the unlucky side.
            Match lucky = Regex.Match(text, "<color=(#[0-9A-F]{6})>Katana</color>");
            Match unlucky = Regex.Match(text, "<color=(#[0-9A-F]{6})>Frozen Legs</color>");
            Assert.True(lucky.Success && unlucky.Success, text);
            Assert.NotEqual(lucky.Groups[1].Value, unlucky.Groups[1].Value);
        }

        [Fact]
        public void OneShotPistol_KillsNpcsAndOtherPlayers_AndSparesTheLocalPlayer()
        {
            LoadMod();
            RigManager other = BonelabStandIn.Game.SpawnRig(new Vector3(5f, 0f, 0f));
            Health npc = new GameObject("NPC").AddComponent<Health>();
            Apply(PerkId.OneShotPistol);

            // Kept in a variable so its damage field can be read after the receiver has rewritten
            // it.
            Attack onOther = new Attack { damage = 5f };
            other.physicsRig.m_chest.gameObject.GetComponent<PlayerDamageReceiver>().ReceiveAttack(onOther);
            Rig.physicsRig.m_chest.gameObject.GetComponent<PlayerDamageReceiver>().ReceiveAttack(new Attack { damage = 5f });
            npc.TAKEDAMAGE(5f);
            Rig.health.TAKEDAMAGE(5f);

            // The other player's attack is raised from 5 to 100000. The local rig takes two plain
            // 5-point hits, the chest attack and TAKEDAMAGE, and goes from 100 to 90.
            Assert.Equal(100000f, onOther.damage);
            Assert.True(other.health.curr_Health <= 0f);
            Assert.True(npc.curr_Health <= 0f);
            Assert.Equal(90f, Rig.health.curr_Health);

            // After Reset the same 5-point hits leave a new NPC and a new rig at 95, so the patch
            // only acts while the perk is active.
            PerkRuntime.Reset();
            Health secondNpc = new GameObject("NPC").AddComponent<Health>();
            RigManager third = BonelabStandIn.Game.SpawnRig(new Vector3(-5f, 0f, 0f));
            secondNpc.TAKEDAMAGE(5f);
            third.physicsRig.m_chest.gameObject.GetComponent<PlayerDamageReceiver>().ReceiveAttack(new Attack { damage = 5f });

            Assert.Equal(95f, secondNpc.curr_Health);
            Assert.Equal(95f, third.health.curr_Health);
        }
    }
}

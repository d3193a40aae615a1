using System;
using System.Collections.Generic;
using System.Text;

namespace ChaosRoulette
{
    // ---------------------------------------------------------------
    // The 28 perks. The number is the perk id the server sends.
    // ---------------------------------------------------------------
    internal enum PerkId
    {
        /// <summary>
        /// Ids are implicit and run from 0 in declaration order, so inserting or moving a member
        /// shifts every later id away from what the server sends and moves the colour ranges in
        /// ColorOf.
        /// </summary>
        SuperSpeed = 0, OneShotPistol, Crowbar, Katana, Sledgehammer, Shotgun,
        Juggernaut, BouncyBones, AntMan, Kaiju, InfiniteAmmo, SuperStrength,
        Invincible, NearlyInvisible, NimbusGun, GodManipulator, BoxTurret,
        Blackout, RagdollEveryFive, Blindfolded, FrozenLegs, EmptyPockets,
        GlassBones, Butterfingers, Molasses, BackwardsDay, NoHands,
        AbsolutelyNothing
    }

    internal class Perk
    {
        public Perk(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }
    }

    // ---------------------------------------------------------------
    // Rolls and names the perks. Lucky pulls show green, unlucky red.
    // ---------------------------------------------------------------
    internal static class PerkPool
    {
        private const string LuckyColor = "#4CFF6A";
        private const string UnluckyColor = "#FF4C4C";
        private const string NeutralColor = "#B0B0B0";

        private static readonly List<Perk> _perks = BuildPerks();

        /// <summary>
        /// Two different perk ids of the pool.
        /// </summary>
        public static void RollTwo(System.Random random, out int first, out int second)
        {
            first = random.Next(_perks.Count);
            // second is drawn from one fewer value and bumped past first, so it never equals first
            // and every other id is equally likely. With 28 perks and first = 5, a draw of 0..4
            // stays and 5..26 becomes 6..27. The pool needs at least two perks, or second lands
            // outside it.
            second = random.Next(_perks.Count - 1);
            if (second >= first) second++;
        }

        /// <summary>
        /// The perk of that id, or null for a number outside the pool.
        /// </summary>
        public static Perk Get(int id)
        {
            // Negative or too-large ids from the wire give null instead of throwing.
            return id >= 0 && id < _perks.Count ? _perks[id] : null;
        }

        /// <summary>
        /// The perks' names, each in its colour tag, for the "You rolled..." popup.
        /// </summary>
        public static string Describe(List<Perk> perks)
        {
            List<string> parts = new List<string>();
            foreach (Perk perk in perks)
            {
                parts.Add("<color=" + ColorOf(perk.Id) + ">" + perk.Name + "</color>");
            }
            return string.Join(" + ", parts);
        }

        // The enum lists the lucky perks first, then the unlucky ones, then
        // AbsolutelyNothing.
        private static string ColorOf(int id)
        {
            // BoxTurret is the last lucky member and NoHands the last unlucky one, so a new perk
            // must go inside the matching range.
            if (id <= (int)PerkId.BoxTurret) return LuckyColor;
            if (id <= (int)PerkId.NoHands) return UnluckyColor;
            return NeutralColor;
        }

        // "RagdollEveryFive" -> "Ragdoll Every Five"
        private static List<Perk> BuildPerks()
        {
            List<Perk> perks = new List<Perk>();
            foreach (PerkId id in Enum.GetValues(typeof(PerkId)))
            {
                StringBuilder name = new StringBuilder();
                foreach (char c in id.ToString())
                {
                    // A space goes before every capital but the first, so "AntMan" becomes "Ant
                    // Man".
                    if (char.IsUpper(c) && name.Length > 0) name.Append(' ');
                    name.Append(c);
                }
                // The enum values are 0..27 with no gaps, so each perk's list index equals its id,
                // which Get relies on.
                perks.Add(new Perk((int)id, name.ToString()));
            }
            return perks;
        }
    }
}

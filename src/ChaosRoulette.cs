namespace ChaosRoulette
{
    // ---------------------------------------------------------------
    // The 28 perks. The number is the perk id the server sends.
    // ---------------------------------------------------------------
    internal enum PerkId
    {
        SuperSpeed = 0, OneShotPistol, Crowbar, Katana, Sledgehammer, Shotgun,
        Juggernaut, BouncyBones, AntMan, Kaiju, InfiniteAmmo, SuperStrength,
        Invincible, NearlyInvisible, NimbusGun, GodManipulator, BoxTurret,
        Blackout, RagdollEveryFive, Blindfolded, FrozenLegs, EmptyPockets,
        GlassBones, Butterfingers, Molasses, BackwardsDay, NoHands,
        AbsolutelyNothing
    }
}

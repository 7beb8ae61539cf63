/*
 * Lists the ghost abilities players can use and the categories of things those abilities may
 * target.
 */
namespace PoltergeistProtocol.Core
{
    public enum GhostAbilityId
    {
        PoltergeistFlick,
        CursedRattle,
        RoomLightFlicker,
        MonsterVoiceHijack,
        AcousticDecoy,
        ColdSpotSlow,
        GhostlyGlint,
        DoorSlamHold,
        CartTapBrake,
        HeadWiggleHonk,
        PhantomFalseAlarm,
        CursedGrip,
        DeadHeadVentriloquism,
        HauntedWalkie,
        SpectralBoop,
        TinyTripwire,
        EmergencyCushion,
        StaticJumpStart,
        GoosebumpBoost
    }

    public enum TargetCategory
    {
        Door,
        Valuable,
        Cart,
        Player,
        MonsterBoop,
        MonsterOther,
        Head,
        Physics
    }
}

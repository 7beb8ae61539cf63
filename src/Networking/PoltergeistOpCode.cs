/*
 * Defines byte-valued codes that identify the mod's network messages. Each value is set
 * explicitly, so every peer must use the same numbers, and zero is reserved for None.
 */
namespace PoltergeistProtocol.Networking
{
    public enum PoltergeistOpCode : byte
    {
        None = 0,
        FlickRequest = 1,
        DoorActionRequest = 2,
        CartActionRequest = 3,
        CursedRattleRequest = 4,
        MonsterFlickRequest = 5,
        PlayerFlickRequest = 6,
        BalloonPopRequest = 7,
        BalloonPopSilentBroadcast = 8,
        VoiceHijackSync = 10,
        LightFlickerBroadcast = 13,
        DecoyAudioBroadcast = 15,
        AcousticDecoyRequest = 20,
        ColdSpotRequest = 23,
        GhostlyGlintBroadcast = 25,
        SeanceNotifyBroadcast = 28,
        BetPlacedSync = 29,
        BetResolvedBroadcast = 30,
        HeadWiggleRequest = 31,
        CursedGripRequest = 32,
        HauntedWalkieSync = 33,
        VentriloquismBroadcast = 34,
        PhantomFalseAlarmBroadcast = 35,
        SpectralBoopRequest = 36,
        TinyTripwireRequest = 37,
        EmergencyCushionRequest = 38,
        StaticJumpStartRequest = 39,
        GoosebumpBoostRequest = 40
    }
}

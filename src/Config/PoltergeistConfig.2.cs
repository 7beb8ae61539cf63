/*
 * Declares every user-tunable setting of the mod as a BepInEx config entry and registers all of
 * them with one ConfigFile inside a single constructor. Each get-only property holds the
 * ConfigEntry returned by cfg.Bind, and the section and key strings passed to Bind are what tie
 * that property to its stored value in the config file. Settings given an AcceptableValueRange are
 * clamped by BepInEx into that range, while the rest accept any value of their type. Abilities
 * follow a repeating pattern of an Enabled flag, an Ectoplasm Cost, a personal Cooldown and
 * ability-specific tuning values. The class has no logic of its own; other code reads each entry's
 * Value when it needs a setting.
 */
using BepInEx.Configuration;

namespace PoltergeistProtocol.Config
{
    /// <summary>
    /// Properties are assigned only in the constructor, so the entry objects are never replaced.
    /// Each entry's Value can still change after construction, for example when the ConfigFile is
    /// reloaded. Callers that read Value at the moment of use see the current setting; callers that
    /// copy it once do not.
    /// </summary>
    public sealed class PoltergeistConfig
    {
        #region General
        /// <summary>
        /// Every property declared here must also be bound in the constructor. A property that is
        /// never bound stays null, and the first read of its Value throws a NullReferenceException.
        /// </summary>
        public ConfigEntry<bool> ModEnabled { get; }
        public ConfigEntry<bool> DebugLogging { get; }
        public ConfigEntry<bool> ShowMinimalHud { get; }
        public ConfigEntry<bool> EnableAudioCues { get; }
        public ConfigEntry<bool> EnableHeadEyeLightCues { get; }
        /// <summary>
        /// Declared as int so the AcceptableValueRange&lt;int&gt; in the constructor can clamp it
        /// to whole point sizes between 10 and 32.
        /// </summary>
        public ConfigEntry<int> HudFontSize { get; }
        /// <summary>
        /// Typed as byte to match Photon's event-code type. This lets the constructor restrict it
        /// with an AcceptableValueRange&lt;byte&gt;.
        /// </summary>
        public ConfigEntry<byte> PhotonEventCode { get; }
        #endregion

        #region Tether & Movement
        /// <summary>
        /// Per their descriptions, distances in this group are in meters and speeds are in meters
        /// per second. The bool toggles have no range and accept only true or false.
        /// </summary>
        public ConfigEntry<bool> FreeFloatEnabled { get; }
        public ConfigEntry<float> TetherRadius { get; }
        public ConfigEntry<float> GhostMoveSpeed { get; }
        public ConfigEntry<float> GhostVerticalSpeed { get; }
        public ConfigEntry<float> GhostSprintMultiplier { get; }
        public ConfigEntry<bool> GhostWallCollision { get; }
        /// <summary>
        /// Bound to the GhostAnchorMode type rather than to a string, so only members of that type
        /// can be held. The constructor's default is the SpectatedTeammate member.
        /// </summary>
        public ConfigEntry<GhostAnchorMode> DefaultAnchorMode { get; }
        public ConfigEntry<bool> PreserveVanillaDarkness { get; }
        #endregion

        #region Ectoplasm
        /// <summary>
        /// Going by their descriptions, capacity and regen are a base value for one dead player
        /// plus a bonus for each additional dead player. With the defaults and three dead players,
        /// that gives 100 + 2 × 15 = 130 max Ectoplasm and 7.5 + 2 × 2.5 = 12.5 per second.
        /// </summary>
        public ConfigEntry<float> BaseMaxEctoplasm { get; }
        public ConfigEntry<float> BaseRegenPerSecond { get; }
        public ConfigEntry<float> BonusMaxPerExtraDeadPlayer { get; }
        public ConfigEntry<float> BonusRegenPerExtraDeadPlayer { get; }
        #endregion

        #region Guardrails
        /// <summary>
        /// Per their descriptions, the door, valuable and monster cooldowns here are tracked per
        /// target and shared across all ghosts. That makes them distinct from the personal
        /// per-ghost cooldowns bound with each ability further down.
        /// </summary>
        public ConfigEntry<bool> SafeLootProtectionEnabled { get; }
        public ConfigEntry<float> SafeLootDurationBuffer { get; }
        public ConfigEntry<float> DoorTargetCooldown { get; }
        public ConfigEntry<float> ValuableTargetCooldown { get; }
        public ConfigEntry<float> MonsterBoopImmunitySeconds { get; }
        public ConfigEntry<float> MonsterAbilityTargetCooldown { get; }
        public ConfigEntry<float> MaxFlickForce { get; }
        public ConfigEntry<float> MaxHeadHopImpulse { get; }
        #endregion

        #region Controls
        /// <summary>
        /// Stored as free-form strings with no AcceptableValue check, so any text is accepted at
        /// bind time. Whatever turns these names into inputs has to deal with names it does not
        /// recognise.
        /// </summary>
        public ConfigEntry<string> ToggleGhostFloatKey { get; }
        public ConfigEntry<string> ToggleAnchorKey { get; }
        public ConfigEntry<string> CycleAbilityNextKey { get; }
        public ConfigEntry<string> CycleAbilityPrevKey { get; }
        public ConfigEntry<string> UseAbilityKey { get; }
        public ConfigEntry<string> HeadWiggleKey { get; }
        public ConfigEntry<string> QuickVoiceManifestKey { get; }
        #endregion

        #region Abilities: Physics & Slapstick
        /// <summary>
        /// Each ability's Cost and Cooldown entries sit next to its Enabled flag. Per their
        /// descriptions, cost is drawn from the Ectoplasm pool and cooldown is personal to the
        /// ghost using the ability.
        /// </summary>
        public ConfigEntry<bool> PoltergeistFlickEnabled { get; }
        public ConfigEntry<float> PoltergeistFlickCost { get; }
        public ConfigEntry<float> PoltergeistFlickCooldown { get; }
        public ConfigEntry<float> PoltergeistFlickMaxMass { get; }

        public ConfigEntry<bool> DoorSlamHoldEnabled { get; }
        public ConfigEntry<float> DoorSlamHoldCost { get; }
        public ConfigEntry<float> DoorSlamHoldCooldown { get; }
        public ConfigEntry<float> DoorSlamForce { get; }
        public ConfigEntry<float> DoorHoldDuration { get; }

        public ConfigEntry<bool> CartTapBrakeEnabled { get; }
        public ConfigEntry<float> CartTapBrakeCost { get; }
        public ConfigEntry<float> CartTapBrakeCooldown { get; }
        public ConfigEntry<float> CartBrakeDuration { get; }
        public ConfigEntry<float> CartTapForce { get; }

        public ConfigEntry<bool> CursedRattleEnabled { get; }
        public ConfigEntry<float> CursedRattleCost { get; }
        public ConfigEntry<float> CursedRattleCooldown { get; }
        public ConfigEntry<float> CursedRattleDuration { get; }

        public ConfigEntry<bool> HeadWiggleHonkEnabled { get; }
        public ConfigEntry<float> HeadWiggleHonkCost { get; }
        public ConfigEntry<float> HeadWiggleHonkCooldown { get; }
        #endregion

        #region Abilities: Comedy & Voice
        /// <summary>
        /// The Range and Radius entries in this group are targeting or hearing distances in meters.
        /// The Duration entries are in seconds.
        /// </summary>
        public ConfigEntry<bool> MonsterVoiceHijackEnabled { get; }
        public ConfigEntry<float> MonsterVoiceHijackCost { get; }
        public ConfigEntry<float> MonsterVoiceHijackCooldown { get; }
        public ConfigEntry<float> MonsterVoiceHijackDuration { get; }
        public ConfigEntry<float> MonsterVoiceHijackRange { get; }

        public ConfigEntry<bool> HauntedWalkieEnabled { get; }
        public ConfigEntry<float> HauntedWalkieCost { get; }
        public ConfigEntry<float> HauntedWalkieCooldown { get; }
        public ConfigEntry<float> HauntedWalkieDuration { get; }
        public ConfigEntry<bool> HauntedWalkieDistortAudio { get; }
        public ConfigEntry<float> HauntedWalkieRange { get; }

        public ConfigEntry<bool> PhantomFalseAlarmEnabled { get; }
        public ConfigEntry<float> PhantomFalseAlarmCost { get; }
        public ConfigEntry<float> PhantomFalseAlarmCooldown { get; }
        public ConfigEntry<float> PhantomFalseAlarmRange { get; }

        public ConfigEntry<bool> RoomLightFlickerEnabled { get; }
        public ConfigEntry<float> RoomLightFlickerCost { get; }
        public ConfigEntry<float> RoomLightFlickerCooldown { get; }
        public ConfigEntry<float> RoomLightFlickerDuration { get; }
        public ConfigEntry<float> RoomLightFlickerRadius { get; }

        public ConfigEntry<bool> CursedGripEnabled { get; }
        public ConfigEntry<float> CursedGripCost { get; }
        public ConfigEntry<float> CursedGripCooldown { get; }
        public ConfigEntry<float> CursedGripDuration { get; }
        public ConfigEntry<bool> CursedGripAllowItemToggleClick { get; }

        public ConfigEntry<bool> DeadHeadVentriloquismEnabled { get; }
        public ConfigEntry<float> DeadHeadVentriloquismCost { get; }
        public ConfigEntry<float> DeadHeadVentriloquismCooldown { get; }
        /// <summary>
        /// A single string entry holds the whole line list. Per its description, individual lines
        /// are separated by '|'.
        /// </summary>
        public ConfigEntry<string> VentriloquismLines { get; }
        #endregion

        #region Abilities: Monster Shenanigans
        /// <summary>
        /// The ranges for these monster-facing abilities start above zero for cooldowns. As a
        /// result, none of them can be set to fire with no personal delay.
        /// </summary>
        public ConfigEntry<bool> AcousticDecoyEnabled { get; }
        public ConfigEntry<float> AcousticDecoyCost { get; }
        public ConfigEntry<float> AcousticDecoyCooldown { get; }
        public ConfigEntry<float> AcousticDecoyInvestigateRadius { get; }

        public ConfigEntry<bool> SpectralBoopEnabled { get; }
        public ConfigEntry<float> SpectralBoopCost { get; }
        public ConfigEntry<float> SpectralBoopCooldown { get; }
        public ConfigEntry<float> SpectralBoopImpulse { get; }

        public ConfigEntry<bool> TinyTripwireEnabled { get; }
        public ConfigEntry<float> TinyTripwireCost { get; }
        public ConfigEntry<float> TinyTripwireCooldown { get; }
        public ConfigEntry<float> TinyTripwireDuration { get; }
        public ConfigEntry<float> TinyTripwireWidth { get; }

        public ConfigEntry<bool> ColdSpotSlowEnabled { get; }
        public ConfigEntry<float> ColdSpotSlowCost { get; }
        public ConfigEntry<float> ColdSpotSlowCooldown { get; }
        public ConfigEntry<float> ColdSpotSlowRadius { get; }
        public ConfigEntry<float> ColdSpotSlowDuration { get; }
        public ConfigEntry<float> ColdSpotSlowPercent { get; }
        public ConfigEntry<bool> ColdSpotAffectLivingPlayers { get; }
        #endregion

        #region Abilities: Clutch Support
        /// <summary>
        /// The percent-named entries in this group and the next are fractions of 1, not whole
        /// percentages. For example, 0.10 means ten percent.
        /// </summary>
        public ConfigEntry<bool> EmergencyCushionEnabled { get; }
        public ConfigEntry<float> EmergencyCushionCost { get; }
        public ConfigEntry<float> EmergencyCushionCooldown { get; }
        public ConfigEntry<float> EmergencyCushionDuration { get; }
        public ConfigEntry<float> EmergencyCushionDragValue { get; }

        public ConfigEntry<bool> GhostlyGlintEnabled { get; }
        public ConfigEntry<float> GhostlyGlintCost { get; }
        public ConfigEntry<float> GhostlyGlintCooldown { get; }
        public ConfigEntry<float> GhostlyGlintDuration { get; }

        public ConfigEntry<bool> StaticJumpStartEnabled { get; }
        public ConfigEntry<float> StaticJumpStartCost { get; }
        public ConfigEntry<float> StaticJumpStartCooldown { get; }
        public ConfigEntry<float> StaticJumpStartChargePercent { get; }

        public ConfigEntry<bool> GoosebumpBoostEnabled { get; }
        public ConfigEntry<float> GoosebumpBoostCost { get; }
        public ConfigEntry<float> GoosebumpBoostCooldown { get; }
        public ConfigEntry<float> GoosebumpBoostStaminaGainPercent { get; }
        public ConfigEntry<float> GoosebumpBoostPassThroughRadius { get; }
        #endregion

        #region Multi-Ghost Chaos
        /// <summary>
        /// The Séance and betting settings apply when several ghosts act at once or compete with
        /// each other. All their numeric values are clamped.
        /// </summary>
        public ConfigEntry<bool> SeanceEnabled { get; }
        public ConfigEntry<float> SeanceWindowSeconds { get; }
        public ConfigEntry<float> SeanceForceMultiplier { get; }

        public ConfigEntry<bool> BettingEnabled { get; }
        public ConfigEntry<string> BetCommandPrefix { get; }
        public ConfigEntry<float> BetWinRefillPercent { get; }
        public ConfigEntry<float> BetCooldownSeconds { get; }
        #endregion

        #region Compatibility
        /// <summary>
        /// These two flags each gate a family of patches named in their descriptions. Turning one
        /// off leaves the abilities listed there without their voice or TTS hooks.
        /// </summary>
        public ConfigEntry<bool> EnableVoiceHooks { get; }
        public ConfigEntry<bool> EnableTtsHooks { get; }
        #endregion

        /// <summary>
        /// Each Bind call looks up its section and key in cfg. A value already stored under that
        /// pair overrides the default given here, and the default is used only when the pair is
        /// absent. Because the key strings are literals rather than nameof, renaming a property
        /// leaves its stored key unchanged. Changing a key string instead orphans the user's saved
        /// value and brings back the default.
        /// </summary>
        public PoltergeistConfig(ConfigFile cfg)
        {
            #region 01. General
            // The numbered section strings are part of each entry's lookup key, so editing a
            // section name resets every value in it to its default. BepInEx writes sections sorted
            // by name, and the leading numbers fix their order in the generated file.
            ModEnabled = cfg.Bind("01. General", "ModEnabled", true,
                "Master toggle for Poltergeist Protocol.");
            DebugLogging = cfg.Bind("01. General", "DebugLogging", false,
                "Emit verbose diagnostic logs for networking, targeting, and guardrails.");
            ShowMinimalHud = cfg.Bind("01. General", "ShowMinimalHud", true,
                "Show a minimal, unobtrusive text readout for Ectoplasm, tether anchor, and selected ability.");
            EnableAudioCues = cfg.Bind("01. General", "EnableAudioCues", true,
                "Play subtle vanilla click/hum audio cues for Ectoplasm readiness and ability selection.");
            EnableHeadEyeLightCues = cfg.Bind("01. General", "EnableHeadEyeLightCues", true,
                "Subtly pulse your severed head's eye light to signal Ectoplasm/ability state.");
            // Values outside 10–32 are clamped by BepInEx when loaded or set. For example, 40 in
            // the file is read as 32, and 8 is read as 10.
            HudFontSize = cfg.Bind("01. General", "HudFontSize", 16,
                new ConfigDescription("Font size for the minimal ghost text readout.",
                new AcceptableValueRange<int>(10, 32)));
            // The (byte) cast is needed so Bind infers T as byte. A bare 173 would make T int,
            // which cannot be assigned to the ConfigEntry<byte> property. The 1–199 range keeps
            // the code below 200, the block Photon reserves for its own events.
            PhotonEventCode = cfg.Bind("01. General", "PhotonEventCode", (byte)173,
                new ConfigDescription("Photon RaiseEvent code (1-199) used by Poltergeist Protocol. Change only if another mod conflicts.",
                new AcceptableValueRange<byte>(1, 199)));
            #endregion

            #region 02. Tether & Movement
            // Gates the whole free-float mode. Per its description, when it is off, dead players
            // have no tethered movement to toggle into.
            FreeFloatEnabled = cfg.Bind("02. Tether & Movement", "FreeFloatEnabled", true,
                "Allow dead players to toggle into tethered free-float ghost movement.");
            // Clamped to 3–40 meters. For example, a stored 50 loads as 40, so the tether can
            // never be configured past 40 m.
            TetherRadius = cfg.Bind("02. Tether & Movement", "TetherRadius", 14f,
                new ConfigDescription("Maximum distance (meters) a ghost can float from its active tether anchor.",
                new AcceptableValueRange<float>(3f, 40f)));
            // Horizontal speed is clamped to 2–20 m/s, separately from the vertical speed bound
            // below it.
            GhostMoveSpeed = cfg.Bind("02. Tether & Movement", "GhostMoveSpeed", 7.5f,
                new ConfigDescription("Base horizontal free-float movement speed (m/s).",
                new AcceptableValueRange<float>(2f, 20f)));
            GhostVerticalSpeed = cfg.Bind("02. Tether & Movement", "GhostVerticalSpeed", 5.5f,
                new ConfigDescription("Vertical asc/desc speed while floating (m/s).",
                new AcceptableValueRange<float>(2f, 15f)));
            // Clamped to 1–3. At 1, sprinting adds nothing. With the defaults, sprinting turns 7.5
            // m/s into 7.5 × 1.5 = 11.25 m/s.
            GhostSprintMultiplier = cfg.Bind("02. Tether & Movement", "GhostSprintMultiplier", 1.5f,
                new ConfigDescription("Speed multiplier while holding sprint during free-float.",
                new AcceptableValueRange<float>(1f, 3f)));
            // Per its description, this keeps solid geometry blocking the ghost so walls still
            // hide what is behind them. The default is on.
            GhostWallCollision = cfg.Bind("02. Tether & Movement", "GhostWallCollision", true,
                "Keep ghost movement blocked by solid level geometry to prevent free map-hack peeking.");
            // Bound with a plain-string description and no acceptable-value list, so any member of
            // GhostAnchorMode is accepted.
            DefaultAnchorMode = cfg.Bind("02. Tether & Movement", "DefaultAnchorMode", GhostAnchorMode.SpectatedTeammate,
                "Initial tether anchor when entering free-float ghost mode.");
            // Defaults to true. Per its description, it keeps vanilla lighting, fog and culling in
            // place for ghosts.
            PreserveVanillaDarkness = cfg.Bind("02. Tether & Movement", "PreserveVanillaDarkness", true,
                "Preserve vanilla lighting, fog, and culling volumes so ghosts cannot see through darkness.");
            #endregion

            #region 03. Ectoplasm
            // Clamped to 20–300. The description defines this as capacity with exactly one dead
            // player; extra dead players add BonusMaxPerExtraDeadPlayer on top.
            BaseMaxEctoplasm = cfg.Bind("03. Ectoplasm", "BaseMaxEctoplasm", 100f,
                new ConfigDescription("Base maximum Ectoplasm capacity with 1 dead player.",
                new AcceptableValueRange<float>(20f, 300f)));
            // The lower bound of 0.5 per second means regeneration can be slowed but never
            // switched off through this setting.
            BaseRegenPerSecond = cfg.Bind("03. Ectoplasm", "BaseRegenPerSecond", 7.5f,
                new ConfigDescription("Base Ectoplasm regeneration per second.",
                new AcceptableValueRange<float>(0.5f, 50f)));
            // Both bonus ranges start at 0. Setting them to 0 makes capacity and regen independent
            // of how many teammates are dead.
            BonusMaxPerExtraDeadPlayer = cfg.Bind("03. Ectoplasm", "BonusMaxPerExtraDeadPlayer", 15f,
                new ConfigDescription("Extra max Ectoplasm granted for each additional dead teammate.",
                new AcceptableValueRange<float>(0f, 100f)));
            BonusRegenPerExtraDeadPlayer = cfg.Bind("03. Ectoplasm", "BonusRegenPerExtraDeadPlayer", 2.5f,
                new ConfigDescription("Extra Ectoplasm regen/sec granted for each additional dead teammate.",
                new AcceptableValueRange<float>(0f, 25f)));
            #endregion

            #region 04. Guardrails
            // The master switch for the timed impact-damage immunity described here.
            // SafeLootDurationBuffer sets how long that immunity lasts.
            SafeLootProtectionEnabled = cfg.Bind("04. Guardrails", "SafeLootProtectionEnabled", true,
                "Temporarily disable impact/collision damage on valuables affected by ghost physics abilities.");
            // Clamped to 0.5–10 seconds. With defaults, the 2.5 s buffer outlasts the 1.5 s
            // CursedRattleDuration, so the described immunity covers the whole rattle.
            SafeLootDurationBuffer = cfg.Bind("04. Guardrails", "SafeLootDurationBuffer", 2.5f,
                new ConfigDescription("Seconds of impact-damage immunity applied to valuables after a ghost nudge or rattle.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            // Clamped to 0.5–30 seconds. Per its description, the timer belongs to the door rather
            // than to a ghost, so one ghost's use blocks all ghosts on that door.
            DoorTargetCooldown = cfg.Bind("04. Guardrails", "DoorTargetCooldown", 4f,
                new ConfigDescription("Shared per-door cooldown (seconds) across all ghosts.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            // Same per-target, cross-ghost rule as the door cooldown, applied to valuables, with a
            // default of 3 seconds.
            ValuableTargetCooldown = cfg.Bind("04. Guardrails", "ValuableTargetCooldown", 3f,
                new ConfigDescription("Shared per-valuable cooldown (seconds) across all ghosts.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            // Clamped to 5–60 seconds. With defaults, a ghost's personal 10 s SpectralBoopCooldown
            // ends before the 15 s per-monster immunity does.
            MonsterBoopImmunitySeconds = cfg.Bind("04. Guardrails", "MonsterBoopImmunitySeconds", 15f,
                new ConfigDescription("Per-monster immunity window after being Spectral Booped so enemies cannot be stunlocked.",
                new AcceptableValueRange<float>(5f, 60f)));
            // Per its description, this covers monster-targeting abilities other than Spectral
            // Boop, which uses MonsterBoopImmunitySeconds instead.
            MonsterAbilityTargetCooldown = cfg.Bind("04. Guardrails", "MonsterAbilityTargetCooldown", 5f,
                new ConfigDescription("Shared per-monster cooldown (seconds) for non-boop ghost abilities.",
                new AcceptableValueRange<float>(1f, 30f)));
            // Clamped to 1–15. Per its description, this is a hard ceiling on Flick impulse
            // magnitude, separate from the DoorSlamForce range of 2–35.
            MaxFlickForce = cfg.Bind("04. Guardrails", "MaxFlickForce", 6.5f,
                new ConfigDescription("Hard cap on Poltergeist Flick impulse magnitude.",
                new AcceptableValueRange<float>(1f, 15f)));
            // Clamped to 0.5–8. Per its description, it caps the physical impulse of Head Wiggle &
            // Honk regardless of that ability's cost or cooldown.
            MaxHeadHopImpulse = cfg.Bind("04. Guardrails", "MaxHeadHopImpulse", 3.2f,
                new ConfigDescription("Hard cap on Head Wiggle & Honk physical impulse so heads cannot hop across the map.",
                new AcceptableValueRange<float>(0.5f, 8f)));
            #endregion

            #region 05. Controls
            // Defaults are single letters naming keyboard keys. Two controls given the same string
            // are not detected here.
            ToggleGhostFloatKey = cfg.Bind("05. Controls", "ToggleGhostFloatKey", "F",
                "Key to toggle between vanilla spectating and tethered ghost free-float.");
            ToggleAnchorKey = cfg.Bind("05. Controls", "ToggleAnchorKey", "G",
                "Key to swap tether anchor between your severed head and your spectated living teammate.");
            CycleAbilityNextKey = cfg.Bind("05. Controls", "CycleAbilityNextKey", "E",
                "Key to cycle to the next ghost ability (scroll wheel also supported).");
            CycleAbilityPrevKey = cfg.Bind("05. Controls", "CycleAbilityPrevKey", "Q",
                "Key to cycle to the previous ghost ability.");
            // The default names a mouse button rather than a keyboard key. Values of this group
            // can therefore refer to either kind of input.
            UseAbilityKey = cfg.Bind("05. Controls", "UseAbilityKey", "Mouse0",
                "Key/button to trigger the currently selected ghost ability.");
            HeadWiggleKey = cfg.Bind("05. Controls", "HeadWiggleKey", "H",
                "Quick-key to trigger Head Wiggle & Honk from anywhere.");
            // Per its description, this quick-key triggers the same ability that
            // HauntedWalkieEnabled and its siblings configure.
            QuickVoiceManifestKey = cfg.Bind("05. Controls", "QuickVoiceManifestKey", "V",
                "Quick-key to trigger Haunted Walkie / Cut-Off Manifest.");
            #endregion

            #region 06. Physics & Slapstick
            // Enable flags use the plain-string description overload, so they carry no range and
            // accept only true or false.
            PoltergeistFlickEnabled = cfg.Bind("06. Physics & Slapstick", "PoltergeistFlickEnabled", true,
                "Enable Poltergeist Flick.");
            // Costs are clamped to 0–100 here. A cost of 0 makes the ability free to use.
            PoltergeistFlickCost = cfg.Bind("06. Physics & Slapstick", "PoltergeistFlickCost", 15f,
                new ConfigDescription("Ectoplasm cost for Poltergeist Flick.",
                new AcceptableValueRange<float>(0f, 100f)));
            // Personal cooldown ranges that start at 0, like this one, allow an ability to be used
            // again with no delay.
            PoltergeistFlickCooldown = cfg.Bind("06. Physics & Slapstick", "PoltergeistFlickCooldown", 2f,
                new ConfigDescription("Personal cooldown (seconds) for Poltergeist Flick.",
                new AcceptableValueRange<float>(0f, 60f)));
            // Clamped to 1–50. Per its description, the limit is stated for a single ghost acting
            // alone.
            PoltergeistFlickMaxMass = cfg.Bind("06. Physics & Slapstick", "PoltergeistFlickMaxMass", 8f,
                new ConfigDescription("Maximum object mass (single ghost) affected strongly by Poltergeist Flick.",
                new AcceptableValueRange<float>(1f, 50f)));

            DoorSlamHoldEnabled = cfg.Bind("06. Physics & Slapstick", "DoorSlamHoldEnabled", true,
                "Enable Door Slam / Ghost Hold.");
            DoorSlamHoldCost = cfg.Bind("06. Physics & Slapstick", "DoorSlamHoldCost", 30f,
                new ConfigDescription("Ectoplasm cost for Door Slam / Ghost Hold.",
                new AcceptableValueRange<float>(0f, 100f)));
            DoorSlamHoldCooldown = cfg.Bind("06. Physics & Slapstick", "DoorSlamHoldCooldown", 5f,
                new ConfigDescription("Personal cooldown (seconds) for Door Slam / Ghost Hold.",
                new AcceptableValueRange<float>(0f, 60f)));
            // Clamped to 2–35 as an impulse strength. This range is much wider than
            // MaxFlickForce's, and it is not bounded by it.
            DoorSlamForce = cfg.Bind("06. Physics & Slapstick", "DoorSlamForce", 12f,
                new ConfigDescription("Impulse strength for Door Slam.",
                new AcceptableValueRange<float>(2f, 35f)));
            // Clamped to 0.5–6 seconds. This is how long Ghost Hold braces a door, and it is
            // distinct from DoorSlamHoldCooldown.
            DoorHoldDuration = cfg.Bind("06. Physics & Slapstick", "DoorHoldDuration", 2f,
                new ConfigDescription("Duration (seconds) a door can be braced closed by Ghost Hold.",
                new AcceptableValueRange<float>(0.5f, 6f)));

            CartTapBrakeEnabled = cfg.Bind("06. Physics & Slapstick", "CartTapBrakeEnabled", true,
                "Enable Cart Tap & Emergency Brake.");
            CartTapBrakeCost = cfg.Bind("06. Physics & Slapstick", "CartTapBrakeCost", 25f,
                new ConfigDescription("Ectoplasm cost for Cart Tap & Emergency Brake.",
                new AcceptableValueRange<float>(0f, 100f)));
            CartTapBrakeCooldown = cfg.Bind("06. Physics & Slapstick", "CartTapBrakeCooldown", 4f,
                new ConfigDescription("Personal cooldown (seconds) for Cart Tap & Emergency Brake.",
                new AcceptableValueRange<float>(0f, 60f)));
            // Clamped to 0.5–8 seconds for the wheel-lock. Per its description, the brake targets
            // an unattended cart.
            CartBrakeDuration = cfg.Bind("06. Physics & Slapstick", "CartBrakeDuration", 2.5f,
                new ConfigDescription("Duration (seconds) of the unattended C.A.R.T. emergency wheel-lock.",
                new AcceptableValueRange<float>(0.5f, 8f)));
            // Clamped to 1–15 as the nudge force. The same Cost and Cooldown entries cover both
            // the tap and the brake.
            CartTapForce = cfg.Bind("06. Physics & Slapstick", "CartTapForce", 5f,
                new ConfigDescription("Gentle nudge force on an unattended C.A.R.T.",
                new AcceptableValueRange<float>(1f, 15f)));

            CursedRattleEnabled = cfg.Bind("06. Physics & Slapstick", "CursedRattleEnabled", true,
                "Enable Cursed Rattle.");
            CursedRattleCost = cfg.Bind("06. Physics & Slapstick", "CursedRattleCost", 15f,
                new ConfigDescription("Ectoplasm cost for Cursed Rattle.",
                new AcceptableValueRange<float>(0f, 100f)));
            CursedRattleCooldown = cfg.Bind("06. Physics & Slapstick", "CursedRattleCooldown", 3f,
                new ConfigDescription("Personal cooldown (seconds) for Cursed Rattle.",
                new AcceptableValueRange<float>(0f, 60f)));
            // Clamped to 0.5–5 seconds of vibration.
            CursedRattleDuration = cfg.Bind("06. Physics & Slapstick", "CursedRattleDuration", 1.5f,
                new ConfigDescription("Duration (seconds) of the Cursed Rattle vibration.",
                new AcceptableValueRange<float>(0.5f, 5f)));

            HeadWiggleHonkEnabled = cfg.Bind("06. Physics & Slapstick", "HeadWiggleHonkEnabled", true,
                "Enable Head Wiggle & Honk.");
            // This is the only ability whose default cost is 0. Its range still allows a cost of
            // up to 100.
            HeadWiggleHonkCost = cfg.Bind("06. Physics & Slapstick", "HeadWiggleHonkCost", 0f,
                new ConfigDescription("Ectoplasm cost for Head Wiggle & Honk (default free).",
                new AcceptableValueRange<float>(0f, 100f)));
            // Unlike most personal cooldowns here, the range starts at 0.5 rather than 0. That
            // leaves a free ability with at least half a second between uses.
            HeadWiggleHonkCooldown = cfg.Bind("06. Physics & Slapstick", "HeadWiggleHonkCooldown", 3.5f,
                new ConfigDescription("Personal cooldown (seconds) for Head Wiggle & Honk.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            #endregion

            #region 07. Comedy & Voice
            MonsterVoiceHijackEnabled = cfg.Bind("07. Comedy & Voice", "MonsterVoiceHijackEnabled", true,
                "Enable Monster Voice Hijack.");
            // The range reaches 150, above the 100 default BaseMaxEctoplasm. Going by the
            // Ectoplasm descriptions and default bonuses, a 150 cost needs capacity from at least
            // five dead players: 100 + 4 × 15 = 160.
            MonsterVoiceHijackCost = cfg.Bind("07. Comedy & Voice", "MonsterVoiceHijackCost", 60f,
                new ConfigDescription("Ectoplasm cost for Monster Voice Hijack.",
                new AcceptableValueRange<float>(0f, 150f)));
            MonsterVoiceHijackCooldown = cfg.Bind("07. Comedy & Voice", "MonsterVoiceHijackCooldown", 18f,
                new ConfigDescription("Personal cooldown (seconds) for Monster Voice Hijack.",
                new AcceptableValueRange<float>(1f, 120f)));
            // Clamped to 1–8 seconds, the window during which voice is routed through the target.
            MonsterVoiceHijackDuration = cfg.Bind("07. Comedy & Voice", "MonsterVoiceHijackDuration", 3f,
                new ConfigDescription("Duration (seconds) voice/TTS is routed through the targeted monster.",
                new AcceptableValueRange<float>(1f, 8f)));
            // Clamped to 3–25 meters of targeting distance.
            MonsterVoiceHijackRange = cfg.Bind("07. Comedy & Voice", "MonsterVoiceHijackRange", 12f,
                new ConfigDescription("Maximum targeting distance (meters) for Monster Voice Hijack.",
                new AcceptableValueRange<float>(3f, 25f)));
            HauntedWalkieEnabled = cfg.Bind("07. Comedy & Voice", "HauntedWalkieEnabled", true,
                "Enable Haunted Walkie / Cut-Off Manifest.");
            HauntedWalkieCost = cfg.Bind("07. Comedy & Voice", "HauntedWalkieCost", 35f,
                new ConfigDescription("Ectoplasm cost for Haunted Walkie.",
                new AcceptableValueRange<float>(0f, 100f)));
            HauntedWalkieCooldown = cfg.Bind("07. Comedy & Voice", "HauntedWalkieCooldown", 12f,
                new ConfigDescription("Personal cooldown (seconds) for Haunted Walkie.",
                new AcceptableValueRange<float>(1f, 90f)));
            // Clamped to 0.8–6 seconds. Per its description, transmission stops abruptly when this
            // window ends.
            HauntedWalkieDuration = cfg.Bind("07. Comedy & Voice", "HauntedWalkieDuration", 2.5f,
                new ConfigDescription("Strict transmission window (seconds) before abrupt cut-off.",
                new AcceptableValueRange<float>(0.8f, 6f)));
            // A plain bool toggle for the distortion effect. It does not change the walkie's
            // duration or range.
            HauntedWalkieDistortAudio = cfg.Bind("07. Comedy & Voice", "HauntedWalkieDistortAudio", true,
                "Apply eerie/distorted audio effect during Haunted Walkie manifest.");
            // Clamped to 4–30 meters. This is a hearing radius around the source, unlike the
            // targeting ranges of the other voice abilities.
            HauntedWalkieRange = cfg.Bind("07. Comedy & Voice", "HauntedWalkieRange", 14f,
                new ConfigDescription("3D hearing radius (meters) for Haunted Walkie.",
                new AcceptableValueRange<float>(4f, 30f)));

            PhantomFalseAlarmEnabled = cfg.Bind("07. Comedy & Voice", "PhantomFalseAlarmEnabled", true,
                "Enable Phantom False Alarm.");
            PhantomFalseAlarmCost = cfg.Bind("07. Comedy & Voice", "PhantomFalseAlarmCost", 15f,
                new ConfigDescription("Ectoplasm cost for Phantom False Alarm.",
                new AcceptableValueRange<float>(0f, 100f)));
            PhantomFalseAlarmCooldown = cfg.Bind("07. Comedy & Voice", "PhantomFalseAlarmCooldown", 4f,
                new ConfigDescription("Personal cooldown (seconds) for Phantom False Alarm.",
                new AcceptableValueRange<float>(0.5f, 60f)));
            // Clamped to 3–25 meters of targeting distance, with a default of 14.
            PhantomFalseAlarmRange = cfg.Bind("07. Comedy & Voice", "PhantomFalseAlarmRange", 14f,
                new ConfigDescription("Targeting distance (meters) for Phantom False Alarm.",
                new AcceptableValueRange<float>(3f, 25f)));

            RoomLightFlickerEnabled = cfg.Bind("07. Comedy & Voice", "RoomLightFlickerEnabled", true,
                "Enable Room Light Flicker.");
            RoomLightFlickerCost = cfg.Bind("07. Comedy & Voice", "RoomLightFlickerCost", 15f,
                new ConfigDescription("Ectoplasm cost for Room Light Flicker.",
                new AcceptableValueRange<float>(0f, 100f)));
            RoomLightFlickerCooldown = cfg.Bind("07. Comedy & Voice", "RoomLightFlickerCooldown", 3f,
                new ConfigDescription("Personal cooldown (seconds) for Room Light Flicker.",
                new AcceptableValueRange<float>(0.5f, 60f)));
            // Clamped to 0.4–5 seconds of light and flashlight stutter.
            RoomLightFlickerDuration = cfg.Bind("07. Comedy & Voice", "RoomLightFlickerDuration", 1.8f,
                new ConfigDescription("Duration (seconds) of light/flashlight stutter.",
                new AcceptableValueRange<float>(0.4f, 5f)));
            // Clamped to 3–25 meters around the chosen target point.
            RoomLightFlickerRadius = cfg.Bind("07. Comedy & Voice", "RoomLightFlickerRadius", 10f,
                new ConfigDescription("Radius (meters) around target point for flickering room lights.",
                new AcceptableValueRange<float>(3f, 25f)));

            CursedGripEnabled = cfg.Bind("07. Comedy & Voice", "CursedGripEnabled", true,
                "Enable Cursed Grip.");
            CursedGripCost = cfg.Bind("07. Comedy & Voice", "CursedGripCost", 30f,
                new ConfigDescription("Ectoplasm cost for Cursed Grip.",
                new AcceptableValueRange<float>(0f, 100f)));
            CursedGripCooldown = cfg.Bind("07. Comedy & Voice", "CursedGripCooldown", 8f,
                new ConfigDescription("Personal cooldown (seconds) for Cursed Grip.",
                new AcceptableValueRange<float>(1f, 60f)));
            // Clamped to 0.5–5 seconds. Per its description, the effect is cosmetic jitter and
            // harmless toggles.
            CursedGripDuration = cfg.Bind("07. Comedy & Voice", "CursedGripDuration", 2f,
                new ConfigDescription("Duration (seconds) of cosmetic grab jitter / harmless toggles.",
                new AcceptableValueRange<float>(0.5f, 5f)));
            // Per its description, this lets Cursed Grip operate toggleable items held in a grab
            // beam. Turning it off leaves only the cosmetic jitter.
            CursedGripAllowItemToggleClick = cfg.Bind("07. Comedy & Voice", "CursedGripAllowItemToggleClick", true,
                "Allow Cursed Grip to click harmless toggleable items (e.g. flashlights) held in a grab beam.");

            DeadHeadVentriloquismEnabled = cfg.Bind("07. Comedy & Voice", "DeadHeadVentriloquismEnabled", true,
                "Enable Dead-Head Ventriloquism.");
            // Per its description, the cost is charged only for manual triggers. Automatic pickup
            // and bonk triggers are limited by the cooldown alone.
            DeadHeadVentriloquismCost = cfg.Bind("07. Comedy & Voice", "DeadHeadVentriloquismCost", 10f,
                new ConfigDescription("Ectoplasm cost when manually triggered (auto pickup/bonk triggers also respect cooldown).",
                new AcceptableValueRange<float>(0f, 100f)));
            // Clamped to 2–60 seconds. Per its description, the spacing is tracked per head, not
            // per ghost.
            DeadHeadVentriloquismCooldown = cfg.Bind("07. Comedy & Voice", "DeadHeadVentriloquismCooldown", 8f,
                new ConfigDescription("Minimum seconds between Dead-Head Ventriloquism TTS lines per head.",
                new AcceptableValueRange<float>(2f, 60f)));
            // The default holds ten lines separated by '|'. The entry has no acceptable-value
            // check, so an empty string or a string with no separator is accepted as stored.
            VentriloquismLines = cfg.Bind("07. Comedy & Voice", "VentriloquismLines",
                "Put me down gently.|Do I look like a bowling ball?|Careful, that is my good ear.|Do not drop me in the pit.|Check behind you.|Still worth zero dollars.|Please wheel me to extraction.|I can feel my brain rattling.|Why is it so dark in this cart?|Tell taxman I quit.",
                "Pipe-separated ('|') list of deadpan TTS lines spoken by severed heads.");
            #endregion

            #region 08. Monster Shenanigans
            AcousticDecoyEnabled = cfg.Bind("08. Monster Shenanigans", "AcousticDecoyEnabled", true,
                "Enable Acoustic Decoy.");
            AcousticDecoyCost = cfg.Bind("08. Monster Shenanigans", "AcousticDecoyCost", 35f,
                new ConfigDescription("Ectoplasm cost for Acoustic Decoy.",
                new AcceptableValueRange<float>(0f, 100f)));
            AcousticDecoyCooldown = cfg.Bind("08. Monster Shenanigans", "AcousticDecoyCooldown", 8f,
                new ConfigDescription("Personal cooldown (seconds) for Acoustic Decoy.",
                new AcceptableValueRange<float>(1f, 60f)));
            // Clamped to 5–40 meters, the hearing radius used for the decoy's sound pings.
            AcousticDecoyInvestigateRadius = cfg.Bind("08. Monster Shenanigans", "AcousticDecoyInvestigateRadius", 18f,
                new ConfigDescription("AI hearing radius (meters) for Acoustic Decoy sound pings.",
                new AcceptableValueRange<float>(5f, 40f)));

            SpectralBoopEnabled = cfg.Bind("08. Monster Shenanigans", "SpectralBoopEnabled", true,
                "Enable Spectral Boop.");
            // The range reaches 120. The default of 50 is half the base Ectoplasm bar.
            SpectralBoopCost = cfg.Bind("08. Monster Shenanigans", "SpectralBoopCost", 50f,
                new ConfigDescription("Ectoplasm cost for Spectral Boop.",
                new AcceptableValueRange<float>(0f, 120f)));
            SpectralBoopCooldown = cfg.Bind("08. Monster Shenanigans", "SpectralBoopCooldown", 10f,
                new ConfigDescription("Personal cooldown (seconds) for Spectral Boop.",
                new AcceptableValueRange<float>(1f, 90f)));
            // Clamped to 0.5–12. Per its description, this is a zero-damage shove impulse.
            SpectralBoopImpulse = cfg.Bind("08. Monster Shenanigans", "SpectralBoopImpulse", 4.5f,
                new ConfigDescription("Zero-damage tap/shove impulse applied by Spectral Boop.",
                new AcceptableValueRange<float>(0.5f, 12f)));

            TinyTripwireEnabled = cfg.Bind("08. Monster Shenanigans", "TinyTripwireEnabled", true,
                "Enable Tiny Tripwire.");
            TinyTripwireCost = cfg.Bind("08. Monster Shenanigans", "TinyTripwireCost", 35f,
                new ConfigDescription("Ectoplasm cost for Tiny Tripwire.",
                new AcceptableValueRange<float>(0f, 100f)));
            TinyTripwireCooldown = cfg.Bind("08. Monster Shenanigans", "TinyTripwireCooldown", 10f,
                new ConfigDescription("Personal cooldown (seconds) for Tiny Tripwire.",
                new AcceptableValueRange<float>(1f, 60f)));
            // Clamped to 1–8 seconds of tripwire lifetime.
            TinyTripwireDuration = cfg.Bind("08. Monster Shenanigans", "TinyTripwireDuration", 3f,
                new ConfigDescription("Lifetime (seconds) of the invisible low-height tripwire.",
                new AcceptableValueRange<float>(1f, 8f)));
            // Clamped to 0.6–3.5 meters of trigger width.
            TinyTripwireWidth = cfg.Bind("08. Monster Shenanigans", "TinyTripwireWidth", 1.6f,
                new ConfigDescription("Trigger width (meters) of Tiny Tripwire.",
                new AcceptableValueRange<float>(0.6f, 3.5f)));

            ColdSpotSlowEnabled = cfg.Bind("08. Monster Shenanigans", "ColdSpotSlowEnabled", true,
                "Enable Cold Spot Slow.");
            ColdSpotSlowCost = cfg.Bind("08. Monster Shenanigans", "ColdSpotSlowCost", 55f,
                new ConfigDescription("Ectoplasm cost for Cold Spot Slow.",
                new AcceptableValueRange<float>(0f, 150f)));
            // Clamped to 2–90 seconds. Because the minimum is above zero, the slow cannot be
            // chained with no delay.
            ColdSpotSlowCooldown = cfg.Bind("08. Monster Shenanigans", "ColdSpotSlowCooldown", 16f,
                new ConfigDescription("Personal cooldown (seconds) for Cold Spot Slow.",
                new AcceptableValueRange<float>(2f, 90f)));
            // Clamped to 1.5–6 meters, the radius of the chilled zone.
            ColdSpotSlowRadius = cfg.Bind("08. Monster Shenanigans", "ColdSpotSlowRadius", 3f,
                new ConfigDescription("Radius (meters) of the chilled zone.",
                new AcceptableValueRange<float>(1.5f, 6f)));
            ColdSpotSlowDuration = cfg.Bind("08. Monster Shenanigans", "ColdSpotSlowDuration", 3f,
                new ConfigDescription("Duration (seconds) of the Cold Spot Slow zone.",
                new AcceptableValueRange<float>(1f, 8f)));
            // A fraction, not a percentage, clamped to 0.05–0.40. With the default 0.18, a speed
            // of 5 m/s becomes 5 × (1 − 0.18) = 4.1 m/s.
            ColdSpotSlowPercent = cfg.Bind("08. Monster Shenanigans", "ColdSpotSlowPercent", 0.18f,
                new ConfigDescription("Movement-speed slow fraction (0.18 = 18% slower).",
                new AcceptableValueRange<float>(0.05f, 0.40f)));
            // Off by default. When on, per its description, the same slow also reaches living
            // teammates inside the zone.
            ColdSpotAffectLivingPlayers = cfg.Bind("08. Monster Shenanigans", "ColdSpotAffectLivingPlayers", false,
                "Optional comedy setting: also apply the mild chill slow to living teammates passing through the cold spot.");
            #endregion

            #region 09. Clutch Support
            EmergencyCushionEnabled = cfg.Bind("09. Clutch Support", "EmergencyCushionEnabled", true,
                "Enable Emergency Cushion.");
            EmergencyCushionCost = cfg.Bind("09. Clutch Support", "EmergencyCushionCost", 55f,
                new ConfigDescription("Ectoplasm cost for Emergency Cushion.",
                new AcceptableValueRange<float>(0f, 150f)));
            EmergencyCushionCooldown = cfg.Bind("09. Clutch Support", "EmergencyCushionCooldown", 18f,
                new ConfigDescription("Personal cooldown (seconds) for Emergency Cushion.",
                new AcceptableValueRange<float>(2f, 90f)));
            // Clamped to 0.4–3 seconds of heavy damping on a falling valuable.
            EmergencyCushionDuration = cfg.Bind("09. Clutch Support", "EmergencyCushionDuration", 1.2f,
                new ConfigDescription("Duration (seconds) of heavy air resistance/damping on the falling valuable.",
                new AcceptableValueRange<float>(0.4f, 3f)));
            // Clamped to 4–30. Per its description, this drag is temporary and lasts for
            // EmergencyCushionDuration.
            EmergencyCushionDragValue = cfg.Bind("09. Clutch Support", "EmergencyCushionDragValue", 14f,
                new ConfigDescription("Temporary drag applied during Emergency Cushion.",
                new AcceptableValueRange<float>(4f, 30f)));

            GhostlyGlintEnabled = cfg.Bind("09. Clutch Support", "GhostlyGlintEnabled", true,
                "Enable Ghostly Glint.");
            GhostlyGlintCost = cfg.Bind("09. Clutch Support", "GhostlyGlintCost", 15f,
                new ConfigDescription("Ectoplasm cost for Ghostly Glint.",
                new AcceptableValueRange<float>(0f, 100f)));
            GhostlyGlintCooldown = cfg.Bind("09. Clutch Support", "GhostlyGlintCooldown", 4f,
                new ConfigDescription("Personal cooldown (seconds) for Ghostly Glint.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            // Clamped to 0.5–6 seconds of the glint cue.
            GhostlyGlintDuration = cfg.Bind("09. Clutch Support", "GhostlyGlintDuration", 2.5f,
                new ConfigDescription("Duration (seconds) of the native discover/glint cue.",
                new AcceptableValueRange<float>(0.5f, 6f)));

            StaticJumpStartEnabled = cfg.Bind("09. Clutch Support", "StaticJumpStartEnabled", true,
                "Enable Static Jump-Start.");
            // The only cost whose range starts above zero, at 25. The default of 100 equals the
            // default BaseMaxEctoplasm, so it spends a full base bar.
            StaticJumpStartCost = cfg.Bind("09. Clutch Support", "StaticJumpStartCost", 100f,
                new ConfigDescription("Ectoplasm cost for Static Jump-Start (100 = full base bar).",
                new AcceptableValueRange<float>(25f, 200f)));
            // Clamped to 5–180 seconds, the widest cooldown range in the file.
            StaticJumpStartCooldown = cfg.Bind("09. Clutch Support", "StaticJumpStartCooldown", 30f,
                new ConfigDescription("Personal cooldown (seconds) for Static Jump-Start.",
                new AcceptableValueRange<float>(5f, 180f)));
            // Clamped to 0.02–0.25 of a battery. With the default, a depleted tool gets back a
            // tenth of its charge.
            StaticJumpStartChargePercent = cfg.Bind("09. Clutch Support", "StaticJumpStartChargePercent", 0.10f,
                new ConfigDescription("Fraction of battery restored to a depleted tool (0.10 = 10%).",
                new AcceptableValueRange<float>(0.02f, 0.25f)));

            GoosebumpBoostEnabled = cfg.Bind("09. Clutch Support", "GoosebumpBoostEnabled", true,
                "Enable Goosebump Boost.");
            GoosebumpBoostCost = cfg.Bind("09. Clutch Support", "GoosebumpBoostCost", 35f,
                new ConfigDescription("Ectoplasm cost for Goosebump Boost.",
                new AcceptableValueRange<float>(0f, 100f)));
            GoosebumpBoostCooldown = cfg.Bind("09. Clutch Support", "GoosebumpBoostCooldown", 12f,
                new ConfigDescription("Personal cooldown (seconds) for Goosebump Boost.",
                new AcceptableValueRange<float>(2f, 60f)));
            // Clamped to 0.05–0.35 of maximum sprint stamina. With the default, a teammate with
            // 100 stamina would gain 18.
            GoosebumpBoostStaminaGainPercent = cfg.Bind("09. Clutch Support", "GoosebumpBoostStaminaGainPercent", 0.18f,
                new ConfigDescription("Fraction of max sprint stamina granted on pass-through (0.18 = 18%).",
                new AcceptableValueRange<float>(0.05f, 0.35f)));
            // Clamped to 0.8–3.5 meters. Per its description, this is how close the ghost must
            // come to a living teammate to trigger the boost.
            GoosebumpBoostPassThroughRadius = cfg.Bind("09. Clutch Support", "GoosebumpBoostPassThroughRadius", 1.8f,
                new ConfigDescription("Proximity (meters) to a living teammate to trigger Goosebump Boost.",
                new AcceptableValueRange<float>(0.8f, 3.5f)));
            #endregion

            #region 10. Multi-Ghost Chaos
            SeanceEnabled = cfg.Bind("10. Multi-Ghost Chaos", "SeanceEnabled", true,
                "Enable Séance Combo force multiplier when 2+ ghosts hit the same prop or door simultaneously.");
            // Clamped to 0.3–3 seconds. Per its description, two ghost interactions count as one
            // combo only when they land within this window.
            SeanceWindowSeconds = cfg.Bind("10. Multi-Ghost Chaos", "SeanceWindowSeconds", 1.2f,
                new ConfigDescription("Time window (seconds) within which two ghost interactions combine into a Séance Combo.",
                new AcceptableValueRange<float>(0.3f, 3f)));
            // Clamped to 1.2–4, so a combo always multiplies force. Going by its description, the
            // default 12 Door Slam force would become 12 × 2.1 = 25.2.
            SeanceForceMultiplier = cfg.Bind("10. Multi-Ghost Chaos", "SeanceForceMultiplier", 2.1f,
                new ConfigDescription("Force multiplier applied on a successful Séance Combo.",
                new AcceptableValueRange<float>(1.2f, 4f)));

            BettingEnabled = cfg.Bind("10. Multi-Ghost Chaos", "BettingEnabled", true,
                "Allow dead players to place harmless /bet <player> wagers on who takes damage next.");
            // A free-form string with no check. An empty or changed prefix is accepted as stored.
            BetCommandPrefix = cfg.Bind("10. Multi-Ghost Chaos", "BetCommandPrefix", "/bet",
                "Chat command prefix for the Poltergeist Betting Pool.");
            // A fraction clamped to 0.25–1. With max Ectoplasm at 100 and a value of 0.5, a
            // winning bet would refill 50.
            BetWinRefillPercent = cfg.Bind("10. Multi-Ghost Chaos", "BetWinRefillPercent", 1.0f,
                new ConfigDescription("Fraction of Ectoplasm refilled upon winning a bet (1.0 = 100%).",
                new AcceptableValueRange<float>(0.25f, 1f)));
            // Clamped to 3–60 seconds between placing new bets.
            BetCooldownSeconds = cfg.Bind("10. Multi-Ghost Chaos", "BetCooldownSeconds", 15f,
                new ConfigDescription("Cooldown (seconds) between placing new bets.",
                new AcceptableValueRange<float>(3f, 60f)));
            #endregion

            #region 11. Compatibility
            // Per its description, disabling this affects both Haunted Walkie and Monster Voice
            // Hijack. Their own Enabled flags stay as set.
            EnableVoiceHooks = cfg.Bind("11. Compatibility", "EnableVoiceHooks", true,
                "Enable PlayerVoiceChat patches for Haunted Walkie and Monster Voice Hijack. Disable if conflicting with other voice mods.");
            // Per its description, disabling this affects both Dead-Head Ventriloquism and the
            // /bet chat command.
            EnableTtsHooks = cfg.Bind("11. Compatibility", "EnableTtsHooks", true,
                "Enable TTSVoice and ChatManager patches for Dead-Head Ventriloquism and /bet commands. Disable if conflicting with dead-chat/TTS mods.");
            #endregion
        }
    }
}

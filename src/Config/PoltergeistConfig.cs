/*
 * Gathers every tunable of the ghost add-on into one object by binding each setting to a BepInEx
 * ConfigFile under a numbered section, a key, a default value and a description. The constructor
 * is the only place the get-only properties are assigned, so it must run once with the plugin's
 * ConfigFile before anything reads a setting; after that, no property is null. Consumers keep the
 * returned ConfigEntry objects and read their Value when they need a setting. The ranges attached
 * here are enforced by BepInEx on whatever the file or a user supplies. Nothing in this class acts
 * on the values: it only declares them, their defaults and their allowed ranges.
 */
using BepInEx.Configuration;

namespace PoltergeistProtocol.Config
{
    /// <summary>
    /// Sealed, with only get-only properties, so the set of entries is fixed once the constructor
    /// has bound them. Passing one shared instance around gives every consumer the same ConfigEntry
    /// objects.
    /// </summary>
    public sealed class PoltergeistConfig
    {
        // Tunables
        public ConfigEntry<bool> ModEnabled { get; }
        public ConfigEntry<bool> DebugLogging { get; }
        public ConfigEntry<bool> ShowMinimalHud { get; }
        /// <summary>
        /// Enum-typed entry, so the file holds one of GhostHudPosition's member names. The pixel
        /// offsets below shift the HUD away from that anchor.
        /// </summary>
        public ConfigEntry<GhostHudPosition> HudPosition { get; }
        public ConfigEntry<float> HudOffsetX { get; }
        public ConfigEntry<float> HudOffsetY { get; }
        public ConfigEntry<bool> ShowReticle { get; }
        public ConfigEntry<bool> EnableAudioCues { get; }
        public ConfigEntry<bool> EnableHeadEyeLightCues { get; }
        public ConfigEntry<int> HudFontSize { get; }
        /// <summary>
        /// Typed as byte so the value fits a one-byte network event code; the range bound in the
        /// constructor keeps it between 1 and 199.
        /// </summary>
        public ConfigEntry<byte> PhotonEventCode { get; }

        public ConfigEntry<bool> FreeFloatEnabled { get; }
        /// <summary>
        /// These entries together bound free-float movement: TetherRadius limits the distance from
        /// the anchor, while the speeds and the sprint multiplier set how fast a ghost moves inside
        /// that radius.
        /// </summary>
        public ConfigEntry<float> TetherRadius { get; }
        public ConfigEntry<float> GhostMoveSpeed { get; }
        public ConfigEntry<float> GhostVerticalSpeed { get; }
        public ConfigEntry<float> GhostSprintMultiplier { get; }
        public ConfigEntry<bool> GhostWallCollision { get; }
        public ConfigEntry<GhostAnchorMode> DefaultAnchorMode { get; }
        public ConfigEntry<bool> PreserveVanillaDarkness { get; }

        /// <summary>
        /// Guardrail cooldowns apply per target and, by their descriptions, are shared across all
        /// ghosts. The ability cooldowns further down are personal to each ghost.
        /// </summary>
        public ConfigEntry<bool> SafeLootProtectionEnabled { get; }
        public ConfigEntry<float> SafeLootDurationBuffer { get; }
        public ConfigEntry<float> DoorTargetCooldown { get; }
        public ConfigEntry<float> ValuableTargetCooldown { get; }
        public ConfigEntry<float> MonsterBoopImmunitySeconds { get; }
        public ConfigEntry<float> PlayerFlickCooldown { get; }
        public ConfigEntry<float> MonsterAbilityTargetCooldown { get; }
        public ConfigEntry<float> MaxFlickForce { get; }

        /// <summary>
        /// Control keys are plain strings with no acceptable-value list, so any text is accepted
        /// and stored. Turning the text into an input happens wherever these entries are read.
        /// </summary>
        public ConfigEntry<string> ToggleGhostFloatKey { get; }
        public ConfigEntry<string> CycleAnchorKey { get; }
        public ConfigEntry<string> AbilityWheelKey { get; }
        public ConfigEntry<string> UseAbilityKey { get; }

        // Physics & Combat
        public ConfigEntry<bool> PoltergeistFlickEnabled { get; }
        /// <summary>
        /// Flick has one personal cooldown, a mass limit, and a separate strength for each kind of
        /// target. The two duration entries belong to the Shift variants that brace a door or lock
        /// a cart.
        /// </summary>
        public ConfigEntry<float> PoltergeistFlickCooldown { get; }
        public ConfigEntry<float> PoltergeistFlickMaxMass { get; }
        public ConfigEntry<float> MonsterFlickForce { get; }
        public ConfigEntry<float> PlayerFlickForce { get; }
        public ConfigEntry<float> DoorSlamForce { get; }
        public ConfigEntry<float> DoorHoldDuration { get; }
        public ConfigEntry<float> CartTapForce { get; }
        public ConfigEntry<float> CartBrakeDuration { get; }

        /// <summary>
        /// Cursed Rattle has its own toggle, personal cooldown, shake duration and intensity, kept
        /// apart from the Flick values.
        /// </summary>
        public ConfigEntry<bool> CursedRattleEnabled { get; }
        public ConfigEntry<float> CursedRattleCooldown { get; }
        public ConfigEntry<float> CursedRattleDuration { get; }
        public ConfigEntry<float> CursedRattleStrength { get; }

        // Haunt & Voice
        public ConfigEntry<bool> RoomLightFlickerEnabled { get; }
        /// <summary>
        /// Flicker timing and reach: the cooldown gates reuse, the duration sets how long lights
        /// stutter, and the radius sets which lights around the target point are affected.
        /// </summary>
        public ConfigEntry<float> RoomLightFlickerCooldown { get; }
        public ConfigEntry<float> RoomLightFlickerDuration { get; }
        public ConfigEntry<float> RoomLightFlickerRadius { get; }

        public ConfigEntry<bool> MonsterVoiceHijackEnabled { get; }
        /// <summary>
        /// Voice Hijack is the only ability with its own targeting range entry; pitch and
        /// distortion shape the routed voice for the length of the duration.
        /// </summary>
        public ConfigEntry<float> MonsterVoiceHijackCooldown { get; }
        public ConfigEntry<float> MonsterVoiceHijackDuration { get; }
        public ConfigEntry<float> MonsterVoiceHijackRange { get; }
        public ConfigEntry<float> MonsterVoiceHijackPitch { get; }
        public ConfigEntry<bool> MonsterVoiceHijackDistort { get; }

        // Monster Shenanigans
        public ConfigEntry<bool> AcousticDecoyEnabled { get; }
        /// <summary>
        /// Decoy has no duration entry; only its cooldown and the AI hearing radius of its ping are
        /// configurable.
        /// </summary>
        public ConfigEntry<float> AcousticDecoyCooldown { get; }
        public ConfigEntry<float> AcousticDecoyInvestigateRadius { get; }

        public ConfigEntry<bool> ColdSpotSlowEnabled { get; }
        /// <summary>
        /// Cold Spot combines a zone radius, a lifetime and a slow fraction, plus an opt-in switch
        /// for living players.
        /// </summary>
        public ConfigEntry<float> ColdSpotSlowCooldown { get; }
        public ConfigEntry<float> ColdSpotSlowRadius { get; }
        public ConfigEntry<float> ColdSpotSlowDuration { get; }
        public ConfigEntry<float> ColdSpotSlowPercent { get; }
        public ConfigEntry<bool> ColdSpotAffectLivingPlayers { get; }

        // Support
        public ConfigEntry<bool> GhostlyGlintEnabled { get; }
        /// <summary>
        /// Glint has only a cooldown and a cue duration; it has no range or strength entry.
        /// </summary>
        public ConfigEntry<float> GhostlyGlintCooldown { get; }
        public ConfigEntry<float> GhostlyGlintDuration { get; }

        // Multi-Ghost Chaos
        public ConfigEntry<bool> SeanceEnabled { get; }
        /// <summary>
        /// Séance settings set how close in time two ghost hits must land and how much a combined
        /// hit is multiplied.
        /// </summary>
        public ConfigEntry<float> SeanceWindowSeconds { get; }
        public ConfigEntry<float> SeanceForceMultiplier { get; }

        // Betting Pool
        public ConfigEntry<bool> BettingEnabled { get; }
        /// <summary>
        /// Betting settings hold the chat prefix as free text and a per-bet cooldown.
        /// </summary>
        public ConfigEntry<string> BetCommandPrefix { get; }
        public ConfigEntry<float> BetCooldownSeconds { get; }

        // Compatibility
        public ConfigEntry<bool> EnableVoiceHooks { get; }
        /// <summary>
        /// Compatibility switches that, by their descriptions, gate hooks into voice chat and chat
        /// handling.
        /// </summary>
        public ConfigEntry<bool> EnableTtsHooks { get; }

        /// <summary>
        /// Binds every entry in section order. Each Bind call either loads the saved value for that
        /// section and key or, if the key is absent, creates it with the given default. A
        /// ConfigDescription carrying an AcceptableValueRange makes BepInEx clamp any loaded or
        /// later-set value into that range. The literal type of each default decides the entry's
        /// type, so forms such as 0f, 16 and (byte)173 must match the property's
        /// ConfigEntry&lt;T&gt;.
        /// </summary>
        public PoltergeistConfig(ConfigFile cfg)
        {
            // 01. General
            ModEnabled = cfg.Bind("01. General", "ModEnabled", true, "Master toggle for Poltergeist Protocol.");
            DebugLogging = cfg.Bind("01. General", "DebugLogging", false, "Emit verbose diagnostic logs for networking, targeting, and guardrails.");
            ShowMinimalHud = cfg.Bind("01. General", "ShowMinimalHud", true, "Show a minimal, unobtrusive text readout for tether anchor and selected ability.");
            HudPosition = cfg.Bind("01. General", "HudPosition", GhostHudPosition.TopCenter, "Screen anchor for the ghost HUD (TopCenter keeps it clear of R.E.P.O.'s bottom spectate and top-right haul UI).");
            // Clamping example: a file value of 750 is read back as 600. Likewise, -500 for
            // HudOffsetY below becomes -400.
            HudOffsetX = cfg.Bind("01. General", "HudOffsetX", 0f, new ConfigDescription("Horizontal pixel offset applied to the ghost HUD.", new AcceptableValueRange<float>(-600f, 600f)));
            HudOffsetY = cfg.Bind("01. General", "HudOffsetY", 0f, new ConfigDescription("Vertical pixel offset applied to the ghost HUD.", new AcceptableValueRange<float>(-400f, 400f)));
            ShowReticle = cfg.Bind("01. General", "ShowReticle", true, "Show a center-screen aiming reticle and target prompt while in Free-Float ghost mode.");
            EnableAudioCues = cfg.Bind("01. General", "EnableAudioCues", true, "Play subtle vanilla click cues for ability selection and casts.");
            EnableHeadEyeLightCues = cfg.Bind("01. General", "EnableHeadEyeLightCues", true, "Subtly pulse your severed head's eye light to signal ability casts.");
            // The int literal 16 makes this a ConfigEntry<int>. The range 10 to 32 means an
            // entered 8 becomes 10.
            HudFontSize = cfg.Bind("01. General", "HudFontSize", 16, new ConfigDescription("Font size for the minimal ghost text readout.", new AcceptableValueRange<int>(10, 32)));
            // The cast is needed because a bare 173 would infer int, and the result would not
            // match the ConfigEntry<byte> property. The range literals convert to byte as
            // constants. A value of 0 is raised to 1, and 230 is lowered to 199.
            PhotonEventCode = cfg.Bind("01. General", "PhotonEventCode", (byte)173, new ConfigDescription("Photon RaiseEvent code (1-199) used by Poltergeist Protocol. Change only if another mod conflicts.", new AcceptableValueRange<byte>(1, 199)));

            // 02. Tether & Movement
            FreeFloatEnabled = cfg.Bind("02. Tether & Movement", "FreeFloatEnabled", true, "Allow dead players to toggle into tethered free-float ghost movement.");
            // At the defaults, a ghost at 7.5 m/s crosses the full 14 m radius in about 1.87 s.
            // With the 1.5 sprint multiplier it moves at 11.25 m/s and crosses it in about 1.24 s.
            TetherRadius = cfg.Bind("02. Tether & Movement", "TetherRadius", 14f, new ConfigDescription("Maximum distance (meters) a ghost can float from its active tether anchor.", new AcceptableValueRange<float>(3f, 40f)));
            GhostMoveSpeed = cfg.Bind("02. Tether & Movement", "GhostMoveSpeed", 7.5f, new ConfigDescription("Base horizontal free-float movement speed (m/s).", new AcceptableValueRange<float>(2f, 20f)));
            GhostVerticalSpeed = cfg.Bind("02. Tether & Movement", "GhostVerticalSpeed", 5.5f, new ConfigDescription("Vertical asc/desc speed while floating (m/s).", new AcceptableValueRange<float>(2f, 15f)));
            // A value of 1 gives no sprint boost, and the range allows at most triple speed.
            GhostSprintMultiplier = cfg.Bind("02. Tether & Movement", "GhostSprintMultiplier", 1.5f, new ConfigDescription("Speed multiplier while holding sprint during free-float.", new AcceptableValueRange<float>(1f, 3f)));
            // Both this switch and PreserveVanillaDarkness default to true; by their descriptions,
            // turning either off lets a ghost pass or see where vanilla rules would block it.
            GhostWallCollision = cfg.Bind("02. Tether & Movement", "GhostWallCollision", true, "Keep ghost movement blocked by solid level geometry to prevent free map-hack peeking.");
            DefaultAnchorMode = cfg.Bind("02. Tether & Movement", "DefaultAnchorMode", GhostAnchorMode.SpectatedTeammate, "Initial tether anchor when entering free-float ghost mode.");
            PreserveVanillaDarkness = cfg.Bind("02. Tether & Movement", "PreserveVanillaDarkness", true, "Preserve vanilla lighting, fog, and culling volumes so ghosts cannot see through darkness.");

            // 03. Guardrails
            SafeLootProtectionEnabled = cfg.Bind("03. Guardrails", "SafeLootProtectionEnabled", true, "Temporarily disable impact/collision damage on valuables affected by ghost physics abilities.");
            SafeLootDurationBuffer = cfg.Bind("03. Guardrails", "SafeLootDurationBuffer", 2.5f, new ConfigDescription("Seconds of impact-damage immunity applied to valuables after a ghost nudge or rattle.", new AcceptableValueRange<float>(0.5f, 10f)));
            // Every per-target cooldown in this block has a floor of at least 0.5 s, so none can
            // be set to zero.
            DoorTargetCooldown = cfg.Bind("03. Guardrails", "DoorTargetCooldown", 2.7f, new ConfigDescription("Shared per-door cooldown (seconds) across all ghosts.", new AcceptableValueRange<float>(0.5f, 30f)));
            ValuableTargetCooldown = cfg.Bind("03. Guardrails", "ValuableTargetCooldown", 2.0f, new ConfigDescription("Shared per-object cooldown (seconds) across all ghosts.", new AcceptableValueRange<float>(0.5f, 30f)));
            // At the default, a monster flicked at time t cannot be flicked again before t + 6 s;
            // the range allows 1 to 60 s.
            MonsterBoopImmunitySeconds = cfg.Bind("03. Guardrails", "MonsterBoopImmunitySeconds", 6.0f, new ConfigDescription("Per-monster immunity window (seconds) after being flicked by Poltergeist Flick so enemies cannot be stunlocked.", new AcceptableValueRange<float>(1f, 60f)));
            PlayerFlickCooldown = cfg.Bind("03. Guardrails", "PlayerFlickCooldown", 2.5f, new ConfigDescription("Shared per-player cooldown (seconds) for Poltergeist Flick shoves on living teammates.", new AcceptableValueRange<float>(0.5f, 30f)));
            // This per-monster window covers the other abilities, so the boop immunity above and
            // this cooldown are tracked as separate limits.
            MonsterAbilityTargetCooldown = cfg.Bind("03. Guardrails", "MonsterAbilityTargetCooldown", 3.3f, new ConfigDescription("Shared per-monster cooldown (seconds) for non-boop ghost abilities.", new AcceptableValueRange<float>(1f, 30f)));
            MaxFlickForce = cfg.Bind("03. Guardrails", "MaxFlickForce", 14f, new ConfigDescription("Hard cap on Poltergeist Flick impulse magnitude.", new AcceptableValueRange<float>(2f, 35f)));

            // 04. Controls
            ToggleGhostFloatKey = cfg.Bind("04. Controls", "ToggleGhostFloatKey", "F", "Key to toggle between vanilla spectating and tethered ghost free-float.");
            CycleAnchorKey = cfg.Bind("04. Controls", "CycleAnchorKey", "Mouse1", "Key/button to cycle your tether anchor through all living teammates and your severed head.");
            AbilityWheelKey = cfg.Bind("04. Controls", "AbilityWheelKey", "Q", "Hold this key to open the radial skill selection wheel and pick an ability with the mouse.");
            UseAbilityKey = cfg.Bind("04. Controls", "UseAbilityKey", "Mouse0", "Key/button to trigger the currently selected ghost ability.");

            // 05. Physics & Combat
            PoltergeistFlickEnabled = cfg.Bind("05. Physics", "PoltergeistFlickEnabled", true, "Enable unified Poltergeist Flick (flings any physics object including props, valuables, doors, C.A.R.T.s, monsters, and living players).");
            // The floor of 0 permits no personal cooldown at all; only this entry and
            // CursedRattleCooldown allow zero.
            PoltergeistFlickCooldown = cfg.Bind("05. Physics", "PoltergeistFlickCooldown", 1.3f, new ConfigDescription("Personal cooldown (seconds) for Poltergeist Flick.", new AcceptableValueRange<float>(0f, 60f)));
            // The range is 2 to 60, and the default of 16 applies to a single ghost, as the
            // description states.
            PoltergeistFlickMaxMass = cfg.Bind("05. Physics", "PoltergeistFlickMaxMass", 16f, new ConfigDescription("Maximum object mass (single ghost) affected at full Poltergeist Flick power.", new AcceptableValueRange<float>(2f, 60f)));
            MonsterFlickForce = cfg.Bind("05. Physics", "MonsterFlickForce", 12f, new ConfigDescription("Velocity-change shove strength when Poltergeist Flick hits a monster (Heavy enemies scale to 60%).", new AcceptableValueRange<float>(2f, 35f)));
            PlayerFlickForce = cfg.Bind("05. Physics", "PlayerFlickForce", 12.5f, new ConfigDescription("Shove strength when Poltergeist Flick hits a living player.", new AcceptableValueRange<float>(2f, 25f)));
            DoorSlamForce = cfg.Bind("05. Physics", "DoorSlamForce", 18f, new ConfigDescription("Impulse strength when Poltergeist Flick slams an unlocked door.", new AcceptableValueRange<float>(4f, 40f)));
            // This entry and CartBrakeDuration, both durations, apply only to the Shift variants;
            // plain Flick uses the force entries above.
            DoorHoldDuration = cfg.Bind("05. Physics", "DoorHoldDuration", 2f, new ConfigDescription("Duration (seconds) a door is braced closed when using Shift + Poltergeist Flick.", new AcceptableValueRange<float>(0.5f, 6f)));
            CartTapForce = cfg.Bind("05. Physics", "CartTapForce", 9f, new ConfigDescription("Impulse strength when Poltergeist Flick nudges an unattended C.A.R.T.", new AcceptableValueRange<float>(2f, 25f)));
            // The range is 0.5 to 8 s, slightly wider than the door hold's limit of 6 s.
            CartBrakeDuration = cfg.Bind("05. Physics", "CartBrakeDuration", 2.5f, new ConfigDescription("Duration (seconds) of the unattended C.A.R.T. wheel-lock when using Shift + Poltergeist Flick (or on a rolling cart).", new AcceptableValueRange<float>(0.5f, 8f)));

            CursedRattleEnabled = cfg.Bind("05. Physics", "CursedRattleEnabled", true, "Enable Cursed Rattle on any physics object.");
            CursedRattleCooldown = cfg.Bind("05. Physics", "CursedRattleCooldown", 2f, new ConfigDescription("Personal cooldown (seconds) for Cursed Rattle.", new AcceptableValueRange<float>(0f, 60f)));
            // The rattle's duration range (0.5 to 5 s) is narrower than its cooldown range, so a
            // short cooldown can be set below the shake length.
            CursedRattleDuration = cfg.Bind("05. Physics", "CursedRattleDuration", 1.8f, new ConfigDescription("Duration (seconds) of the Cursed Rattle vibration.", new AcceptableValueRange<float>(0.5f, 5f)));
            CursedRattleStrength = cfg.Bind("05. Physics", "CursedRattleStrength", 16f, new ConfigDescription("Shake torque/impulse intensity for Cursed Rattle.", new AcceptableValueRange<float>(4f, 35f)));

            // 06. Haunt & Voice
            RoomLightFlickerEnabled = cfg.Bind("06. Haunt & Voice", "RoomLightFlickerEnabled", true, "Enable Room Light Flicker.");
            // This ability has the lowest non-zero cooldown floor, 0.3 s.
            RoomLightFlickerCooldown = cfg.Bind("06. Haunt & Voice", "RoomLightFlickerCooldown", 2f, new ConfigDescription("Personal cooldown (seconds) for Room Light Flicker.", new AcceptableValueRange<float>(0.3f, 60f)));
            RoomLightFlickerDuration = cfg.Bind("06. Haunt & Voice", "RoomLightFlickerDuration", 1.8f, new ConfigDescription("Duration (seconds) of light/flashlight stutter.", new AcceptableValueRange<float>(0.4f, 5f)));
            RoomLightFlickerRadius = cfg.Bind("06. Haunt & Voice", "RoomLightFlickerRadius", 10f, new ConfigDescription("Radius (meters) around target point for flickering room lights.", new AcceptableValueRange<float>(3f, 25f)));

            MonsterVoiceHijackEnabled = cfg.Bind("06. Haunt & Voice", "MonsterVoiceHijackEnabled", true, "Enable Monster Voice Hijack.");
            // At 12 s, this is the longest personal cooldown default, and it has the widest range,
            // 1 to 120 s.
            MonsterVoiceHijackCooldown = cfg.Bind("06. Haunt & Voice", "MonsterVoiceHijackCooldown", 12f, new ConfigDescription("Personal cooldown (seconds) for Monster Voice Hijack.", new AcceptableValueRange<float>(1f, 120f)));
            MonsterVoiceHijackDuration = cfg.Bind("06. Haunt & Voice", "MonsterVoiceHijackDuration", 3.5f, new ConfigDescription("Duration (seconds) voice/TTS is routed through the targeted monster.", new AcceptableValueRange<float>(1f, 8f)));
            MonsterVoiceHijackRange = cfg.Bind("06. Haunt & Voice", "MonsterVoiceHijackRange", 12f, new ConfigDescription("Maximum targeting distance (meters) for Monster Voice Hijack.", new AcceptableValueRange<float>(3f, 25f)));
            // Because the range is 0.35 to 1.0, the setting can only deepen the voice or leave it
            // unchanged. The default of 0.68 scales pitch to 68% of normal.
            MonsterVoiceHijackPitch = cfg.Bind("06. Haunt & Voice", "MonsterVoiceHijackPitch", 0.68f, new ConfigDescription("Pitch multiplier applied during Monster Voice Hijack for a deep, spooky voice (lower = deeper).", new AcceptableValueRange<float>(0.35f, 1.0f)));
            MonsterVoiceHijackDistort = cfg.Bind("06. Haunt & Voice", "MonsterVoiceHijackDistort", true, "Apply eerie distortion and subtle volume warble during Monster Voice Hijack.");

            // 07. Monster Shenanigans
            AcousticDecoyEnabled = cfg.Bind("07. Monster Shenanigans", "AcousticDecoyEnabled", true, "Enable Acoustic Decoy.");
            AcousticDecoyCooldown = cfg.Bind("07. Monster Shenanigans", "AcousticDecoyCooldown", 5.3f, new ConfigDescription("Personal cooldown (seconds) for Acoustic Decoy.", new AcceptableValueRange<float>(1f, 60f)));
            // The range is 5 to 40 m. The default of 18 m is larger than any other default radius
            // here.
            AcousticDecoyInvestigateRadius = cfg.Bind("07. Monster Shenanigans", "AcousticDecoyInvestigateRadius", 18f, new ConfigDescription("AI hearing radius (meters) for Acoustic Decoy sound pings.", new AcceptableValueRange<float>(5f, 40f)));

            ColdSpotSlowEnabled = cfg.Bind("07. Monster Shenanigans", "ColdSpotSlowEnabled", true, "Enable Cold Spot Slow.");
            // A cooldown default of 10.7 s against a 3 s zone lifetime means at most one zone per
            // ghost is active at a time at the defaults.
            ColdSpotSlowCooldown = cfg.Bind("07. Monster Shenanigans", "ColdSpotSlowCooldown", 10.7f, new ConfigDescription("Personal cooldown (seconds) for Cold Spot Slow.", new AcceptableValueRange<float>(1f, 90f)));
            ColdSpotSlowRadius = cfg.Bind("07. Monster Shenanigans", "ColdSpotSlowRadius", 3f, new ConfigDescription("Radius (meters) of the chilled zone.", new AcceptableValueRange<float>(1.5f, 6f)));
            ColdSpotSlowDuration = cfg.Bind("07. Monster Shenanigans", "ColdSpotSlowDuration", 3f, new ConfigDescription("Duration (seconds) of the Cold Spot Slow zone.", new AcceptableValueRange<float>(1f, 8f)));
            // Clamped to between 0.05 and 0.4, so a slowed target always keeps between 60% and 95%
            // of its movement speed.
            ColdSpotSlowPercent = cfg.Bind("07. Monster Shenanigans", "ColdSpotSlowPercent", 0.18f, new ConfigDescription("Movement-speed slow fraction (0.18 = 18% slower).", new AcceptableValueRange<float>(0.05f, 0.4f)));
            // This is the only opt-in gameplay switch that defaults to false.
            ColdSpotAffectLivingPlayers = cfg.Bind("07. Monster Shenanigans", "ColdSpotAffectLivingPlayers", false, "Optional comedy setting: also apply the mild chill slow to living teammates passing through the cold spot.");

            // 08. Support
            GhostlyGlintEnabled = cfg.Bind("08. Support", "GhostlyGlintEnabled", true, "Enable Ghostly Glint.");
            GhostlyGlintCooldown = cfg.Bind("08. Support", "GhostlyGlintCooldown", 2.7f, new ConfigDescription("Personal cooldown (seconds) for Ghostly Glint.", new AcceptableValueRange<float>(0.5f, 30f)));
            // The duration range (0.5 to 6 s) is separate from the cooldown, so a glint may be set
            // to outlast the time before it can be reused.
            GhostlyGlintDuration = cfg.Bind("08. Support", "GhostlyGlintDuration", 2.5f, new ConfigDescription("Duration (seconds) of the native discover/glint cue.", new AcceptableValueRange<float>(0.5f, 6f)));

            // 09. Multi-Ghost Chaos
            SeanceEnabled = cfg.Bind("09. Multi-Ghost Chaos", "SeanceEnabled", true, "Enable Séance Combo force multiplier when 2+ ghosts hit the same prop or door simultaneously.");
            // Example at the default window of 1.2 s: two interactions 1.0 s apart combine into a
            // combo, while two interactions 1.5 s apart do not.
            SeanceWindowSeconds = cfg.Bind("09. Multi-Ghost Chaos", "SeanceWindowSeconds", 1.2f, new ConfigDescription("Time window (seconds) within which two ghost interactions combine into a Séance Combo.", new AcceptableValueRange<float>(0.3f, 3f)));
            // The floor of 1.2 means a combo can never leave the force unchanged or weaken it.
            SeanceForceMultiplier = cfg.Bind("09. Multi-Ghost Chaos", "SeanceForceMultiplier", 2.1f, new ConfigDescription("Force multiplier applied on a successful Séance Combo.", new AcceptableValueRange<float>(1.2f, 4f)));

            // The betting entries share the "09. Multi-Ghost Chaos" section instead of having a
            // section of their own.
            BettingEnabled = cfg.Bind("09. Multi-Ghost Chaos", "BettingEnabled", true, "Allow dead players to place harmless /bet <player> wagers on who takes damage next (winning resets all ability cooldowns).");
            // Stored as free text with no validation; the default matches the command named in the
            // BettingEnabled description.
            BetCommandPrefix = cfg.Bind("09. Multi-Ghost Chaos", "BetCommandPrefix", "/bet", "Chat command prefix for the Poltergeist Betting Pool.");
            // The minimum is 3 s, so bets can never be placed back to back.
            BetCooldownSeconds = cfg.Bind("09. Multi-Ghost Chaos", "BetCooldownSeconds", 10f, new ConfigDescription("Cooldown (seconds) between placing new bets.", new AcceptableValueRange<float>(3f, 60f)));

            // 10. Compatibility
            EnableVoiceHooks = cfg.Bind("10. Compatibility", "EnableVoiceHooks", true, "Enable PlayerVoiceChat patches for Monster Voice Hijack. Disable if conflicting with other voice mods.");
            EnableTtsHooks = cfg.Bind("10. Compatibility", "EnableTtsHooks", true, "Enable ChatManager hooks for dead-chat /bet commands. Disable if conflicting with dead-chat/TTS mods.");
        }
    }
}

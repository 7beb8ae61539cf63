/*
 * Bootstraps the mod under BepInEx: Awake loads config, applies all Harmony patches in the
 * assembly and creates a hidden persistent object holding PoltergeistRuntime. The runtime builds
 * the network bus, shared ectoplasm, tether and ghost state, then each ability group with its bus
 * handlers. It drives them from Update, FixedUpdate and OnGUI, resets them when the game leaves
 * Outro, and unregisters the handlers on destroy.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using PoltergeistProtocol.Abilities;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using UnityEngine;
using PoltergeistProtocol.UI;

namespace PoltergeistProtocol;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.poltergeistprotocol.repo";
    public const string PluginName = "PoltergeistProtocol";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Static handles are set in Awake and read by the patches and the runtime; Runtime stays null
    /// when the mod is disabled.
    /// </summary>
    internal static Plugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }
    internal static Config.PoltergeistConfig ConfigSettings { get; private set; }
    internal static Harmony HarmonyInstance { get; private set; }
    internal static PoltergeistRuntime Runtime { get; private set; }

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        ConfigSettings = new Config.PoltergeistConfig(Config);

        // When the mod is disabled, no patches are applied and no runtime is created, so the
        // null-conditional runtime access in the patch classes finds nothing.
        if (!ConfigSettings.ModEnabled.Value)
        {
            Log.LogInfo($"{PluginName} v{PluginVersion} is disabled in config.");
            return;
        }

        // The Harmony id is the plugin GUID, so UnpatchAll(PluginGuid) in OnDestroy removes only
        // this plugin's patches.
        HarmonyInstance = new Harmony(PluginGuid);
        HarmonyInstance.PatchAll(typeof(Plugin).Assembly);

        var root = new GameObject("PoltergeistProtocol_Runtime");
        // The runtime object survives scene loads, is hidden from the hierarchy and is not saved
        // with scenes.
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.hideFlags = HideFlags.HideAndDontSave;
        Runtime = root.AddComponent<PoltergeistRuntime>();

        Log.LogInfo($"{PluginName} v{PluginVersion} initialized (All 21 abilities ready).");
    }

    private void OnDestroy()
    {
        // Destroying the runtime object runs its OnDestroy, which unregisters the network handlers
        // before the patches are removed.
        if (Runtime != null)
        {
            UnityEngine.Object.Destroy(Runtime.gameObject);
            Runtime = null;
        }

        HarmonyInstance?.UnpatchAll(PluginGuid);
        HarmonyInstance = null;
    }
}

internal sealed class PoltergeistRuntime : MonoBehaviour
{
    internal PoltergeistNetworkBus NetworkBus { get; private set; }
    internal GuardrailRegistry Guardrails { get; private set; }
    internal EctoplasmManager Ectoplasm { get; private set; }
    internal TetherAnchorManager TetherAnchor { get; private set; }
    internal GhostStateController GhostState { get; private set; }
    internal PhysicsAbilities Physics { get; private set; }
    internal ComedyVoiceAbilities ComedyVoice { get; private set; }
    internal MonsterAbilities Monsters { get; private set; }
    internal SupportAbilities Support { get; private set; }
    internal MultiGhostAbilities MultiGhost { get; private set; }
    internal AbilityRouter Abilities { get; private set; }
    internal MinimalGhostHud Hud { get; private set; }
    private GameDirector.gameState _lastGameState;

    private void Awake()
    {
        // The bus is registered first because each ability group after it registers its network
        // handlers on it.
        NetworkBus = new PoltergeistNetworkBus();
        NetworkBus.Register();

        Guardrails = new GuardrailRegistry();
        Ectoplasm = new EctoplasmManager();
        TetherAnchor = new TetherAnchorManager();
        // GhostState holds the same ectoplasm and tether objects that the router, MultiGhost, HUD
        // and spectate patches also use.
        GhostState = new GhostStateController(Ectoplasm, TetherAnchor);

        Physics = new PhysicsAbilities(Guardrails, NetworkBus);
        Physics.RegisterNetworkHandlers(NetworkBus);

        ComedyVoice = new ComedyVoiceAbilities(Guardrails, NetworkBus);
        ComedyVoice.RegisterNetworkHandlers(NetworkBus);

        Monsters = new MonsterAbilities(Guardrails, NetworkBus);
        Monsters.RegisterNetworkHandlers(NetworkBus);

        Support = new SupportAbilities(Guardrails);
        Support.RegisterNetworkHandlers(NetworkBus);

        MultiGhost = new MultiGhostAbilities(NetworkBus, Ectoplasm, GhostState);
        MultiGhost.RegisterNetworkHandlers(NetworkBus);

        Abilities = new AbilityRouter(GhostState, Ectoplasm, NetworkBus, ComedyVoice);
        Hud = new MinimalGhostHud();
    }

    private void Update()
    {
        // This is checked each frame, so turning ModEnabled off at runtime pauses all ticking
        // without destroying anything.
        if (Plugin.ConfigSettings == null || !Plugin.ConfigSettings.ModEnabled.Value)
        {
            return;
        }

        var director = GameDirector.instance;
        // With no GameDirector the state counts as Load. A round reset fires once, on the first
        // frame after leaving Outro (for example Outro then Load), because _lastGameState is
        // updated right after the check.
        var stateNow = director != null ? director.currentState : GameDirector.gameState.Load;
        if (stateNow != _lastGameState)
        {
            if (_lastGameState == GameDirector.gameState.Outro && stateNow != GameDirector.gameState.Outro)
            {
                ResetRoundState();
            }

            _lastGameState = stateNow;
        }

        // Ghost state ticks on unscaled time, so it keeps running when Time.timeScale changes; the
        // ability groups use scaled time, and the router ticks last, after them.
        float dtUnscaled = Time.unscaledDeltaTime;
        float dtScaled = Time.deltaTime;

        GhostState?.Tick(dtUnscaled);
        ComedyVoice?.UpdateTick(dtScaled);
        Monsters?.UpdateTick(dtScaled);
        Support?.UpdateTick(dtScaled);
        Abilities?.Tick();
    }

    private void FixedUpdate()
    {
        if (Plugin.ConfigSettings == null || !Plugin.ConfigSettings.ModEnabled.Value)
        {
            return;
        }

        // Physics-side work runs at the fixed step; Support and MultiGhost have no fixed tick.
        float dtFixed = Time.fixedDeltaTime;
        Physics?.FixedUpdateTick(dtFixed);
        ComedyVoice?.FixedUpdateTick(dtFixed);
        Monsters?.FixedUpdateTick(dtFixed);
    }

    private void OnGUI()
    {
        if (Plugin.ConfigSettings == null || !Plugin.ConfigSettings.ModEnabled.Value)
        {
            return;
        }

        Hud?.Draw(GhostState, Ectoplasm, Abilities, MultiGhost);
    }

    /// <summary>
    /// Clears per-round state across every subsystem, while the network handlers stay registered.
    /// </summary>
    private void ResetRoundState()
    {
        GhostState?.Reset();
        TetherAnchor?.Reset();
        Ectoplasm?.Reset();
        Guardrails?.Reset();
        Physics?.Reset();
        ComedyVoice?.Reset();
        Monsters?.Reset();
        Support?.Reset();
        MultiGhost?.Reset();
    }

    private void OnDestroy()
    {
        // Handlers are removed from the bus before the bus itself unregisters.
        if (NetworkBus != null)
        {
            Physics?.UnregisterNetworkHandlers(NetworkBus);
            ComedyVoice?.UnregisterNetworkHandlers(NetworkBus);
            Monsters?.UnregisterNetworkHandlers(NetworkBus);
            Support?.UnregisterNetworkHandlers(NetworkBus);
            MultiGhost?.UnregisterNetworkHandlers(NetworkBus);
            NetworkBus.Unregister();
        }
    }
}

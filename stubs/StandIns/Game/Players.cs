// Stand-in for the game's own player-side classes: the director, players and their health,
// death heads, voice chat and TTS, the spectate camera, chat, sounds and SemiFunc. Each does the
// plain work its name says. Methods that a Harmony patch targets are never inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public sealed class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, tool }

    /// <summary>Set by the start program when the session is switched to multiplayer.</summary>
    public static bool MultiplayerSession;

    public static bool IsMultiplayer() => MultiplayerSession;

    public static bool IsSpectating() => SpectateCamera.instance != null;

    public static bool NoTextInputsActive() => ChatManager.instance == null || !ChatManager.instance.chatActive;

    public static string PlayerGetName(PlayerAvatar player) => player != null ? player.playerName : string.Empty;

    /// <summary>Every monster within range that can investigate goes to look at the position.</summary>
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly)
    {
        var director = EnemyDirector.instance;
        if (director == null) return;
        foreach (var parent in director.enemiesSpawned)
        {
            var enemy = parent != null ? parent.Enemy : null;
            if (enemy == null || !enemy.HasStateInvestigate) continue;
            if ((enemy.transform.position - position).magnitude <= range) enemy.StateInvestigate.Set(position, pathfindOnly);
        }
    }
}

/// <summary>A named game sound; playing it is recorded in the level's sound log.</summary>
public sealed class Sound
{
    public AudioClip[] Sounds;

    public Sound(string name) => Sounds = new[] { new AudioClip { name = name } };

    /// <summary>
    /// Playing only records the first clip's name, the position and the volume multiplier in the
    /// sound log, and ignores the falloff and offscreen multipliers, whereas the game's Sound plays
    /// its clip as audio.
    /// </summary>
    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        StandIn.SoundLog.Record(Sounds[0].name, position, volumeMultiplier);
    }
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public bool isLocal;
    public bool deadSet;
    public bool isDisabled;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVoiceChat voiceChat;
    public PlayerDeathHead playerDeathHead;
    public int voiceChatOwnerActorNumber;
    public Sound landSound = new Sound("player land");
    public int flashlightFlickers;

    public void FlashlightFlicker(float multiplier) => flashlightFlickers++;

    /// <summary>The body is disabled and a severed head drops where it stood; the local player starts spectating.</summary>
    public void PlayerDeath()
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        var headObject = new GameObject(playerName + "Head");
        headObject.transform.position = transform.position + Vector3.up * 0.2f;
        headObject.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        headObject.AddComponent<Rigidbody>().mass = 0.6f;
        headObject.AddComponent<PhotonView>().OwnerActorNr = voiceChatOwnerActorNumber;
        headObject.AddComponent<PhysGrabObjectImpactDetector>();
        var grab = headObject.AddComponent<PhysGrabObject>();
        playerDeathHead = headObject.AddComponent<PlayerDeathHead>();
        playerDeathHead.playerAvatar = this;
        playerDeathHead.physGrabObject = grab;
        if (voiceChat != null) voiceChat.ToggleMixer(true);
        if (isLocal) new GameObject("Spectate Camera").AddComponent<SpectateCamera>();
    }
}

public sealed class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public bool godMode;
    public float invincibleTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || godMode || invincibleTimer > 0f || playerAvatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect)
    {
        health = healthNew;
    }
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float speedMultiplier = 1f;
    private float _speedOverrideTimer;

    private void Awake() => instance = this;

    public void OverrideSpeed(float speedMulti, float time, float lerpSpeed)
    {
        speedMultiplier = speedMulti;
        _speedOverrideTimer = time;
    }

    /// <summary>Sprinting (shift held) while alive drains stamina; a speed override runs out.</summary>
    private void Update()
    {
        if (UnityEngine.InputSystem.Keyboard.current.leftShiftKey.isPressed && !PlayerAvatar.instance.deadSet)
            EnergyCurrent = Mathf.Max(0f, EnergyCurrent - 10f * Time.deltaTime);
        if (_speedOverrideTimer <= 0f) return;
        _speedOverrideTimer -= Time.deltaTime;
        if (_speedOverrideTimer <= 0f) speedMultiplier = 1f;
    }
}

public sealed class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    public Light eyeFlashLight;
    public Color eyeFlashPositiveColor = new Color(0.3f, 1f, 0.4f);
    public Color eyeFlashNegativeColor = new Color(1f, 0.25f, 0.2f);
    public float eyeFlashLightIntensity = 2f;
    public Sound eyeFlashPositiveSound = new Sound("head eye flash positive");
    public Sound eyeFlashNegativeSound = new Sound("head eye flash negative");
    public Sound spectatedJumpShortSound = new Sound("head jump");

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        var lightObject = new GameObject("Head Eye Light");
        lightObject.transform.SetParent(transform, false);
        eyeFlashLight = lightObject.AddComponent<Light>();
        eyeFlashLight.intensity = 0f;
    }

    private void FlashEyeRPC(int positive)
    {
        eyeFlashLight.color = positive != 0 ? eyeFlashPositiveColor : eyeFlashNegativeColor;
        eyeFlashLight.intensity = eyeFlashLightIntensity;
    }

    /// <summary>An eye flash fades out over about a second.</summary>
    private void Update()
    {
        if (eyeFlashLight != null) eyeFlashLight.intensity = Mathf.Max(0f, eyeFlashLight.intensity - 2f * Time.deltaTime);
    }
}

public sealed class TTSVoice : MonoBehaviour
{
    public string lastSpoken;

    /// <summary>
    /// Speaking here only stores the text and logs it as a sound, ignoring the crouch and voice
    /// arguments, whereas the game's TTS voice turns the text into spoken audio.
    /// </summary>
    public void TTSSpeakNow(string text, bool crouch, string voice)
    {
        lastSpoken = text;
        StandIn.SoundLog.Record($"TTS \"{text}\"", transform.position, 1f);
    }
}

/// <summary>Routes a player's microphone and TTS through mixer groups, with timed overrides.</summary>
public sealed class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public AudioSource ttsAudioSource;
    public TTSVoice ttsVoice;
    public AudioMixerGroup mixerMicrophoneSound = new AudioMixerGroup("Microphone");
    public AudioMixerGroup mixerMicrophoneSoundDistorted = new AudioMixerGroup("Microphone Distorted");
    public AudioMixerGroup mixerMicrophoneSpectate = new AudioMixerGroup("Microphone Spectate");
    public AudioMixerGroup mixerTTSSound = new AudioMixerGroup("TTS");
    public AudioMixerGroup mixerTTSSpectate = new AudioMixerGroup("TTS Spectate");
    public Vector3 overridePosition;
    public float overridePositionTimer;
    public float voiceTargetsAllTimer;
    public float enemyInvestigateDisableTimer;
    public float distortionTimer;
    public float stutterTimer;
    public float muteTimer;

    private void Awake()
    {
        audioSource = gameObject.AddComponent<AudioSource>();
        ttsAudioSource = gameObject.AddComponent<AudioSource>();
        ttsVoice = gameObject.AddComponent<TTSVoice>();
        audioSource.outputAudioMixerGroup = mixerMicrophoneSound;
        ttsAudioSource.outputAudioMixerGroup = mixerTTSSound;
    }

    /// <summary>A dead player's voice goes to the spectators' groups, a living one's to the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleMixer(bool spectate)
    {
        audioSource.outputAudioMixerGroup = spectate ? mixerMicrophoneSpectate : mixerMicrophoneSound;
        ttsAudioSource.outputAudioMixerGroup = spectate ? mixerTTSSpectate : mixerTTSSound;
    }

    public void OverridePositionActivate(Vector3 position, float time)
    {
        overridePosition = position;
        overridePositionTimer = time;
    }

    public void VoiceTargetsAll(float time) => voiceTargetsAllTimer = time;
    public void OverrideDisableEnemyInvestigate(float time) => enemyInvestigateDisableTimer = time;
    public void OverrideVoiceDistortion(float time) => distortionTimer = time;
    public void OverrideVolumeStutter(float time) => stutterTimer = time;
    public void OverrideVolumeMute(float time) => muteTimer = time;

    /// <summary>The voice is heard from the override position while it lasts, else from the player.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        overridePositionTimer -= dt;
        voiceTargetsAllTimer -= dt;
        enemyInvestigateDisableTimer -= dt;
        distortionTimer -= dt;
        stutterTimer -= dt;
        muteTimer -= dt;
        Transform body = playerAvatar != null && playerAvatar.deadSet && playerAvatar.playerDeathHead != null ? playerAvatar.playerDeathHead.transform : playerAvatar?.transform;
        transform.position = overridePositionTimer > 0f ? overridePosition : body != null ? body.position : transform.position;
    }
}

/// <summary>Follows a living teammate (Normal) or looks out from the severed head (Head).</summary>
public sealed class SpectateCamera : MonoBehaviour
{
    public enum State { Normal, Head, Spectate }

    public static SpectateCamera instance;
    public State currentState = State.Normal;
    public PlayerAvatar player;
    public Camera MainCamera;
    public Transform normalTransformDistance;

    private void Awake()
    {
        instance = this;
        var cameraObject = new GameObject("Main Camera");
        cameraObject.transform.SetParent(transform, false);
        MainCamera = cameraObject.AddComponent<Camera>();
        normalTransformDistance = new GameObject("Normal Distance").transform;
        normalTransformDistance.SetParent(transform, false);
        PlayerSwitch(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (currentState == State.Normal) StateNormal();
        else if (currentState == State.Head) StateHead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateNormal()
    {
        if (player == null) return;
        Vector3 target = player.transform.position + Vector3.up * 1.5f;
        Vector3 eye = target - player.transform.forward * 3f + Vector3.up * 0.5f;
        LookFrom(eye, target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateHead()
    {
        var head = PlayerAvatar.instance != null ? PlayerAvatar.instance.playerDeathHead : null;
        if (head == null) return;
        LookFrom(head.transform.position + Vector3.up * 0.2f, head.transform.position + head.transform.forward * 2f + Vector3.up * 0.2f);
    }

    private void LookFrom(Vector3 eye, Vector3 target)
    {
        Vector3 d = target - eye;
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(d.y, Mathf.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg;
        var rotation = Quaternion.Euler(pitch, yaw, 0f);
        transform.SetPositionAndRotation(eye, rotation);
        MainCamera.transform.SetPositionAndRotation(eye, rotation);
        normalTransformDistance.SetPositionAndRotation(eye, rotation);
    }

    /// <summary>Moves on to the next living player after the current one, wrapping around.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSwitch(bool _next)
    {
        var living = GameDirector.instance.PlayerList.Where(p => p != null && !p.deadSet).ToList();
        if (living.Count == 0) return;
        int at = living.IndexOf(player);
        player = at < 0 ? living[0] : living[(at + (_next ? 1 : living.Count - 1)) % living.Count];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopSpectate()
    {
        instance = null;
        Destroy(gameObject);
    }
}

/// <summary>Posts the typed message to the chat log unless a patch takes it.</summary>
public sealed class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public string chatMessage = string.Empty;
    public bool chatActive;
    public List<string> chatHistory = new List<string>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageSend(bool _possessed = false)
    {
        if (string.IsNullOrWhiteSpace(chatMessage)) return;
        string sender = PlayerAvatar.instance != null ? PlayerAvatar.instance.playerName : "Player";
        chatHistory.Add(sender + ": " + chatMessage);
        ChatReset();
    }

    public void ChatReset() => chatMessage = string.Empty;
}

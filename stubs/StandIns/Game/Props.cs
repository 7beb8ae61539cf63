// Stand-in for the game's grabbable objects: the grab object and its impact detector, doors on
// hinges, the cart, items (battery, medkit, toggle), the discover cue, room lights and level
// ambience. Each does the plain work its name says. Methods that a Harmony patch targets are never
// inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>A player's grabber; it sits in an object's playerGrabbing list while it holds that object.</summary>
public sealed class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public sealed class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public bool isPlayer;
    public bool isEnemy;
    public bool isCart;
    public bool isValuable;
    public bool hasHinge;
    public bool dead;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public float indestructibleTimer;
    public float breakEffectsTimer;
    private float _baseDrag;
    private float _baseAngularDrag;
    private float _dragTimer;
    private float _angularDragTimer;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (impactDetector != null) impactDetector.physGrabObject = this;
        _baseDrag = rb.linearDamping;
        _baseAngularDrag = rb.angularDamping;
    }

    public void OverrideIndestructible(float time) => indestructibleTimer = time;
    public void OverrideBreakEffects(float time) => breakEffectsTimer = time;

    public void OverrideDrag(float value, float time)
    {
        rb.linearDamping = value;
        _dragTimer = time;
    }

    public void OverrideAngularDrag(float value, float time)
    {
        rb.angularDamping = value;
        _angularDragTimer = time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player) => playerGrabbing.Remove(player);

    /// <summary>A held object (not a cart) follows its holder; overrides run out and drag returns to normal.</summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        indestructibleTimer -= dt;
        breakEffectsTimer -= dt;
        if (_dragTimer > 0f && (_dragTimer -= dt) <= 0f) rb.linearDamping = _baseDrag;
        if (_angularDragTimer > 0f && (_angularDragTimer -= dt) <= 0f) rb.angularDamping = _baseAngularDrag;
        // In this stub, a held object that is not a cart is placed 0.8 units ahead of its first
        // holder and 1.2 units up on every physics step, and its velocity is set to zero. The
        // game's grab is physics-based and moves a held object toward the grab point with forces
        // instead.
        if (playerGrabbing.Count > 0 && playerGrabbing[0] != null && !isCart)
        {
            Transform holder = playerGrabbing[0].transform;
            rb.position = holder.position + holder.forward * 0.8f + Vector3.up * 1.2f;
            rb.linearVelocity = Vector3.zero;
        }
    }
}

public sealed class ImpactAudio
{
    public Sound impactLight = new Sound("impact light");
    public Sound breakSound = new Sound("break");
}

/// <summary>Turns landings into light impacts, and hard ones into breaks.</summary>
public sealed class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ImpactAudio impactAudio = new ImpactAudio();
    public float impactDisabledTimer;
    public float enemyInvestigateDisabledTimer;
    public int breaks;

    private void Awake() => Rigidbody.Landed += OnLanded;

    private void OnDestroy() => Rigidbody.Landed -= OnLanded;

    private void OnLanded(Rigidbody body, float speed)
    {
        if (physGrabObject == null || body != physGrabObject.rb || impactDisabledTimer > 0f) return;
        if (speed > 6f) Break(speed * 10f, body.position, 1, false);
        else if (speed > 1.5f) ImpactLight(speed, body.position);
    }

    public void ImpactDisable(float time) => impactDisabledTimer = time;

    public void OverrideEnemyInvestigateDisable(float time) => enemyInvestigateDisabledTimer = time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactLight(float force, Vector3 contactPoint)
    {
        impactAudio.impactLight.Play(contactPoint, 0.5f, 1f, 1f, 1f);
        if (enemyInvestigateDisabledTimer <= 0f) SemiFunc.EnemyInvestigate(contactPoint, 5f, false);
    }

    /// <summary>A break damages the object for good: it is marked dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel, bool _forceBreak)
    {
        breaks++;
        physGrabObject.dead = true;
        impactAudio.breakSound.Play(contactPoint, 1f, 1f, 1f, 1f);
    }

    private void FixedUpdate()
    {
        impactDisabledTimer -= Time.fixedDeltaTime;
        enemyInvestigateDisabledTimer -= Time.fixedDeltaTime;
    }
}

public sealed class HingeAudio
{
    public Sound Open = new Sound("door open");
    public Sound Close = new Sound("door close");
}

/// <summary>A door that swings about its hinge between closed (0°) and fully open (100°).</summary>
public sealed class PhysGrabHinge : MonoBehaviour
{
    public PhotonView photon;
    public PhysGrabObject physGrabObject;
    public HingeAudio hingeAudio = new HingeAudio();
    public bool broken;
    public bool closed = true;
    private Vector3 _pin;
    private Quaternion _closedRotation;

    private void Awake()
    {
        photon = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        physGrabObject.hasHinge = true;
        _pin = transform.position;
        _closedRotation = transform.rotation;
    }

    public float OpenAngle
    {
        get
        {
            (Quaternion.Inverse(_closedRotation) * transform.rotation).ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            return axis.y < 0f ? -angle : angle;
        }
    }

    public void OpenImpulse()
    {
        closed = false;
        physGrabObject.rb.angularVelocity = Vector3.up * 4f;
        hingeAudio.Open.Play(transform.position, 1f, 1f, 1f, 1f);
    }

    public void CloseImpulse(bool heavy, bool playSound)
    {
        closed = true;
        physGrabObject.rb.angularVelocity = Vector3.zero;
        transform.rotation = _closedRotation;
        if (playSound) hingeAudio.Close.Play(transform.position, heavy ? 1f : 0.6f, 1f, 1f, 1f);
    }

    /// <summary>The hinge pins the door in place and only lets it turn about its upright axis.</summary>
    private void FixedUpdate()
    {
        var rb = physGrabObject.rb;
        rb.position = _pin;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = new Vector3(0f, rb.angularVelocity.y, 0f);
        float angle = OpenAngle;
        if (angle < 0f || angle > 100f)
        {
            transform.rotation = _closedRotation * Quaternion.AngleAxis(Mathf.Clamp(angle, 0f, 100f), Vector3.up);
            rb.angularVelocity = Vector3.zero;
        }

        closed = OpenAngle < 3f;
    }
}

public sealed class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Dragged, Handled }

    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public State currentState = State.Locked;
    public bool cartBeingPulled;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public Sound soundLocked = new Sound("cart locked");
    public Sound soundHandled = new Sound("cart handled");

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        physGrabObject.isCart = true;
        rb = physGrabObject.rb;
    }

    public void StateSwitch(State state) => currentState = state;

    /// <summary>Items in the cart ride along with it.</summary>
    private void FixedUpdate()
    {
        foreach (var item in itemsInCart)
        {
            if (item == null || item.rb == null || item.playerGrabbing.Count > 0) continue;
            item.rb.position = rb.position + Vector3.up * 0.6f;
            item.rb.linearVelocity = rb.linearVelocity;
        }
    }
}

public sealed class ItemBattery : MonoBehaviour
{
    public PhotonView photonView;
    public bool isUnchargable;
    public float batteryLife = 100f;
    public int batteryBars = 6;
    public int currentBars = 6;
    public float showTimer;

    private void Awake() => photonView = GetComponent<PhotonView>();

    public void ReceiveCharge(float amount)
    {
        batteryLife = Mathf.Min(100f, batteryLife + amount);
        currentBars = Mathf.CeilToInt(batteryLife / 100f * batteryBars);
    }

    public void BatteryFullPercentChange(int batteryLifeInt, bool chargeChange, bool inModule)
    {
        batteryLife = batteryLifeInt;
        currentBars = Mathf.CeilToInt(batteryLife / 100f * batteryBars);
    }

    public void OverrideBatteryShow(float time) => showTimer = time;
}

/// <summary>
/// This health pack has no members in this stub. The game's health pack carries its own item
/// behaviour, which includes healing.
/// </summary>
public sealed class ItemHealthPack : MonoBehaviour
{
}

public sealed class ItemAttributes : MonoBehaviour
{
    public SemiFunc.itemType itemType;
}

public sealed class ItemToggle : MonoBehaviour
{
    public bool disabled;
    public bool toggleState;

    public void ToggleItem(bool toggle, int player) => toggleState = toggle;
}

/// <summary>The discover cue over an object; it goes away after a while.</summary>
public sealed class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover, Reminder, Bad }

    public State state;
    public PhysGrabObject target;
    public float timer = 2f;

    private void Update()
    {
        if ((timer -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }
}

public sealed class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;

    private void Awake() => instance = this;

    public void New(PhysGrabObject _target, ValuableDiscoverGraphic.State _state, Transform _follow)
    {
        var graphic = new GameObject("Discover " + _target.name).AddComponent<ValuableDiscoverGraphic>();
        graphic.state = _state;
        graphic.target = _target;
    }
}

public sealed class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity = 1f;
    public bool turnedOff;

    private void Awake()
    {
        lightComponent = GetComponent<Light>();
        originalIntensity = lightComponent.intensity;
    }

    public void SetIntensity(float value) => lightComponent.intensity = value;
}

/// <summary>A lamp that flickers on its own for a burst, then returns to its intensity.</summary>
public sealed class FlickeringLight : MonoBehaviour
{
    public Light lightComponent;
    public float burstTimer;
    private float _intensity;

    private void Awake()
    {
        lightComponent = GetComponent<Light>();
        _intensity = lightComponent.intensity;
    }

    public void BurstStart(float time, int pattern) => burstTimer = time;

    private void Update()
    {
        if (burstTimer <= 0f) return;
        burstTimer -= Time.deltaTime;
        lightComponent.intensity = burstTimer > 0f ? _intensity * Random.Range(0.1f, 1f) : _intensity;
    }
}

public sealed class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public List<PropLight> propLights = new List<PropLight>();
    public List<FlickeringLight> flickeringLights = new List<FlickeringLight>();
    public Sound lampFlickerSound = new Sound("lamp flicker");

    private void Awake() => instance = this;
}

public sealed class LevelAmbienceBreaker
{
    public AudioClip sound;
    public float volume = 0.6f;
}

public sealed class LevelAmbience
{
    public List<LevelAmbienceBreaker> breakers = new List<LevelAmbienceBreaker>();
}

public sealed class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public List<LevelAmbience> levelAmbiences = new List<LevelAmbience>();
    public AudioMixerGroup SoundMasterGroup = new AudioMixerGroup("Sound Master");

    private void Awake() => instance = this;
}

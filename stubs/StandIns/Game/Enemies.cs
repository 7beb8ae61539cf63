// Stand-in for the game's monsters: the enemy and its parent, rigidbody, navigation agent and
// investigate and stun states, and the director's list of spawned enemies. A monster walks to its
// destination, chases a player or goes to investigate a point at its agent's speed.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
}

public sealed class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned = true;
    public Enemy Enemy;
}

public sealed class EnemyGnome : MonoBehaviour
{
}

public sealed class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Enemy enemy;
    public float followPositionDisabledTimer;

    public void DisableFollowPosition(float time, float resetSpeed) => followPositionDisabledTimer = time;
}

public sealed class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3f;
    public float DefaultAcceleration = 8f;
    public float Speed = 3f;
    private float _overrideTimer;

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        Speed = speed;
        _overrideTimer = time;
    }

    private void Update()
    {
        if (_overrideTimer > 0f && (_overrideTimer -= Time.deltaTime) <= 0f) Speed = DefaultSpeed;
    }
}

public sealed class EnemyStateInvestigate : MonoBehaviour
{
    public bool active;
    public Vector3 onInvestigateTriggeredPosition;

    public void Set(Vector3 position, bool pathfindOnly)
    {
        active = true;
        onInvestigateTriggeredPosition = position;
    }
}

public sealed class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    public void Set(float time) => stunTimer = time;
}

public sealed class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public PhotonView PhotonView;
    public Transform CenterTransform;
    public EnemyType Type = EnemyType.Medium;
    public bool HasRigidbody;
    public EnemyRigidbody Rigidbody;
    public bool HasNavMeshAgent;
    public EnemyNavMeshAgent NavMeshAgent;
    public bool HasStateInvestigate;
    public EnemyStateInvestigate StateInvestigate;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;
    public PlayerAvatar chaseTarget;
    public float chaseDisabledTimer;
    public Vector3? destination;

    public void DisableChase(float time)
    {
        chaseTarget = null;
        chaseDisabledTimer = time;
    }

    /// <summary>Stunned or thrown, a monster does not walk; otherwise chase, then investigate, then its own destination.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        chaseDisabledTimer -= dt;
        bool stunned = HasStateStunned && (StateStunned.stunTimer -= dt) > 0f;
        bool thrown = HasRigidbody && (Rigidbody.followPositionDisabledTimer -= dt) > 0f;
        if (stunned || thrown) return;

        bool chasing = chaseTarget != null && chaseDisabledTimer <= 0f;
        bool investigating = !chasing && HasStateInvestigate && StateInvestigate.active;
        Vector3? goal = chasing ? chaseTarget.transform.position : investigating ? StateInvestigate.onInvestigateTriggeredPosition : destination;
        if (goal == null || !HasNavMeshAgent) return;
        Vector3 flatGoal = new Vector3(goal.Value.x, transform.position.y, goal.Value.z);
        transform.position = Vector3.MoveTowards(transform.position, flatGoal, NavMeshAgent.Speed * dt);
        if (!chasing && (transform.position - flatGoal).sqrMagnitude < 0.01f)
        {
            if (investigating) StateInvestigate.active = false;
            else destination = null;
        }
    }
}

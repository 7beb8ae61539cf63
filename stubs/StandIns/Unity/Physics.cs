// Stand-in for the Unity engine's physics, lights, cameras and audio objects. Colliders are
// axis-aligned boxes; rigidbodies integrate forces, gravity and drag each fixed step and rest on
// the floor (y = 0). Only what src/ and the start program use.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum LightType { Spot, Directional, Point }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>Slab test of a ray against this box grown by radius; false when the ray starts inside.</summary>
        internal bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // The box here ignores the transform's rotation and scale, so it stays axis-aligned
            // and sized by size alone; Unity's BoxCollider turns and scales with its object.
            Vector3 c = transform.position + center;
            Vector3 half = size * 0.5f + Vector3.one * radius;
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { dir.x, dir.y, dir.z };
            float[] lo = { c.x - half.x, c.y - half.y, c.z - half.z };
            float[] hi = { c.x + half.x, c.y + half.y, c.z + half.z };
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = 0;
            float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }

                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = d[i] > 0f ? -1f : 1f; }
                tMax = Mathf.Min(tMax, far);
            }

            if (tMin > tMax || tMin < 0f || tMin > maxDistance) return false;
            var normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            hit = new RaycastHit { collider = this, distance = tMin, normal = normal, point = origin + dir * tMin - normal * radius };
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Fixed here, while in Unity Physics.gravity can also be set.
        /// </summary>
        public static Vector3 gravity => new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// layerMask is ignored by all three casts here and every box is tested; Unity skips
        /// colliders on layers outside the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = CastAll(origin, radius, direction, maxDistance, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = CastAll(origin, radius, direction, maxDistance, queryTriggerInteraction);
            int n = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        private static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (var box in StandIn.UnityLoop.FindAll<BoxCollider>())
            {
                if (box.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                if (box.Cast(origin, dir, radius, maxDistance, out var hit)) hits.Add(hit);
            }

            return hits.OrderBy(h => h.distance).ToList();
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Never set true here, so a body never sleeps; Unity puts a body that has come to rest to
        /// sleep.
        /// </summary>
        public bool IsSleeping { get; private set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void WakeUp() => IsSleeping = false;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            linearVelocity += Change(force, mode, mass);
            IsSleeping = false;
        }

        /// <summary>Inertia is taken as the mass, as for a small solid body.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            angularVelocity += Change(torque, mode, mass);
            IsSleeping = false;
        }

        private static Vector3 Change(Vector3 v, ForceMode mode, float mass)
        {
            switch (mode)
            {
                case ForceMode.Force: return v * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return v * Time.fixedDeltaTime;
                case ForceMode.Impulse: return v / mass;
                default: return v;
            }
        }

        /// <summary>One fixed step: gravity, drag, motion, and a landing on the floor.</summary>
        internal void Integrate(float dt)
        {
            if (isKinematic) return;
            Vector3 v = linearVelocity;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + linearDamping * dt);
            Vector3 w = angularVelocity * (1f / (1f + angularDamping * dt));
            Vector3 pos = position + v * dt;

            var box = GetComponent<BoxCollider>();
            float bottom = box != null ? box.size.y * 0.5f - box.center.y : 0f;
            float impact = 0f;
            // Only the floor at y = 0 stops a body here; it never collides with colliders or other
            // bodies as it would in Unity.
            if (useGravity && pos.y - bottom < 0f)
            {
                impact = -v.y;
                pos.y = bottom;
                float friction = Mathf.Max(0f, 1f - 4f * dt);
                v = new Vector3(v.x * friction, 0f, v.z * friction);
                w *= friction;
            }

            linearVelocity = v;
            angularVelocity = w;
            position = pos;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-4f) rotation = Quaternion.AngleAxis(angle, w) * rotation;
            if (impact > 0f) Landed?.Invoke(this, impact);
        }

        /// <summary>Raised with the downward speed a body had when it hit the floor.</summary>
        public static event System.Action<Rigidbody, float> Landed;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Stays true after Play here; in Unity it turns false when a non-looping clip finishes.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            // No sound is played here; the call is only logged.
            StandIn.SoundLog.Record(clip != null ? clip.name : name, transform.position, volume);
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) { this.name = name; }
    }
}

namespace StandIn
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Every sound the level plays, newest last, for the start program's state print.</summary>
    public static class SoundLog
    {
        public static readonly List<string> Played = new List<string>();

        public static void Record(string sound, Vector3 at, float volume) =>
            Played.Add($"{Time.time:0.00}s {sound} at {at} vol {volume:0.00}");
    }
}

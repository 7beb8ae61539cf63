/*
 * Shows a short-lived, flickering point light on a grabbable object when a glint broadcast arrives
 * over the network bus, and flags that object through the game's valuable-discovery display.
 * HandleNetworkMessage receives messages only after RegisterNetworkHandlers has subscribed it.
 * ExecuteGhostlyGlint checks the arguments, creates the light and records it in a shared list.
 * UpdateTick must run every frame to fade the lights and destroy expired ones, and Reset destroys
 * all lights that remain.
 */
namespace PoltergeistProtocol.Abilities
{
using System.Collections.Generic;
using PoltergeistProtocol;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using Photon.Pun;
using UnityEngine;

    public sealed class SupportAbilities
    {
        private readonly List<GlintPulseEntry> _glints = new List<GlintPulseEntry>();

        public void Reset()
        {
            for (int i = 0; i < _glints.Count; i++)
            {
                if (_glints[i].LightObj != null)
                    Object.Destroy(_glints[i].LightObj);
            }
            _glints.Clear();
        }

        public void RegisterNetworkHandlers(PoltergeistNetworkBus bus)
        {
            bus.OnMessageReceived += HandleNetworkMessage;
        }

        public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus)
        {
            bus.OnMessageReceived -= HandleNetworkMessage;
        }

        public void UpdateTick(float deltaTime)
        {
            float now = Time.time;
            // Walks the list backwards so that RemoveAt does not skip the entry that shifts into
            // the removed slot.
            for (int i = _glints.Count - 1; i >= 0; i--)
            {
                GlintPulseEntry g = _glints[i];
                // Entries whose light or object was already destroyed are dropped along with
                // expired ones.
                if (g.LightObj == null || g.PointLight == null || now >= g.ExpiresAt)
                {
                    if (g.LightObj != null)
                        Object.Destroy(g.LightObj);
                    _glints.RemoveAt(i);
                    continue;
                }
                // Intensity fades linearly from 2.2 to 0 over the lifetime and is scaled by a
                // flicker between 0.1 and 1.0. At mid-life with full flicker it is 0.5 × 2.2 × 1 =
                // 1.1.
                float t = Mathf.InverseLerp(g.StartTime, g.ExpiresAt, now);
                float flick = 0.55f + 0.45f * Mathf.Sin(now * 10f);
                g.PointLight.intensity = (1f - t) * 2.2f * flick;
            }
        }

        private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor)
        {
            if (opCode == PoltergeistOpCode.GhostlyGlintBroadcast)
                ExecuteGhostlyGlint(args);
        }

        private void ExecuteGhostlyGlint(object[] args)
        {
            // Expects args[0] to be a PhotonView ID and args[1] a duration in seconds; malformed
            // messages are ignored.
            if (args.Length < 2 || !(args[0] is int) || !(args[1] is float))
                return;

            PhotonView pv = PhotonView.Find((int)args[0]);
            if (pv == null)
                return;

            PhysGrabObject pgo = pv.GetComponent<PhysGrabObject>();
            if (pgo == null)
                return;

            if (ValuableDiscover.instance != null)
                ValuableDiscover.instance.New(pgo, ValuableDiscoverGraphic.State.Reminder, null);

            GameObject lightObj = new GameObject("Poltergeist_GlintLight");
            // The light is parented with local coordinates so it follows the object, 0.25 units
            // above its origin.
            lightObj.transform.SetParent(pgo.transform, false);
            lightObj.transform.localPosition = Vector3.up * 0.25f;
            Light pl = lightObj.AddComponent<Light>();
            pl.type = LightType.Point;
            pl.color = new Color(0.65f, 0.92f, 1f, 1f);
            pl.range = 3.2f;
            pl.intensity = 2f;

            // The duration is clamped to 0.5–6 seconds, so a requested 10 becomes 6.
            _glints.Add(new GlintPulseEntry
            {
                LightObj = lightObj,
                PointLight = pl,
                StartTime = Time.time,
                ExpiresAt = Time.time + Mathf.Clamp((float)args[1], 0.5f, 6f)
            });
        }

        private sealed class GlintPulseEntry
        {
            public GameObject LightObj;
            public Light PointLight;
            public float StartTime;
            public float ExpiresAt;
        }
    }
}

// The start program's session: builds the level, loads the plug-in through the BepInEx stand-in,
// runs frames and carries out typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Host
{
    public sealed class Session : IDisposable
    {
        public const string Usage =
            "commands: die [player] | tap <key> | hold <key> | release <key> | mouse <dx> <dy> | scroll <dy> | face <object> | approach <object> | wait <seconds> | " +
            "chat <text> | hurt <player> <damage> | healthrpc <player> <health> | grab <player> <object> | drop <player> <object> | hit <object> | break <object> [force] | " +
            "lift <object> <meters> | toss <object> <vx> <vy> <vz> | walk <monster> <x> <z> | chase <monster> <player> | net <actor> <opcode> [args: 5 1.5 true b:1 view:<object> text] | " +
            "multiplayer on|off | game load|main|outro | view normal|head | stopspectate | mixer | hud | state | help | quit";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public List<BaseUnityPlugin> Plugins { get; }

        /// <summary>As BepInEx starts a game: plug-ins from pluginPath, their config files in configPath.</summary>
        public Session(string pluginPath, string configPath)
        {
            UnityLoop.Reset();
            SemiFunc.MultiplayerSession = false;
            PhotonNetwork.Outbox.Clear();
            SoundLog.Played.Clear();
            UnityEngine.Random.InitState(1);
            Paths.PluginPath = pluginPath;
            Paths.ConfigPath = configPath;
            Level.Build();
            Plugins = Chainloader.LoadPlugins();
            UnityLoop.Step();
        }

        public void Dispose() => UnityLoop.Reset();

        public static GameObject Find(string name) =>
            UnityLoop.Find(name) ?? throw new ArgumentException("no object named '" + name + "'");

        /// <summary>Carries out one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return string.Empty;
            try
            {
                return Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), line.Trim());
            }
            catch (Exception e)
            {
                return e.Message + " (type 'help' for the commands)";
            }
        }

        private string Execute(string verb, string[] a, string line)
        {
            switch (verb)
            {
                case "die": Avatar(a.Length > 0 ? a[0] : "You").playerHealth.Hurt(1000, false); Frames(1); break;
                case "tap": Button(a[0]).Press(); Frames(1); Button(a[0]).Release(); break;
                case "hold": Button(a[0]).Press(); break;
                case "release": Button(a[0]).Release(); break;
                case "mouse": Mouse.current.delta.Set(new Vector2(F(a[0]), F(a[1]))); Frames(1); break;
                case "scroll": Mouse.current.scroll.Set(new Vector2(0f, F(a[0]))); Frames(1); break;
                case "face": Face(Center(Find(a[0]))); break;
                case "approach": return Approach(Find(a[0]));
                case "wait": Frames(Mathf.Max(1, (int)Math.Round(F(a[0]) / Time.FrameSeconds))); break;
                case "chat":
                    ChatManager.instance.chatMessage = line.Substring(line.IndexOf(' ') + 1);
                    ChatManager.instance.MessageSend(false);
                    Frames(1);
                    break;
                case "hurt": Avatar(a[0]).playerHealth.Hurt(int.Parse(a[1], Inv), false); Frames(1); break;
                case "healthrpc": Avatar(a[0]).playerHealth.UpdateHealthRPC(int.Parse(a[1], Inv), 100, true); Frames(1); break;
                case "grab": Grab(a[1]).GrabStarted(Find(a[0]).GetComponent<PhysGrabber>()); Frames(1); break;
                case "drop": Grab(a[1]).GrabEnded(Find(a[0]).GetComponent<PhysGrabber>()); Frames(1); break;
                case "hit": Grab(a[0]).impactDetector.ImpactLight(3f, Find(a[0]).transform.position); Frames(1); break;
                case "break" when Find(a[0]).GetComponent<PhysGrabHinge>() is PhysGrabHinge hinge:
                    hinge.broken = true;
                    return a[0] + " broke";
                case "break":
                    Grab(a[0]).impactDetector.Break(100f, Find(a[0]).transform.position, 2, a.Length > 1 && a[1] == "force");
                    Frames(1);
                    return Grab(a[0]).dead ? a[0] + " broke" : a[0] + " did not break";
                case "lift": Find(a[0]).transform.position += Vector3.up * F(a[1]); break;
                case "toss": Find(a[0]).GetComponent<Rigidbody>().linearVelocity = new Vector3(F(a[1]), F(a[2]), F(a[3])); break;
                case "walk": Enemy(a[0]).destination = new Vector3(F(a[1]), 0f, F(a[2])); break;
                case "chase": Enemy(a[0]).chaseTarget = Avatar(a[1]); break;
                case "net": HandIn(int.Parse(a[0], Inv), a[1], a.Skip(2).ToArray()); Frames(1); break;
                case "multiplayer": SemiFunc.MultiplayerSession = OnOff(a[0]); break;
                case "game": GameDirector.instance.currentState = (GameDirector.gameState)Enum.Parse(typeof(GameDirector.gameState), a[0], true); Frames(1); break;
                case "view": SpectateCamera.instance.currentState = (SpectateCamera.State)Enum.Parse(typeof(SpectateCamera.State), a[0], true); Frames(1); break;
                case "stopspectate": SpectateCamera.instance.StopSpectate(); Frames(1); break;
                case "mixer": PlayerAvatar.instance.voiceChat.ToggleMixer(PlayerAvatar.instance.deadSet); Frames(1); break;
                case "hud": return Hud();
                case "state": return State();
                case "help": return Usage;
                default: throw new ArgumentException("unknown command '" + verb + "'");
            }

            return string.Empty;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) UnityLoop.Step();
        }

        /// <summary>The HUD panel's text as the plug-in last drew it, without the rich-text tags it uses.</summary>
        public static string Hud()
        {
            var lines = GUI.Drawn.Where(l => !l.StartsWith("[box")).Select(l => Regex.Replace(l, "</?(b|i|color)(=[^>]*)?>", string.Empty));
            string text = string.Join("\n", lines);
            return text.Length == 0 ? "(no HUD)" : text;
        }

        private static ButtonControl Button(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "mouse0": return Mouse.current.leftButton;
                case "mouse1": return Mouse.current.rightButton;
                case "mouse2": return Mouse.current.middleButton;
            }

            if (!Enum.TryParse(name, true, out Key key) || key == Key.None) throw new ArgumentException("unknown key '" + name + "'");
            return Keyboard.current[key];
        }

        /// <summary>
        /// Turns the ghost toward a point with one frame of mouse motion (0.14° a unit, as the ghost
        /// reads it), then runs one more frame so that what reads the aim sees the new pose.
        /// </summary>
        private static void Face(Vector3 target)
        {
            var cam = SpectateCamera.instance ?? throw new InvalidOperationException("not spectating");
            Vector3 eye = cam.MainCamera.transform.position;
            Vector3 euler = cam.MainCamera.transform.rotation.eulerAngles;
            Vector3 d = target - eye;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(d.y, Mathf.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg;
            float dyaw = Wrap(yaw - euler.y);
            float dpitch = Wrap(pitch - euler.x);
            Mouse.current.delta.Set(new Vector2(dyaw / 0.14f, -dpitch / 0.14f));
            Frames(2);
        }

        /// <summary>Faces the object and floats forward (W held) until within 3 m, for at most 8 seconds.</summary>
        private static string Approach(GameObject go)
        {
            Face(Center(go));
            var w = Keyboard.current[Key.W];
            w.Press();
            for (int i = 0; i < 400 && (Center(go) - SpectateCamera.instance.MainCamera.transform.position).magnitude > 3f; i++) Frames(1);
            w.Release();
            Face(Center(go));
            return $"{(Center(go) - SpectateCamera.instance.MainCamera.transform.position).magnitude:0.0} m from {go.name}";
        }

        private static float Wrap(float degrees)
        {
            degrees %= 360f;
            return degrees > 180f ? degrees - 360f : degrees < -180f ? degrees + 360f : degrees;
        }

        private static Vector3 Center(GameObject go)
        {
            var box = go.GetComponent<BoxCollider>();
            return go.transform.position + (box != null ? box.center : Vector3.zero);
        }

        /// <summary>An event from another actor: the op code by name, then typed arguments.</summary>
        private static void HandIn(int actor, string opName, string[] args)
        {
            var payload = new List<object> { OpCode(opName) };
            foreach (var arg in args)
            {
                if (arg.StartsWith("view:")) payload.Add(Find(arg.Substring(5)).GetComponent<PhotonView>().ViewID);
                else if (arg.StartsWith("b:")) payload.Add(byte.Parse(arg.Substring(2), Inv));
                else if (arg == "true" || arg == "false") payload.Add(arg == "true");
                else if (int.TryParse(arg, NumberStyles.Integer, Inv, out int i)) payload.Add(i);
                else if (float.TryParse(arg, NumberStyles.Float, Inv, out float f)) payload.Add(f);
                else payload.Add(arg.Replace('_', ' '));
            }

            byte code = (byte)ConfiguredEventCode();
            PhotonNetwork.Deliver(new EventData { Code = code, CustomData = payload.ToArray(), Sender = actor });
        }

        /// <summary>The op code's number, read from the plug-in's own enum by name.</summary>
        private static byte OpCode(string name)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(asm => asm.GetType("PoltergeistProtocol.Networking.PoltergeistOpCode")).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("plug-in not loaded");
            return (byte)Enum.Parse(type, name, true);
        }

        /// <summary>The plug-in's PhotonEventCode as its config file holds it.</summary>
        private static int ConfiguredEventCode()
        {
            var plugin = UnityLoop.FindAll<BaseUnityPlugin>().FirstOrDefault() ?? throw new InvalidOperationException("plug-in not loaded");
            var entry = System.IO.File.ReadAllLines(plugin.Config.ConfigFilePath).First(l => l.StartsWith("PhotonEventCode ="));
            return int.Parse(entry.Substring(entry.IndexOf('=') + 1).Trim(), Inv);
        }

        private static PlayerAvatar Avatar(string name) => Find(name).GetComponent<PlayerAvatar>() ?? throw new ArgumentException(name + " is not a player");
        private static PhysGrabObject Grab(string name) => Find(name).GetComponent<PhysGrabObject>() ?? throw new ArgumentException(name + " cannot be grabbed");
        private static Enemy Enemy(string name) => Find(name).GetComponent<Enemy>() ?? throw new ArgumentException(name + " is not a monster");
        private static float F(string s) => float.Parse(s, NumberStyles.Float, Inv);

        private static bool OnOff(string s) => s == "on" ? true : s == "off" ? false : throw new ArgumentException("on or off");

        /// <summary>The level as it stands: players, the ghost's view, props, monsters, lights, voices, chat and sounds.</summary>
        public static string State()
        {
            var sb = new StringBuilder();
            var director = GameDirector.instance;
            sb.AppendLine($"time {Time.time:0.00}s  game {director.currentState}  multiplayer {(SemiFunc.IsMultiplayer() ? "on" : "off")}");
            foreach (var p in director.PlayerList)
            {
                var vc = p.voiceChat;
                sb.AppendLine($"player {p.playerName}: {(p.deadSet ? "dead" : "alive")} health {p.playerHealth.health} at {p.transform.position} flashlight flickers {p.flashlightFlickers}" +
                              $" | voice mic {vc.audioSource.outputAudioMixerGroup} tts {vc.ttsAudioSource.outputAudioMixerGroup} from {vc.transform.position}" +
                              (vc.distortionTimer > 0f ? " distorted" : string.Empty) + (vc.ttsVoice.lastSpoken != null ? $" last TTS \"{vc.ttsVoice.lastSpoken}\"" : string.Empty));
                if (p.playerDeathHead != null)
                    sb.AppendLine($"  head {p.playerDeathHead.name} at {p.playerDeathHead.transform.position} eye light {p.playerDeathHead.eyeFlashLight.intensity:0.00} {p.playerDeathHead.eyeFlashLight.color}");
            }

            if (PlayerController.instance != null)
                sb.AppendLine($"stamina {PlayerController.instance.EnergyCurrent:0.0}/{PlayerController.instance.EnergyStart:0} speed x{PlayerController.instance.speedMultiplier:0.00}");
            var cam = SpectateCamera.instance;
            if (cam != null)
            {
                var e = cam.MainCamera.transform.rotation.eulerAngles;
                sb.AppendLine($"camera {cam.currentState} spectating {cam.player?.playerName} at {cam.MainCamera.transform.position} yaw {e.y:0} pitch {Wrap(e.x):0}");
            }

            foreach (var o in UnityLoop.FindAll<PhysGrabObject>().Where(o => !o.isPlayer && !o.hasHinge && !o.isCart && o.GetComponent<PlayerDeathHead>() == null))
            {
                var battery = o.GetComponent<ItemBattery>();
                sb.AppendLine($"object {o.name}: at {o.rb.position} velocity {o.rb.linearVelocity} spin {o.rb.angularVelocity.magnitude:0.0} drag {o.rb.linearDamping:0.0}" +
                              (o.dead ? " BROKEN" : string.Empty) + (o.indestructibleTimer > 0f ? " protected" : string.Empty) +
                              (o.playerGrabbing.Count > 0 ? " held by " + o.playerGrabbing[0].playerAvatar.playerName : string.Empty) +
                              (battery != null ? $" battery {battery.batteryLife:0}% bars {battery.currentBars}" : string.Empty) +
                              (o.GetComponent<ItemToggle>() is ItemToggle t ? $" toggle {(t.toggleState ? "on" : "off")}" : string.Empty) +
                              (o.GetComponentInChildren<Light>() is Light l ? $" light {l.intensity:0.00}" : string.Empty));
            }

            foreach (var h in UnityLoop.FindAll<PhysGrabHinge>())
                sb.AppendLine($"door {h.name}: {(h.broken ? "broken" : h.closed ? "closed" : "open")} angle {h.OpenAngle:0}°");
            foreach (var c in UnityLoop.FindAll<PhysGrabCart>())
                sb.AppendLine($"cart {c.name}: {c.currentState} at {c.rb.position} velocity {c.rb.linearVelocity} drag {c.rb.linearDamping:0.0}");
            foreach (var m in UnityLoop.FindAll<Enemy>())
                sb.AppendLine($"monster {m.name} ({m.Type}): at {m.transform.position} speed {m.NavMeshAgent.Speed:0.00}" +
                              (m.chaseTarget != null ? " chasing " + m.chaseTarget.playerName : string.Empty) +
                              (m.StateInvestigate.active ? $" investigating {m.StateInvestigate.onInvestigateTriggeredPosition}" : string.Empty) +
                              (m.StateStunned.stunTimer > 0f ? " stunned" : string.Empty));
            foreach (var l in UnityLoop.FindAll<Light>().Where(l => l.GetComponent<PropLight>() != null || l.GetComponent<FlickeringLight>() != null))
                sb.AppendLine($"lamp {l.name}: intensity {l.intensity:0.00}");
            foreach (var g in UnityLoop.FindAll<ValuableDiscoverGraphic>())
                sb.AppendLine($"discover cue on {g.target.name} ({g.state})");
            foreach (var c in ChatManager.instance.chatHistory.Skip(Math.Max(0, ChatManager.instance.chatHistory.Count - 3)))
                sb.AppendLine("chat " + c);
            foreach (var s in SoundLog.Played.Skip(Math.Max(0, SoundLog.Played.Count - 6)))
                sb.AppendLine("sound " + s);
            return sb.ToString().TrimEnd();
        }
    }
}

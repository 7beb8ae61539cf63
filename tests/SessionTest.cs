// Starts the level and the plug-in as the start program does, with a fresh config folder; the
// plug-in holds statics, so no two tests run at once.
using System;
using System.IO;
using System.Linq;
using Host;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoltergeistProtocol.Tests
{
    public abstract class SessionTest : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "poltergeist-tests-" + Guid.NewGuid().ToString("N"));
        protected Session Session;

        protected static T Get<T>(string name) => UnityLoop.Find(name).GetComponent<T>();

        protected string ConfigFile => Path.Combine(ConfigDir, "com.poltergeistprotocol.repo.cfg");

        /// <summary>Settings given as "Section/Key=Value" are saved in the config file before the plug-in loads.</summary>
        protected void Start(params string[] settings)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllLines(ConfigFile, settings.SelectMany(s => new[] { "[" + s.Split('/')[0] + "]", s.Substring(s.IndexOf('/') + 1) }));
            Session = new Session(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"), ConfigDir);
        }

        /// <summary>Runs command lines in order; a usage line back means a test's command was wrong.</summary>
        protected string Run(params string[] lines)
        {
            string last = string.Empty;
            foreach (var line in lines)
            {
                last = Session.Run(line);
                Assert.DoesNotContain("type 'help'", last);
            }

            return last;
        }

        /// <summary>Dies, floats, faces the target from close by and picks the ability by its HUD name.</summary>
        protected void Aim(string target, string ability)
        {
            Run("die", "wait 0.1");
            if (Run("hud").StartsWith("POLTERGEIST")) Run("tap F");
            if (target != null) Run("approach " + target);
            for (int i = 0; i < 25 && !Session.Run("hud").Contains("] " + ability + " ("); i++) Run("tap E");
            Assert.Contains("] " + ability + " (", Session.Run("hud"));
        }

        public void Dispose()
        {
            Session?.Dispose();
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }
}

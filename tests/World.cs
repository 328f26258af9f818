/*
 * A world for one test: the example host started on a fresh config folder, its output kept, and
 * everything torn down again (world, patches, folder) when the test ends. Tests run one at a time,
 * since the stand-ins are static like the game.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DvergrAllies.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DvergrAllies.Tests
{
    public sealed class World : IDisposable
    {
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "dva-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Output = new StringWriter();
        public Host Host { get; private set; }
        private readonly TextWriter console = Console.Out;
        private readonly StringBuilder said = new StringBuilder();

        // The plug-in's log lines land in Output too. Settings lines ("[Section]", "Key = value")
        // are written into the config file before the start.
        public World(params string[] settings)
        {
            Console.SetOut(Output);
            Directory.CreateDirectory(ConfigDir);
            if (settings.Length > 0) File.WriteAllLines(ConfigFile, settings);
            Host = new Host(Output, ConfigDir);
            Host.Start();
        }

        public string ConfigFile => Path.Combine(ConfigDir, PluginInfo.PLUGIN_GUID + ".cfg");

        // The next start: the game quits and starts again on the same config folder.
        public void Restart()
        {
            Host.Dispose();
            Host = new Host(Output, ConfigDir);
            Host.Start();
        }

        public void Run(params string[] commands) { foreach (var c in commands) Host.Run(c); }

        // Alt+E on the Dvergr, the job, its target (a fisher has no target picker), the chest, the tool, Start.
        public void Order(string job, string target, string tool)
        {
            Run("alt-e", "click " + job);
            if (target != null) Run("click Choose", "click " + target, "click Choose #2");
            else Run("click Choose");
            Run("click Chest", "click Give a tool", "click Give " + tool, "wait 1", "click Start");
        }

        // What the commands and the plug-in printed since the last call.
        public string Said()
        {
            var s = Output.ToString();
            said.Append(s);
            Output.GetStringBuilder().Clear();
            return s;
        }

        // All they printed since the start.
        public string Log => said + Output.ToString();

        public static T Nearest<T>(Vector3 at) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

        public void Dispose()
        {
            Host.Dispose();
            Console.SetOut(console);
            Directory.Delete(ConfigDir, true);
        }
    }
}

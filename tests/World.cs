using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdaRen.Tests
{
    // Every test runs in a new world of the start's host, with its own config folder; the plug-in
    // is loaded once per test process, as BepInEx loads it once, so its settings are put back after
    // each test.
    public abstract class World : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly Dictionary<ConfigEntryBase, object> settings;
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "evdaren-tests", Guid.NewGuid().ToString("N"));

        protected World()
        {
            Paths.ConfigPath = Folder;
            Console.SetOut(output);
            Host.Boot();
            settings = Host.Plugin.Config.ToDictionary(e => e.Value, e => e.Value.BoxedValue);
            Host.NewWorld();
        }

        /// <summary>Runs the start's commands, one a line, and returns what they printed.</summary>
        protected string Run(params string[] commands) => Capture(() => { foreach (string command in commands) Host.Execute(command); });

        /// <summary>Delivers a routed call to the server as from the acting player's game; returns what it printed.</summary>
        protected string Send(string method, params object[] args) => Capture(() => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), method, args));

        private string Capture(Action action)
        {
            int start = output.GetStringBuilder().Length;
            action();
            return output.ToString().Substring(start);
        }

        /// <summary>The world's saved file of that kind: "Events" or "Deaths".</summary>
        protected string Saved(string kind) => Path.Combine(Folder, $"Peldevik{kind}_1234567890.json");

        protected static string Text(string piece, string child) => Host.Placed[piece].transform.Find(child).GetComponent<TMP_Text>().text;

        /// <summary>Astrid (host, race admin) and Bjorn (a peer) at the start rune, horn, finish rune and event board.</summary>
        protected string Grounds() => Run("set RaceAdmins Astrid", "join Astrid", "join Bjorn", "build M_EM_Start_Rune 0 0",
            "build M_EM_Horn 4 0", "build M_EM_Finish_Rune 40 0", "build M_EM_Scoreboard 8 0");

        /// <summary>Saves events 1..count (on 2024-05-0N: Astrid first in 01:05.00, Bjorn DNF), then a new session reads them.</summary>
        protected string SavedEvents(int count)
        {
            File.WriteAllText(Saved("Events"), "{\"Events\":[" + string.Join(",", Enumerable.Range(1, count).Select(n =>
                $"{{\"CompletedUtc\":\"2024-05-0{n}T18:00:00Z\",\"Number\":{n},\"ParticipantCount\":2,\"Results\":[" +
                "{\"Deaths\":0,\"Finished\":true,\"PlayerName\":\"Astrid\",\"TimeSeconds\":65},{\"Deaths\":1,\"Finished\":false,\"PlayerName\":\"Bjorn\",\"TimeSeconds\":0}]}")) + "]}");
            return Reload();
        }

        /// <summary>A new network session: the plug-in registers its calls again and the server reads its saved files.</summary>
        protected string Reload()
        {
            new ZRoutedRpc(true);
            return Run("wait 1.1");
        }

        public void Dispose()
        {
            foreach (var setting in settings) setting.Key.BoxedValue = setting.Value;
            Console.SetOut(console);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}

using System;
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdaRen.Tests
{
    // Every test runs in a new world of the start's host, with its own config folder; the plug-in
    // is loaded once per test process, as BepInEx loads it once.
    public abstract class World : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "evdaren-tests", Guid.NewGuid().ToString("N"));

        protected World()
        {
            Paths.ConfigPath = Folder;
            Console.SetOut(output);
            Host.Boot();
            Host.NewWorld();
        }

        /// <summary>Runs the start's commands, one a line, and returns what they printed.</summary>
        protected string Run(params string[] commands)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string command in commands) Host.Execute(command);
            return output.ToString().Substring(start);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}

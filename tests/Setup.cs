using System;
using System.IO;
using EntitiesPlus.Example;
using Xunit;

// The engine stand-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EntitiesPlus.Tests
{
    /// <summary>Starts the example host as the program does, on settings the test writes, with the log captured.</summary>
    internal static class Setup
    {
        public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "local.entitiesplus.cfg");
        public static StringWriter Log { get; private set; }

        /// <summary>Lines of the settings file, as a user edits it ("[Section]", "Key = value"); the rest keep their defaults.</summary>
        public static Host Start(params string[] settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, settings);
            Console.SetOut(Log = new StringWriter());
            return new Host();
        }
    }
}

using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the stand-in world and loads every plug-in once per run, as the example does.</summary>
    public sealed class Host
    {
        private static readonly StringBuilder Output = new StringBuilder();

        public Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "valheim-mods-tests-" + Guid.NewGuid().ToString("N"));
            System.Console.SetOut(new Tee(System.Console.Out));
            StandInWorld.Start(Array.Empty<GameObject>(), "Tester");
            Chainloader.Start(AppContext.BaseDirectory);
            Terminal.InitTerminal();
        }

        /// <summary>Everything the mods and the loader have logged so far.</summary>
        public static string Log
        {
            get { lock (Output) return Output.ToString(); }
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _inner;
            public Tee(TextWriter inner) => _inner = inner;
            public override Encoding Encoding => _inner.Encoding;

            public override void Write(char value)
            {
                lock (Output) Output.Append(value);
                _inner.Write(value);
            }
        }
    }

    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<Host> { }
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>A test in the shared world: what it changes there is put back, and what it makes is destroyed, when it ends.</summary>
    public abstract class WorldTest : IDisposable
    {
        private readonly string _guid;
        protected readonly List<Action> Undo = new List<Action>();
        protected readonly List<GameObject> Objects = new List<GameObject>();

        protected WorldTest(string guid) => _guid = guid;

        /// <summary>Changes a loaded plug-in's setting (this test's plug-in unless <paramref name="guid"/> names another).</summary>
        protected void Set<T>(string section, string key, T value, string guid = null)
        {
            var entry = Host.Setting<T>(guid ?? _guid, section, key);
            T old = entry.Value;
            // The old value is captured before the change so the undo restores it.
            Undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        protected void Key(string key)
        {
            ZoneSystem.instance.SetGlobalKey(key);
            Undo.Add(() => ZoneSystem.instance.RemoveGlobalKey(key));
        }

        public virtual void Dispose()
        {
            // Undone in reverse order, so a setting changed twice ends at its first value.
            Undo.Reverse<Action>().ToList().ForEach(undo => undo());
            Objects.ForEach(UnityEngine.Object.Destroy);
            // Destroy takes effect at the end of a frame; one step clears the objects before the
            // next test.
            PlayerLoop.Step();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using EntityStates;
using Example;
using RoR2;
using UnityEngine;
using WiderBlasts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WiderBlasts.Tests
{
    /// <summary>
    /// Starts the plug-in through the example's host in a game folder of its own, and puts the world
    /// back after each test: its bodies and the plug-in's patches.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly string folder = Directory.CreateTempSubdirectory("widerblasts").FullName;
        private readonly List<GameObject> made = new List<GameObject>();

        protected string ConfigFile => Path.Combine(folder, "BepInEx", "config", "com.vellavan.WiderBlasts.cfg");
        protected string ReportFile => Path.Combine(folder, "BepInEx", "config", "com.vellavan.WiderBlasts.AffectedSkills.txt");
        protected static List<string> Log => WiderBlastsPlugin.Log.Lines;

        protected WiderBlastsPlugin Start(bool riskOfOptions = true, bool lookingGlass = true)
        {
            return Host.Start(folder, riskOfOptions, lookingGlass);
        }

        // A config file as a user left it before the start.
        protected void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, text);
        }

        // A living body at x on a line, holding lenses.
        protected GameObject Body(float x, int lenses = 0, float health = 100f)
        {
            GameObject body = Made(new GameObject("Body at " + x));
            body.transform.position = new Vector3(x, 0f, 0f);
            body.AddComponent<CharacterBody>();
            body.AddComponent<Inventory>().GiveItem(WiderBlastsPlugin.ItemDef, lenses);
            body.AddComponent<HealthComponent>().health = health;
            return body;
        }

        protected static bool WasHit(GameObject body) => body.GetComponent<HealthComponent>().health < 100f;

        // The state runs in a new state machine on the body.
        protected static EntityStateMachine Run(GameObject body, EntityState state)
        {
            EntityStateMachine machine = body.AddComponent<EntityStateMachine>();
            machine.SetState(state);
            return machine;
        }

        protected GameObject Made(GameObject gameObject)
        {
            made.Add(gameObject);
            return gameObject;
        }

        public virtual void Dispose()
        {
            made.ForEach(UnityEngine.Object.Destroy);
            UnityEngine.Object.Destroy(Host.Plugins);
            Directory.Delete(folder, true);
        }
    }
}

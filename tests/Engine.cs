using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ChatterBox;
using ContractConfigurator;
using UnityEngine;
using Xunit;

// The tests share the engine's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChatterBox.Tests
{
    /// <summary>
    /// Starts each test on a fresh engine, game database, game and settings, and does the host's
    /// part: a contract's cfg loaded through ChatterBoxFactory and generated for a contract.
    /// </summary>
    internal static class Engine
    {
        public const string Speakers = @"
            characterAName = Gene
            characterAImage = Portraits/gene
            characterBKerbal = Valentina Kerman
            characterBColor = #FF8000";

        private static readonly Dictionary<FieldInfo, object> Settings = typeof(ChatterBoxSettings)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(f => !f.IsLiteral && !f.IsInitOnly)
            .ToDictionary(f => f, f => f.GetValue(null));

        public static void Reset(string settings = "")
        {
            FrameDriver.Reset();
            GameDatabase.Instance = new GameDatabase();
            GameDatabase.Instance.Configs.AddRange(ConfigNode.Parse(settings).GetNodes());
            GameDatabase.Instance.Textures["Portraits/gene"] = new Texture2D(64, 64) { name = "gene" };
            // ChatterBoxSettings reads the database once: its values and that flag are set back.
            foreach (KeyValuePair<FieldInfo, object> setting in Settings)
            {
                setting.Key.SetValue(null, setting.Value);
            }

            HighLogic.CurrentGame = new Game();
            HighLogic.CurrentGame.CrewRoster.Kerbals.Add(new ProtoCrewMember { name = "Valentina Kerman", gender = ProtoCrewMember.Gender.Female });
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.Vessels.Clear();
            AssetBase.Prefabs.Clear();
        }

        /// <summary>A contract cfg with one ChatterBox behaviour that holds these lines.</summary>
        public static string Cfg(string behaviour)
        {
            return "CONTRACT_TYPE\n{\n name = Test\n BEHAVIOUR\n {\n  name = Popup\n  type = ChatterBox\n" + behaviour + "\n }\n}";
        }

        public static bool Load(string behaviour, out ChatterBoxFactory factory)
        {
            factory = new ChatterBoxFactory();
            return factory.Load(ConfigNode.Parse(Cfg(behaviour)).GetNodes("CONTRACT_TYPE")[0].GetNodes("BEHAVIOUR")[0]);
        }

        /// <summary>Each BEHAVIOUR of the cfg's contract, loaded and generated for one contract.</summary>
        public static ConfiguredContract Contract(string cfg)
        {
            var contract = new ConfiguredContract();
            foreach (ConfigNode node in ConfigNode.Parse(cfg).GetNodes("CONTRACT_TYPE")[0].GetNodes("BEHAVIOUR"))
            {
                var factory = new ChatterBoxFactory();
                Assert.True(factory.Load(node));
                contract.Behaviours.Add(factory.Generate(contract));
            }

            return contract;
        }

        public static List<Drawn> Drawn(string kind)
        {
            return FrameDriver.Drawn.Where(d => d.Kind == kind).ToList();
        }

        public static List<string> Texts(string kind)
        {
            return Drawn(kind).Select(d => d.Text).ToList();
        }

        public static AudioClip Clip(string path, float length)
        {
            var clip = new AudioClip { name = path, length = length };
            GameDatabase.Instance.AudioClips[path] = clip;
            return clip;
        }

        public static bool Playing(AudioClip clip)
        {
            return FrameDriver.Playing.Any(s => s.clip == clip);
        }
    }
}

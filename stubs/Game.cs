// Stand-in for Kerbal Space Program's own types, which no registry serves. It is not the game: it
// holds only what ChatterBox calls, with plain data that the tests and the example host fill in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>A named node of key = value pairs and child nodes, read from the game's cfg text.</summary>
public class ConfigNode
{
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "")
    {
        this.name = name;
    }

    public string name { get; set; }

    public bool HasValue(string key) { return values.Any(v => v.Key == key); }

    public string GetValue(string key) { return values.Where(v => v.Key == key).Select(v => v.Value).FirstOrDefault(); }

    public string[] GetValues(string key) { return values.Where(v => v.Key == key).Select(v => v.Value).ToArray(); }

    public ConfigNode[] GetNodes(string nodeName) { return nodes.Where(n => n.name == nodeName).ToArray(); }

    public ConfigNode[] GetNodes() { return nodes.ToArray(); }

    public void AddValue(string key, object value)
    {
        values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    public ConfigNode AddNode(string nodeName) { return AddNode(new ConfigNode(nodeName)); }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    /// <summary>"r,g,b" or "r,g,b,a" with components in 0..1.</summary>
    public static Color ParseColor(string s)
    {
        float[] c = s.Split(',').Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
        if (c.Length < 3 || c.Length > 4)
        {
            throw new FormatException("A colour needs three or four components: " + s);
        }

        return new Color(c[0], c[1], c[2], c.Length == 4 ? c[3] : 1f);
    }

    public static ConfigNode Load(string path) { return Parse(File.ReadAllText(path)); }

    /// <summary>Reads cfg text into a root node whose children are the text's top-level nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode("root"));
        string pendingName = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0)
            {
                line = line.Substring(0, comment);
            }

            // Braces on a line of their own or after a name or a value are split out.
            foreach (string part in line.Replace("{", "\n{\n").Replace("}", "\n}\n").Split('\n').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                if (part == "{")
                {
                    ConfigNode child = stack.Peek().AddNode(pendingName ?? string.Empty);
                    stack.Push(child);
                    pendingName = null;
                }
                else if (part == "}")
                {
                    if (stack.Count > 1)
                    {
                        stack.Pop();
                    }
                }
                else if (part.Contains("="))
                {
                    int equals = part.IndexOf('=');
                    stack.Peek().AddValue(part.Substring(0, equals).Trim(), part.Substring(equals + 1).Trim());
                }
                else
                {
                    pendingName = part;
                }
            }
        }

        return stack.Last();
    }
}

/// <summary>What the game loaded from GameData: config nodes, textures and sounds by their path.</summary>
public class GameDatabase
{
    public static GameDatabase Instance;

    public readonly List<ConfigNode> Configs = new List<ConfigNode>();
    public readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
    public readonly Dictionary<string, AudioClip> AudioClips = new Dictionary<string, AudioClip>();

    public ConfigNode[] GetConfigNodes(string typeName) { return Configs.Where(n => n.name == typeName).ToArray(); }

    /// <summary>
    /// asNormalMap is ignored here, and the one stored texture comes back either way. The game's
    /// database gives the normal-map form of the texture when asNormalMap is true.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        Texture2D texture;
        return url != null && Textures.TryGetValue(url, out texture) ? texture : null;
    }

    public AudioClip GetAudioClip(string url)
    {
        AudioClip clip;
        return url != null && AudioClips.TryGetValue(url, out clip) ? clip : null;
    }
}

public static class AssetBase
{
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    public static GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return Prefabs.TryGetValue(name, out prefab) ? prefab : null;
    }
}

public class CharacterAnimationState
{
    public string name;
    public AnimationClip clip;
    public AudioClip audioClip;
    public float speed = 1f;
    public float weight = 1f;
    public WrapMode wrapMode;
}

/// <summary>An instructor model with its portrait camera and its emotes.</summary>
public class KerbalInstructor : MonoBehaviour
{
    public string CharacterName;
    public Material PortraitRenderMaterial;
    public Camera instructorCamera;
    public Animation anim;
    public CharacterAnimationState anim_idle, anim_idle_lookAround, anim_idle_sigh, anim_idle_wonder;
    public CharacterAnimationState anim_true_thumbUp, anim_true_thumbsUp, anim_true_nodA, anim_true_nodB, anim_true_smileA, anim_true_smileB;
    public CharacterAnimationState anim_false_disappointed, anim_false_disagreeA, anim_false_disagreeB, anim_false_disagreeC, anim_false_sadA;

    /// <summary>Adds each emote's clip to the instructor's Animation under the emote's name.</summary>
    public void SetupAnimations()
    {
        foreach (FieldInfo field in GetType().GetFields().Where(f => f.FieldType == typeof(CharacterAnimationState)))
        {
            CharacterAnimationState state = (CharacterAnimationState)field.GetValue(this);
            if (anim != null && state != null && state.clip != null)
            {
                anim.AddClip(state.clip, state.name);
            }
        }
    }

    public void PlayEmote(CharacterAnimationState state)
    {
        if (anim != null)
        {
            anim.Play(state.name);
        }
    }
}

public class Kerbal
{
    public Texture avatarTexture;
}

public class ProtoCrewMember
{
    public enum Gender { Male, Female }
    public enum RosterStatus { Available, Assigned, Dead, Missing }

    public string name;
    public Gender gender;
    public RosterStatus rosterStatus;
    public Kerbal KerbalRef;
}

public class KerbalRoster
{
    public readonly List<ProtoCrewMember> Kerbals = new List<ProtoCrewMember>();

    public IEnumerable<ProtoCrewMember> AllKerbals() { return Kerbals; }
}

public class Game
{
    public KerbalRoster CrewRoster = new KerbalRoster();
}

public static class HighLogic
{
    public static Game CurrentGame;
}

public class CelestialBody
{
    public bool isHomeWorld;
    public double atmosphereDepth;
}

public class Vessel
{
    public readonly List<ProtoCrewMember> Crew = new List<ProtoCrewMember>();
    public bool isEVA;
    public CelestialBody mainBody;
    public double altitude;

    /// <summary>
    /// Crew is a flat list that the host or a test fills in, and a copy of it is returned. The
    /// game's Vessel builds this list from the crew seated in each of its parts.
    /// </summary>
    public List<ProtoCrewMember> GetVesselCrew() { return Crew.ToList(); }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<Vessel> Vessels = new List<Vessel>();
}

namespace KSP.Localization
{
    public static class Localizer
    {
        public static readonly Dictionary<string, string> Tags = new Dictionary<string, string>();

        public static string GetStringByTag(string tag)
        {
            string text;
            return tag != null && Tags.TryGetValue(tag, out text) ? text : tag;
        }
    }
}

// Example host: does the part of the game and of Contract Configurator, which don't run here. It
// loads GameData, sets up a game, generates the first contract's ChatterBox behaviours, and then
// reads a player's commands, printing what the screen shows and what sounds play after each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ChatterBox;
using ContractConfigurator;
using UnityEngine;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "ChatterBox.sln")))
{
    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
}

// Every .cfg into the database; images and sounds by their path without extension, as blanks.
GameDatabase.Instance = new GameDatabase();
foreach (string gameData in new[] { Path.Combine(root, "GameData"), Path.Combine(root, "example", "GameData") })
{
    foreach (string file in Directory.GetFiles(gameData, "*", SearchOption.AllDirectories))
    {
        string url = Path.ChangeExtension(Path.GetRelativePath(gameData, file), null).Replace('\\', '/');
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".cfg":
                GameDatabase.Instance.Configs.AddRange(ConfigNode.Load(file).GetNodes());
                break;
            case ".png":
                GameDatabase.Instance.Textures[url] = new Texture2D(1, 1) { name = url };
                break;
            case ".wav":
                // The length is the data after the 44-byte header over the header's byte rate.
                float length = (new FileInfo(file).Length - 44) / (float)BitConverter.ToInt32(File.ReadAllBytes(file), 28);
                GameDatabase.Instance.AudioClips[url] = new AudioClip { name = url, length = length };
                break;
        }
    }
}

// The instructor models, each with its portrait camera and its emotes.
foreach (string name in new[] { "Gene", "Wernher" })
{
    var prefab = new GameObject("Instructor_" + name);
    KerbalInstructor instructor = prefab.AddComponent<KerbalInstructor>();
    instructor.CharacterName = name + " Kerman";
    instructor.PortraitRenderMaterial = new Material("PortraitRender");
    instructor.instructorCamera = prefab.AddComponent<Camera>();
    instructor.anim = prefab.AddComponent<Animation>();
    foreach (var field in typeof(KerbalInstructor).GetFields().Where(f => f.FieldType == typeof(CharacterAnimationState)))
    {
        string emote = field.Name.Substring("anim_".Length);
        field.SetValue(instructor, new CharacterAnimationState { name = emote, clip = new AnimationClip { name = emote, length = 2f } });
    }

    AssetBase.Prefabs[prefab.name] = prefab;
}

// A game with a roster, and an active vessel in orbit with three of them aboard.
HighLogic.CurrentGame = new Game();
var vessel = new Vessel { mainBody = new CelestialBody { isHomeWorld = true, atmosphereDepth = 70000 }, altitude = 80000 };
foreach (string name in new[] { "Jebediah Kerman", "Bill Kerman", "Valentina Kerman", "Bob Kerman" })
{
    var kerbal = new ProtoCrewMember { name = name, gender = name.StartsWith("Valentina") ? ProtoCrewMember.Gender.Female : ProtoCrewMember.Gender.Male };
    HighLogic.CurrentGame.CrewRoster.Kerbals.Add(kerbal);
    if (name != "Bob Kerman")
    {
        kerbal.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
        vessel.Crew.Add(kerbal);
    }
}

FlightGlobals.ActiveVessel = vessel;
FlightGlobals.Vessels.Add(vessel);
AudioSource shipSound = new GameObject("Ship").AddComponent<AudioSource>();
shipSound.clip = new AudioClip { name = "ship engine", length = 1f };
shipSound.loop = true;
shipSound.Play();

var contract = new ConfiguredContract();
ConfigNode contractType = GameDatabase.Instance.GetConfigNodes("CONTRACT_TYPE").First();
Console.WriteLine("Contract " + contractType.GetValue("name"));
foreach (ConfigNode node in contractType.GetNodes("BEHAVIOUR").Where(n => n.GetValue("type") == "ChatterBox"))
{
    var factory = new ChatterBoxFactory();
    if (factory.Load(node))
    {
        contract.Behaviours.Add(factory.Generate(contract));
        Console.WriteLine("  BEHAVIOUR " + node.GetValue("name") + " loaded");
    }
}

Console.WriteLine("Commands: accept, complete, fail, parameter NAME completed|failed, press LABEL, wait SECONDS, save, quit");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
    switch (words[0])
    {
        case "accept": contract.Accept(); break;
        case "complete": contract.Complete(); break;
        case "fail": contract.Fail(); break;
        case "parameter" when rest.EndsWith(" completed"): contract.ParameterCompleted(rest[..^" completed".Length]); break;
        case "parameter" when rest.EndsWith(" failed"): contract.ParameterFailed(rest[..^" failed".Length]); break;
        case "press": FrameDriver.Press(rest); break;
        case "wait": FrameDriver.Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
        case "save":
            var saved = new ConfigNode("CONTRACT");
            contract.Save(saved);
            contract = ConfiguredContract.Load(saved);
            break;
        default:
            Console.WriteLine("? " + line);
            continue;
    }

    // The first frame acts (a press takes effect in it); the second shows the result.
    FrameDriver.Run();
    FrameDriver.Run();
    Console.WriteLine($"> {line.Trim()}  (time {Time.unscaledTime:0.00}s, timeScale {Time.timeScale})");
    foreach (Drawn drawn in FrameDriver.Drawn)
    {
        Console.WriteLine("  " + drawn);
    }

    foreach (AudioSource source in FrameDriver.Playing)
    {
        Console.WriteLine($"  sound {source.clip.name} at volume {source.volume:0.00}{(source.loop ? ", looping" : string.Empty)}");
    }
}

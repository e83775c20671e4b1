// Host example: does the mod loader's part (loads the plug-in into a game folder) and the game's part,
// played from commands on standard input, one a line. See the README for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using MTAssets.SkinnedMeshCombiner;
using UnityEngine;

string gameFolder = args.Length > 0 ? args[0] : ".";
Paths.PluginPath = Directory.CreateDirectory(Path.Combine(gameFolder, "BepInEx", "plugins")).FullName;
Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(gameFolder, "BepInEx", "config")).FullName;
// Only this one plug-in is added, by its type, whereas BepInEx scans the plugins folder for
// assemblies and loads every plug-in type it finds there.
new GameObject("BepInEx_Manager").AddComponent<ErenshorNpcVoice.Plugin>();

GameObject player = new GameObject("Player");
GameData.PlayerControl = player.AddComponent<PlayerControl>();
GameData.PlayerAud = player.AddComponent<AudioSource>();
Character playerCharacter = player.AddComponent<Character>();
GameData.SFXVol = 0.8f;
GameData.MasterVol = 0.5f;
new GameObject("TypeText").AddComponent<TypeText>();
Engine.Step();

// The game makes its data after the plug-ins have loaded.
GameData.Misc = new Misc { HailSound = AudioClip.Create("HailSound", 22050, 1, 44100, false) };
for (int frame = 0; frame < 1000 && Engine.Step() > 0; frame++)
{
}

Dictionary<string, GameObject> characters = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line);
    string[] parts = line.Split(';').Select(part => part.Trim()).ToArray();
    string[] words = parts[0].Split(' ', 2);
    string name = words.Length > 1 ? words[1].Trim() : "";
    GameObject character;
    characters.TryGetValue(name, out character);
    KeyCode[] keys = new KeyCode[0];

    if (words[0] == "npc")
    {
        Dictionary<string, string> options = parts.Skip(1).Select(part => part.Split('=', 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : "");
        characters[name] = MakeCharacter(name, options);
    }
    else if ((words[0] == "hail" || words[0] == "pad") && character != null)
    {
        GameData.PlayerControl.CurrentTarget = character.GetComponent<Character>();
        GameData.PlayerControl.usingGamepad = words[0] == "pad";
        keys = new[] { words[0] == "pad" ? KeyCode.JoystickButton1 : InputManager.Greeting };
    }
    else if (words[0] == "say" && character != null)
    {
        character.GetComponent<NPCDialogManager>()?.ParseText(line.Substring(line.IndexOf(';') + 1).Trim());
    }
    else if (words[0] == "quest" && name.Length > 0)
    {
        GameData.CompletedQuests.Add(name);
    }
    else if (words[0] == "hail" || words[0] == "pad" || words[0] == "say")
    {
        Console.WriteLine("No character named " + name);
    }
    else
    {
        Console.WriteLine("Unknown command: " + line);
    }

    Engine.Step(keys);
    if (keys.Length > 0)
    {
        // The game answers a hail on a character that has dialog with its greeting.
        character.GetComponent<NPCDialogManager>()?.GenericHail();
    }
}

GameObject MakeCharacter(string name, Dictionary<string, string> options)
{
    GameObject body = new GameObject(name);
    body.transform.position = new Vector3(options.ContainsKey("at") ? float.Parse(options["at"], CultureInfo.InvariantCulture) : 1f, 0f, 0f);
    NPC npc = body.AddComponent<NPC>();
    npc.NPCName = name;
    npc.SimPlayer = options.ContainsKey("simplayer");
    body.AddComponent<Character>();
    if (options.ContainsKey("aggro")) npc.CurrentAggroTarget = playerCharacter;

    foreach (string mesh in List(options, "meshes")) AddRenderer(body, mesh);
    foreach (string mesh in List(options, "hidden")) AddRenderer(body, mesh).gameObject.SetActive(false);
    if (options.ContainsKey("combined"))
    {
        // The combiner leaves its source renderers disabled once it has merged them.
        SkinnedMeshRenderer[] sources = List(options, "combined").Select(mesh => AddRenderer(body, mesh)).ToArray();
        foreach (SkinnedMeshRenderer source in sources) source.enabled = false;
        typeof(CombinedMeshesManager).GetField("sourceMeshes", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(body.AddComponent<CombinedMeshesManager>(), sources);
    }

    if (options.ContainsKey("class")) body.AddComponent<Stats>().CharacterClass = new Class { ClassName = options["class"] };
    if (npc.SimPlayer)
    {
        body.AddComponent<SimPlayer>();
        return body;
    }

    NPCDialogManager dialogs = body.AddComponent<NPCDialogManager>();
    dialogs.MyDialogOptions = options.ContainsKey("keywords")
        ? new[] { new NPCDialog { KeywordToActivate = List(options, "keywords"), RequireQuestComplete = options.ContainsKey("quest") ? new Quest { DBName = options["quest"] } : null } }
        : new NPCDialog[0];
    return body;
}

SkinnedMeshRenderer AddRenderer(GameObject body, string mesh)
{
    GameObject part = new GameObject(mesh);
    part.transform.parent = body.transform;
    SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
    renderer.sharedMesh = new Mesh { name = mesh };
    return renderer;
}

static List<string> List(Dictionary<string, string> options, string key)
{
    return options.ContainsKey(key) ? options[key].Split(',').Select(item => item.Trim()).ToList() : new List<string>();
}

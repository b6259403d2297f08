// The start: stands in for the game with BepInEx. It makes the world, loads the plug-in as BepInEx
// does, raises the prefab registration, then reads commands from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    public static void Main()
    {
        Host.Boot();
        string line;
        // Reading stops at end of input or when Execute returns false for quit; every other
        // command, including unknown or failing ones, keeps the loop going.
        while ((line = Console.ReadLine()) != null && Host.Execute(line)) { }
    }
}

/// <summary>
/// Shared harness state: the plug-in, players by name, the newest placed copy per prefab name, and
/// the screen labels and playing sounds seen after the previous frame, which let Step print only
/// what is new.
/// </summary>
public static class Host
{
    public static EvdaRen.EvdaRen Plugin;
    public static readonly Dictionary<string, Player> Players = new Dictionary<string, Player>();
    public static readonly Dictionary<string, GameObject> Placed = new Dictionary<string, GameObject>();
    private static HashSet<string> notices = new HashSet<string>();
    private static HashSet<AudioSource> sounds = new HashSet<AudioSource>();

    /// <summary>Loads the plug-in once per process, in a new world.</summary>
    public static void Boot()
    {
        // Later calls return at once, so the world, the prefab and the plug-in component are
        // created only once per process.
        if (Plugin != null) return;
        NewWorld();
        // A disabled lightningAOE prefab with a ParticleSystem child named Bolt is added to
        // PrefabManager before the plug-in component exists and before the registration event is
        // raised below.
        var lightning = new GameObject("lightningAOE");
        new GameObject("Bolt", typeof(ParticleSystem)).transform.SetParent(lightning.transform, false);
        lightning.SetActive(false);
        Object.DontDestroyOnLoad(lightning);
        PrefabManager.Instance.AddPrefab(lightning);
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<EvdaRen.EvdaRen>();
        PrefabManager.RaisePrefabsRegistered();
    }

    /// <summary>A new world: the server, its routed RPCs, day and night, the message HUD; no players.</summary>
    public static void NewWorld()
    {
        Engine.LoadScene();
        Directory.CreateDirectory(Paths.ConfigPath);
        Players.Clear();
        Placed.Clear();
        var world = new GameObject("_GameMain");
        world.AddComponent<ZNet>().m_worldUID = 1234567890;
        new ZRoutedRpc(true);
        world.AddComponent<EnvMan>();
        world.AddComponent<MessageHud>();
        // One 1.1 second step runs 11 frames of 0.1 seconds, so the new components get frame
        // callbacks before the first command.
        Step(1.1f);
    }

    public static void Step(float seconds)
    {
        // Time moves in fixed 0.1 second frames. The requested seconds are rounded to a frame
        // count of at least one, so wait 0.3 runs 3 frames and wait 0 runs 1.
        for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / 0.1f)); i++)
        {
            Engine.Frame(0.1f);
            // Labels are compared with those drawn in the previous frame, so each label prints
            // once when it appears and prints again only after it has been gone for a frame.
            foreach (string label in GUI.Drawn.Distinct().Except(notices)) Console.WriteLine("[screen] " + label);
            notices = new HashSet<string>(GUI.Drawn);
            var playing = Playing().ToList();
            // A sound prints when it starts playing; one that keeps playing across frames is not
            // repeated.
            foreach (AudioSource source in playing.Except(sounds)) Console.WriteLine("[sound] " + Describe(source));
            sounds = new HashSet<AudioSource>(playing);
        }
    }

    /// <summary>
    /// Looks a setting up by key alone, ignoring its section, and takes the first match; an unknown
    /// key throws, and Execute turns that into an error line.
    /// </summary>
    public static ConfigEntryBase Entry(string key) =>
        Plugin.Config.Select(e => e.Value).FirstOrDefault(e => e.Definition.Key == key) ?? throw new ArgumentException("No setting " + key);

    /// <summary>Runs one command; false on quit.</summary>
    public static bool Execute(string line)
    {
        // The command is echoed before parsing so the transcript shows each input above its
        // output.
        Console.WriteLine("> " + line);
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // rest joins every word after the second, for multi-word press labels and killer names.
        string rest = string.Join(" ", words.Skip(2));
        // Any exception, such as a missing argument, an unknown name or a number that fails to
        // parse, becomes an error line instead of ending the session.
        try
        {
            switch (words[0])
            {
                case "quit": return false;
                case "join": Join(words[1]); break;
                case "as":
                    // The local player and the acting peer switch together; the first player
                    // joined has no peer entry, so switching to it sets m_actingPeer to null.
                    Player.m_localPlayer = Players[words[1]];
                    ZNet.instance.m_actingPeer = ZNet.instance.m_peers.FirstOrDefault(p => p.m_playerName == words[1]);
                    break;
                case "pieces":
                    foreach (var piece in PieceManager.Instance.Pieces)
                        Console.WriteLine($"{piece.Category}  {piece.PiecePrefab.name}  {piece.Piece.m_name}  {(piece.Piece.m_enabled ? "enabled" : "disabled")}");
                    return true;
                // Coordinates are read only when both are given (four or more words); with one
                // coordinate, both stay 0.
                case "build": Build(words[1], words.Length > 3 ? float.Parse(words[2], CultureInfo.InvariantCulture) : 0f, words.Length > 3 ? float.Parse(words[3], CultureInfo.InvariantCulture) : 0f); break;
                case "use":
                    string[] path = words[1].Split('/', 2);
                    GameObject target = Placed[path[0]];
                    // A path such as name/child picks a child of the placed piece; splitting into
                    // at most two parts keeps further slashes inside the child path.
                    if (path.Length > 1) target = target.transform.Find(path[1]).gameObject;
                    Console.WriteLine(target.GetComponent<Hoverable>().GetHoverText());
                    target.GetComponent<Interactable>().Interact(Player.m_localPlayer, false, false);
                    break;
                case "die":
                    // The hit type must name an enum member exactly; any words after it become a
                    // new Character set as the attacker.
                    var hit = new HitData { m_hitType = Enum.Parse<HitData.HitType>(words[1]) };
                    if (words.Length > 2)
                    {
                        var killer = new GameObject(rest).AddComponent<Character>();
                        killer.m_name = rest;
                        hit.SetAttacker(killer);
                    }
                    Player.m_localPlayer.Kill(hit);
                    break;
                case "respawn": Player.m_localPlayer.Respawn(); break;
                case "night": case "day": EnvMan.instance.m_night = words[0] == "night"; break;
                case "wait": Step(float.Parse(words[1], CultureInfo.InvariantCulture)); return true;
                case "set":
                    // The value goes in as serialized text and is read back from the entry, so the
                    // printed value is what the setting actually holds.
                    Entry(words[1]).SetSerializedValue(string.Join(" ", words.Skip(2)));
                    Console.WriteLine($"{words[1]} = {Entry(words[1]).GetSerializedValue()}");
                    break;
                case "press":
                    ConfigEntryBase entry = Entry(words[1]);
                    // press calls the setting's CustomDrawer as a configuration manager would. The
                    // tag is found by type name and GUI.Click is set to the label being pressed.
                    // GUI.Drawn is emptied first, so the printed labels are only those this one
                    // call draws.
                    object attributes = entry.Description.Tags.First(t => t.GetType().Name == "ConfigurationManagerAttributes");
                    GUI.Click = rest;
                    GUI.Drawn.Clear();
                    ((Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes))(entry);
                    GUI.Click = null;
                    Console.WriteLine(string.Join(" ", GUI.Drawn));
                    break;
                case "sync": SynchronizationManager.RaiseConfigurationSynchronized(); break;
                case "show": if (words.Length > 1) ShowPiece(Placed[words[1]]); else ShowScreen(); return true;
                default: Console.WriteLine("unknown command"); return true;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
        }
        // Commands that return early (pieces, wait, show and unknown ones) skip this step; all
        // others, including failed ones, advance one frame so their effects reach the output.
        Step(0.1f);
        return true;
    }

    private static void Join(string name)
    {
        // Ids follow join order. The first player gets id 1 and is the local player and host, with
        // no peer. Later players become peers with their id and a host name from their lowercased
        // name.
        long id = Players.Count + 1;
        var player = new GameObject("Player " + name).AddComponent<Player>();
        player.m_name = name;
        // a character keeps its id from run to run, as the game saves it with the character
        player.m_playerID = (long)name.Aggregate(14695981039346656037UL, (h, c) => (h ^ c) * 1099511628211UL);
        // Players stand 2 units apart along x at z -3, the first at x 2.
        player.transform.position = new Vector3(id * 2f, 0f, -3f);
        if (Players.Count == 0) Player.m_localPlayer = player;
        else ZNet.instance.m_peers.Add(new ZNetPeer(id, name, name.ToLowerInvariant() + "-host"));
        Players[name] = player;
        Console.WriteLine($"{name} joined" + (Players.Count == 1 ? " (local player, host)" : " (peer)"));
    }

    /// <summary>
    /// Names that are not pieces, or whose Piece is disabled, are refused. Only the newest copy per
    /// prefab name is kept, so use and show reach the last one built.
    /// </summary>
    private static void Build(string prefabName, float x, float z)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null || prefab.GetComponent<Piece>() == null) { Console.WriteLine("no piece " + prefabName); return; }
        if (!prefab.GetComponent<Piece>().m_enabled) { Console.WriteLine($"refused: {prefabName} is disabled"); return; }
        GameObject placed = Object.Instantiate(prefab);
        placed.transform.position = new Vector3(x, 0f, z);
        Placed[prefabName] = placed;
        Console.WriteLine($"built {placed.name} at {placed.transform.position}");
    }

    private static void ShowPiece(GameObject piece)
    {
        Console.WriteLine($"{piece.name} at {piece.transform.position}");
        // Only enabled labels with text are listed; line breaks are indented so continuation lines
        // stay under their label.
        foreach (TMP_Text text in piece.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled && t.text.Length > 0))
            Console.WriteLine($"  text {text.name} [size {text.fontSize:0.##}, {text.color}, at {text.transform.localPosition}]: {text.text.Replace("\n", "\n      ")}");
        // Inactive children are included; a light counts as on only when the component is enabled
        // and its object is active in the hierarchy.
        foreach (Light light in piece.GetComponentsInChildren<Light>(true))
            Console.WriteLine($"  light {light.name} {(light.enabled && light.gameObject.activeInHierarchy ? "on" : "off")}, intensity {light.intensity}");
        foreach (Transform flare in piece.GetComponentsInChildren<Transform>(true).Where(t => t.name == "flare"))
            Console.WriteLine($"  flare {(flare.gameObject.activeInHierarchy ? "on" : "off")}");
        foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(true))
            for (int i = 0; i < renderer.sharedMaterials.Length; i++)
            {
                Material material = renderer.sharedMaterials[i];
                string emission = material.HasProperty("_EmissionColor") ? $" emission {material.GetColor("_EmissionColor")}" : "";
                // Property blocks are keyed by material slot, so a block is printed only for a
                // slot that has one.
                string block = renderer.PropertyBlocks.TryGetValue(i, out var b) ? $"; block {b}" : "";
                Console.WriteLine($"  renderer {renderer.name} material {material.name}{emission}{block}");
            }
    }

    private static IEnumerable<AudioSource> Playing() =>
        Engine.SceneObjects.SelectMany(o => o.GetComponents<AudioSource>()).Where(s => s.isPlaying);

    private static string Describe(AudioSource source) =>
        $"{source.name}: {source.playingClip.name}, volume {source.volume:0.##}, {(source.spatialBlend > 0 ? "3D at " + source.transform.position : "2D")}, level {source.filteredLevel:0.##}";

    private static void ShowScreen()
    {
        foreach (string label in GUI.Drawn.Distinct()) Console.WriteLine("screen: " + label);
        foreach (AudioSource source in Playing()) Console.WriteLine("sound " + Describe(source));
        foreach (ParticleSystem system in Engine.SceneObjects.SelectMany(o => o.GetComponents<ParticleSystem>()).Where(s => s.isPlaying))
            Console.WriteLine($"effect {system.transform.root.name}: playing");
        foreach (var global in Shader.Globals)
            Console.WriteLine($"shader {global.Key} = " + (global.Value is Vector4[] v ? string.Join(" ", v.Where(p => p.w != 0f)) : global.Value));
    }
}

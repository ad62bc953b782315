// The host's part around the plug-in: as the BepInEx loader it creates the plug-in, hands it its
// Config and Log, calls Load and runs Unity's frames; as the game and the player it loads a home
// from a world file and carries out one command a line. Everything the page is told, the player
// is shown and the log says goes to print.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using PackageBank.Adapters;
using PackageBank.Api;
using UnityEngine;

namespace PackageBank.Example;

public sealed class Host(string worldPath, Action<string> print) : IDisposable
{
    public const string ConfigPath = "BepInEx/config/com.dev.survivallog.packagebank.cfg";

    /// <summary>
    /// Kept in fields so that Dispose takes off the same delegate instances that Start added to
    /// WebView.Evaluated and GameHost.Noticed.
    /// </summary>
    private readonly Action<string> _script = script => print("page <- " + Short(script));
    private readonly Action<string, string> _notice = (title, text) => print($"notice: [{title}] {text}");

    public Plugin Plugin { get; private set; } = null!;

    /// <summary>The loader loads the plug-in, then the player loads the save.</summary>
    public void Start()
    {
        // A fresh game process: no patches, components, keys or clock left from before.
        new Harmony("com.dev.survivallog.packagebank").UnpatchAll("com.dev.survivallog.packagebank");
        BasePlugin.Components.Clear();
        Input.KeysDown.Clear();
        WebView.Evaluated += _script;
        GameHost.Noticed += _notice;
        var log = new ManualLogSource("Package Bank");
        log.LogEvent += line => print("log: " + line);
        // Config and Log are set in the initializer, so both are in place before Load runs; the
        // config file on ConfigPath also brings back values that an earlier run saved.
        Plugin = new Plugin { Config = new ConfigFile(ConfigPath), Log = log };
        Plugin.Load();
        // The plug-in loads before the world, as under the loader, and the Frame that follows
        // gives its components one Update on the loaded home.
        GameHost.Load(worldPath);
        Frame();
    }

    public void Dispose()
    {
        WebView.Evaluated -= _script;
        GameHost.Noticed -= _notice;
    }

    /// <summary>One Unity frame: the clock moves a second and every added component updates.</summary>
    public void Frame()
    {
        // Each frame moves unscaledTime by one whole second, so timers measured in seconds count
        // frames: a 5-second retry waits five frames.
        Time.unscaledTime += 1f;
        Time.frameCount++;
        // Update is found by reflection, public or not; a component without one is skipped by the
        // null-conditional call.
        foreach (var component in BasePlugin.Components)
            component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(component, null);
        // Keys are down for one frame only: the Escape added by a key command is seen by this
        // frame's Updates and gone after it.
        Input.KeysDown.Clear();
    }

    /// <summary>Runs one command, then one frame.</summary>
    public void Run(string line)
    {
        // Empty entries are dropped, so "  menu   12 " gives the words menu and 12; only the first
        // two or three words are used.
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are neither echoed nor followed by a frame.
        if (words.Length == 0 || words[0].StartsWith('#')) return;
        print("> " + line.Trim());
        var rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "page": WebView.Post(rest); break;
            // A guard that fails falls through to default, so key with anything but esc prints
            // unknown command.
            case "key" when rest == "esc": Input.KeysDown.Add(KeyCode.Escape); break;
            case "menu" when rest == "close": Ac_SelectMenu_Close.SendAction(); break;
            // This case must stay after the close case, because long.Parse throws on close, as it
            // does on any other word that is not a number.
            case "menu": Ac_SelectMenu_Open.SendAction(long.Parse(rest, CultureInfo.InvariantCulture)); break;
            // Any word but open closes the shop, and layout opens for any word but close, an empty
            // one included.
            case "shop": if (rest == "open") GameHost.OpenShop(); else GameHost.CloseShop(); break;
            case "layout": GameHost.Layout(rest != "close"); break;
            case "remove": print(GameHost.Remove(long.Parse(rest, CultureInfo.InvariantCulture)) ? "removed" : "not removed"); break;
            case "install":
                // install needs an id and a third word, or it throws; a piece id of 0 means
                // nothing was installed.
                var piece = GameHost.Build!.Install(long.Parse(rest, CultureInfo.InvariantCulture), words[2]);
                print(piece == 0 ? "not installed" : $"installed as piece {piece}");
                break;
            case "set":
                var at = rest.IndexOf('.');
                // The first word after set is split at its first dot, so set UI.XSize 150 looks up
                // section UI and key XSize; a word with no dot, or a key nothing bound, throws.
                Plugin.Config[rest[..at], rest[(at + 1)..]]!.SetSerializedValue(words[2]);
                break;
            case "language": GameHost.Language = rest; break;
            case "go": GameHost.Go(rest == "home"); break;
            case "load": GameHost.Load(worldPath); break;
            case "api": Api(words); break;
            case "cheat": print("cheat: " + DevCheats.FixBasementEntranceAndLadders()); break;
            // The loop starts at 1 because Run adds its own frame after the switch, so wait 3 runs
            // three frames in all.
            case "wait": for (var i = 1; i < int.Parse(rest, CultureInfo.InvariantCulture); i++) Frame(); break;
            case "state": State(); break;
            // return rather than break, so an unknown command runs no frame.
            default: print("unknown command"); return;
        }
        Frame();
    }

    private void Api(string[] words)
    {
        // Any first word but banked or takeout is taken as a deposit with two numbers.
        int Number(int at) => int.Parse(words[at], CultureInfo.InvariantCulture);
        print(words[1] switch
        {
            "banked" => "api: banked [" + string.Join(", ", PackageBankApi.BankedFurniture()) + "]",
            "takeout" => "api: takeout " + PackageBankApi.TakeOut(Number(2)),
            _ => "api: deposit " + PackageBankApi.Deposit(Number(2), Number(3)),
        });
    }

    /// <summary>The yard, the placed pieces, the bank's counters and, when open, the shop.</summary>
    private void State()
    {
        var config = GameHost.Get<ConfigManager>();
        var agents = GameHost.Agents;
        var build = GameHost.Build;
        // Before a world is loaded, state prints only this line.
        if (config is null || agents is null || build is null) { print("state: no game"); return; }
        string Name(int id) => config.Get_Config_Furniture(id)?.Name ?? $"furniture {id}";
        var yard = new List<string>();
        var points = build.PackagePointMap.GetEnumerator();
        while (points.MoveNext())
            if (agents.GetAgent(points.Current.Key) is BagFurniture bag)
                yard.Add($"{bag.InstanceId} {Name(bag._FurnitureConfigId_k__BackingField)}"
                    + (build.PurchaseSourceMap!.ContainsKey(bag.InstanceId) ? $" bought {build.GetPurchasePaid(bag.InstanceId)}" : " looted")
                    + (bag.IsShow ? "" : " busy") + (bag.DyeSlot != 0 ? $" dye {bag.DyeSlot}" : ""));
        print($"yard ({build.GetFreePackagePointCount()} free): " + string.Join("; ", yard));
        var pieces = new List<string>();
        var all = agents.GetAllFurnitures();
        for (var i = 0; i < all.Count; i++)
            pieces.Add($"{all[i].InstanceId} {Name(all[i].AgentConfigId)}"
                + (all[i].IsGuidanceFurniture ? " (house)" : "") + (GameHost.SlotOf(all[i]) is { } slot ? " on " + slot : ""));
        print("pieces: " + string.Join("; ", pieces));
        var counters = new List<string>();
        var entries = GameCounter.Cur!.GameCounterDict!.GetEnumerator();
        while (entries.MoveNext()) counters.Add($"{entries.Current.Key}={entries.Current.Value}");
        // Sorting ordinally keeps the printed order the same, whatever order the dictionary
        // enumerates in.
        print("counters: " + string.Join(" ", counters.Order(StringComparer.Ordinal)));
        // The shop part prints only while the build shop page is active and has a package list.
        if (GameHost.Shop is { Packages: { } rows } shop)
        {
            var listed = Enumerable.Range(0, rows.Count).Select(i => $"{rows[i].Index} {rows[i].Name.Value} {rows[i].PaidGold}");
            print($"shop ({shop.PackageCapacity?.Value} of {shop.PackageMaxCapacity?.Value}): " + string.Join("; ", listed));
        }
    }

    /// <summary>
    /// Scripts up to 240 characters print whole; a 1000-character one prints its first 160
    /// characters, with line breaks turned into spaces, and then "(1000 chars)".
    /// </summary>
    private static string Short(string script) =>
        script.Length <= 240 ? script : script[..160].ReplaceLineEndings(" ") + $"… ({script.Length} chars)";
}

// Runs the plug-in the way the example does: the loader loads it, the sample home is loaded, and
// each command is one line and one frame; every printed line is kept.
using GameCore.HotUpdate;
using PackageBank.Example;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PackageBank.Tests;

sealed class Play : IDisposable
{
    public readonly List<string> Out = [];
    public readonly List<string> Scripts = [];
    public readonly Host Host;

    public Play()
    {
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        GameHost.Language = "en";
        GameCore.HotUpdate.ReduxUI.WebView.Evaluated += Scripts.Add;
        Host = new Host(Path.Combine(AppContext.BaseDirectory, "home.json"), Out.Add);
        Host.Start();
    }

    /// <summary>Runs the commands and gives what they printed.</summary>
    public List<string> Run(params string[] lines)
    {
        var from = Out.Count;
        foreach (var line in lines) Host.Run(line);
        return Out.Skip(from).ToList();
    }

    /// <summary>Runs the commands and gives the whole scripts the page was given meanwhile.</summary>
    public List<string> Page(params string[] lines)
    {
        var from = Scripts.Count;
        Run(lines);
        return Scripts.Skip(from).ToList();
    }

    public string Counters()
    {
        var all = new List<string>();
        var entries = GameCore.HotUpdate.Battle.Logic.GameCounter.Cur!.GameCounterDict!.GetEnumerator();
        while (entries.MoveNext()) all.Add($"{entries.Current.Key}={entries.Current.Value}");
        return string.Join(" ", all.Order(StringComparer.Ordinal));
    }

    /// <summary>The config ids of the yard's packages.</summary>
    public List<int> Yard()
    {
        var build = GameHost.Build!;
        var ids = new List<int>();
        var points = build.PackagePointMap.GetEnumerator();
        while (points.MoveNext())
            if (GameHost.Agents!.GetAgent(points.Current.Key) is GameCore.HotUpdate.Battle.Logic.BagFurniture bag)
                ids.Add(bag._FurnitureConfigId_k__BackingField);
        return ids;
    }

    /// <summary>The living pieces: config id and whether it is a house fixture.</summary>
    public List<(int ConfigId, bool IsHouse, string? Spot)> Pieces()
    {
        var all = GameHost.Agents!.GetAllFurnitures();
        return Enumerable.Range(0, all.Count).Select(i => (all[i].AgentConfigId, all[i].IsGuidanceFurniture, GameHost.SlotOf(all[i]))).ToList();
    }

    public void Dispose()
    {
        GameCore.HotUpdate.ReduxUI.WebView.Evaluated -= Scripts.Add;
        Host.Dispose();
    }
}

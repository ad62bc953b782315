/*
 * Keeps extra building spots open where house furniture once stood, and packs up pieces placed on
 * them. Use and Changed only set flags. Tick does a pass while a change is pending, at most once
 * per RetrySeconds, and keeps the pass pending when the config is not ready yet. OpenAndClose
 * opens each spot named in _shown by copying the box and poses of the best-scoring game spot under
 * the BuildingPos transform, and it closes every other spot that still has a box or a map entry.
 * The Read methods rebuild the shared sets from scratch on every call, and ReportOnce keeps each
 * failure to one log line.
 */
using System;
using System.Collections.Generic;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using PackageBank.Core;
using UnityEngine;
using Object = UnityEngine.Object;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace PackageBank.Adapters;

internal sealed partial class FixtureSpotsLive(
    Func<long, string?> packUp,
    Action<IReadOnlySet<int>> setDownBoxed,
    Action forgetKept,
    Action<string> log)
{
    /// <summary>
    /// Least gap between two passes of Tick; a pass that must be retried runs again only after this
    /// gap.
    /// </summary>
    private const float RetrySeconds = 1f;
    private const string SpotRootName = "BuildingPos";

    private readonly Func<long, string?> _packUp = packUp;
    private readonly Action<IReadOnlySet<int>> _setDownBoxed = setDownBoxed;
    private readonly Action _forgetKept = forgetKept;
    /// <summary>
    /// Keys already logged: an action plus an exception type from ReportOnce, or "template " plus a
    /// spot name from Show.
    /// </summary>
    private readonly HashSet<string> _reported = [];
    /// <summary>
    /// Ids of pieces whose pack-up failed, so each is named once until the settings version
    /// changes.
    /// </summary>
    private readonly HashSet<long> _refused = [];
    private readonly Action<string> _log = log;

    /// <summary>
    /// Spot name to its copied box; the name matches the box's own GameObject name, which FindRoot
    /// relies on.
    /// </summary>
    private readonly Dictionary<string, GameObject> _boxes = [];
    /// <summary>
    /// Spot name to the instance id of the live piece standing on it; the last piece read wins.
    /// </summary>
    private readonly Dictionary<string, long> _taken = [];
    private IReadOnlyList<FixtureSpot> _spots = [];
    private readonly HashSet<string> _takenNames = [];
    private readonly HashSet<int> _demolished = [];
    private readonly HashSet<string> _pointsOnMap = [];
    /// <summary>
    /// OpenAndClose opens exactly the spots named here and closes every other spot.
    /// </summary>
    private readonly HashSet<string> _shown = [];

    private nint _guidance;
    private nint _table;
    private int _tableVersion = -1;
    private nint _map;
    private Transform? _root;
    /// <summary>
    /// Unscaled time before which Tick does nothing; Changed sets it to 0 so the next Tick runs at
    /// once.
    /// </summary>
    private float _nextTry;
    /// <summary>
    /// Starts true so the first Tick does a pass; volatile so a write from another thread is seen
    /// by Tick.
    /// </summary>
    private volatile bool _isChanged = true;
    private volatile bool _isOn;
    private volatile bool _isUninstalling;
    // what it was last built from, and what it is built from now
    private volatile int _settingsVersion;
    private int _usedVersion;

    /// <summary>
    /// Bumps _settingsVersion, so the next pass clears _refused and calls _forgetKept before doing
    /// its work.
    /// </summary>
    public void Use(bool isOn, bool isUninstalling)
    {
        _isOn = isOn;
        _isUninstalling = isUninstalling;
        _settingsVersion++;
        Changed();
    }

    public void Changed()
    {
        _nextTry = 0;
        _isChanged = true;
    }

    public void Tick()
    {
        if (!_isChanged) return;
        if (Time.unscaledTime < _nextTry) return;
        // Cleared before the work, so a Changed call made during the pass is not lost.
        _isChanged = false;
        // Example: a pass at 10.0 with no ConfigManager sets _isChanged again, so the next pass
        // runs at 11.0 or later.
        _nextTry = Time.unscaledTime + RetrySeconds;
        if (_usedVersion != _settingsVersion)
        {
            _usedVersion = _settingsVersion;
            _refused.Clear();
            _forgetKept();
        }
        try
        {
            var config = GameSingleton.Existing<ConfigManager>();
            if (config is null) { _isChanged = true; return; }
            EnsureRows(config);
            // A false result keeps the pass pending, so it is retried after RetrySeconds.
            if (!ApplyHome(config)) _isChanged = true;
        }
        catch (Exception ex)
        {
            // An exception leaves _isChanged false, so no retry happens until Changed is called.
            ReportOnce("keeping the spots where house furniture stood", ex);
        }
    }

    public void BeforeLoad()
    {
        try
        {
            var config = GameSingleton.Existing<ConfigManager>();
            if (config is not null) EnsureRows(config);
            // Forces the next Tick to run at once, whether or not a config was found.
            Changed();
        }
        catch (Exception ex)
        {
            ReportOnce("adding the spot rows before a load", ex);
        }
    }

    /// <summary>
    /// Plans the spots again when the game's guidance table is new, and puts a slot row for each
    /// spot into the config's slot table whenever the game made a new one or changed it.
    /// </summary>
    private void EnsureRows(ConfigManager config)
    {
        var guidance = config._Config_GuidanceFurniture_Dict;
        if (guidance is not null && guidance.Pointer != _guidance)
        {
            _spots = FixtureSpots.Plan(HomeFixtures.Rows(config, guidance));
            _guidance = guidance.Pointer;
            _table = 0; // the new plan needs its rows even in the same table
        }
        var table = config._mapSlotByName;
        if (table is null || (table.Pointer == _table && table._version == _tableVersion)) return;
        foreach (var spot in _spots) table[spot.Name] = NewRow(spot);
        _table = table.Pointer;
        _tableVersion = table._version;
    }

    /// <summary>
    /// One pass at home: reads the taken spots, the demolished fixtures and the points on the map;
    /// while uninstalling, packs up the pieces on our spots and sets the boxed fixtures down; then
    /// opens and closes the spots. False when the pass could not finish.
    /// </summary>
    private bool ApplyHome(ConfigManager config)
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var agents = world?._AgentManager;
        var role = agents?.GetLeadingRole();
        if (world is null || agents is null || role is null) return FixtureSpots.IsPassDone(false, false, false);
        if (!HomeFixtures.IsAtHome(config, role)) return FixtureSpots.IsPassDone(true, false, false);
        var build = AgentTools.GetAgentComponent<BuildComponent>(role);
        var user = role.GetAgentComponent<UserComponent>();
        var map = user is null ? null : config.Get_Config_Map(user.MapConfigId);
        if (build is null || map is null) return FixtureSpots.IsPassDone(true, true, false);
        // Boxes made for another map are forgotten, and FindRoot sweeps any left in the scene.
        if (map.Pointer != _map)
        {
            _boxes.Clear();
            _root = null;
            _map = map.Pointer;
        }
        ReadTaken(agents);
        ReadDemolished(build);
        ReadPointsOnMap(map);
        if (_isUninstalling)
        {
            PackUp();
            // Read again, so only a spot whose piece stayed keeps its fixture from going back.
            ReadTaken(agents);
            _setDownBoxed(FixturesUnderTakenSpots());
        }
        FixtureSpots.Shown(_spots, _demolished, _pointsOnMap, _takenNames, _isOn, _isUninstalling, _shown);
        OpenAndClose(config, map);
        return FixtureSpots.IsPassDone(true, true, FindRoot() is not null);
    }

    /// <summary>
    /// Builds the config slot row for a spot: its Id, Name and Type, its Floor as MapID, both open
    /// flags set, room 0, not extendable and an empty unlock tag.
    /// </summary>
    private static Config_MapSlot NewRow(FixtureSpot spot) =>
        new()
        {
            ID = spot.Id,
            MapID = spot.Floor,
            Name = spot.Name,
            IsOpen = true,
            DemoTwoIsOpen = true,
            Type = spot.Type, Room = 0, IsExtendable = false, UnlockTag = "", TowerRow = 0,
        };

    private void OpenAndClose(ConfigManager config, Config_Map map)
    {
        var poses = map._BuildingNodeMap_k__BackingField; // the game's own open spots
        foreach (var spot in _spots)
        {
            // Unity's != null also treats a destroyed box as missing, so that spot is built again.
            var has = _boxes.TryGetValue(spot.Name, out var box) && box != null;
            var open = poses?.ContainsKey(spot.Name) == true;
            // A wanted spot with a live box is left alone. An unwanted spot is hidden if it has a
            // box or a game map entry, so leftovers from either side are removed.
            if (_shown.Contains(spot.Name))
            {
                if (!has) Show(config, map, spot);
            }
            else if (has || open)
                Hide(map, spot);
        }
    }

    private void ReadTaken(AgentManager agents)
    {
        // Both collections are cleared before they are filled, so pieces that are gone since the
        // last read drop out.
        var all = agents.GetAllFurnitures();
        _taken.Clear();
        _takenNames.Clear();
        for (var i = 0; all is not null && i < all.Count; i++)
        {
            var furniture = all[i];
            // Dead pieces and pieces without a slot name are ignored, and so are pieces on slots
            // that are not ours.
            if (furniture is null || furniture.IsDead) continue;
            var name = AgentTools.GetAgentComponent<SlotComponent>(furniture)?._SlotName_k__BackingField;
            if (name is null) continue;
            if (!FixtureSpots.IsOurs(name)) continue;
            _taken[name] = furniture.InstanceId;
            _takenNames.Add(name);
        }
    }

    private HashSet<int> FixturesUnderTakenSpots()
    {
        // Furniture ids of the spots that have a piece on them; spots that share a FurnitureId
        // count once.
        var boxed = new HashSet<int>();
        foreach (var spot in _spots)
        {
            if (!_takenNames.Contains(spot.Name)) continue;
            boxed.Add(spot.FurnitureId);
        }
        return boxed;
    }

    private void PackUp()
    {
        foreach (var (name, id) in _taken)
        {
            // A successful pack-up is not recorded here; the piece leaves _taken only when
            // ReadTaken runs again.
            if (_refused.Contains(id)) continue; // named once
            // Gives null on success, or a reason for the failure.
            var why = _packUp(id);
            if (why is not null)
            {
                _refused.Add(id);
                _log($"Uninstall prep: piece {id} on {name} was not packed up ({why}). Pack it up or remove it yourself before you remove PackageBank.dll.");
            }
            else
            {
                _log($"Uninstall prep: packed up piece {id} from {name} into a yard package");
            }
        }
    }

    private void ReadDemolished(BuildComponent build)
    {
        var demolished = build.GetDemolishedGuidanceIds();
        _demolished.Clear();
        // A null result leaves the set empty.
        if (demolished is null) return;
        var found = demolished.GetEnumerator();
        while (found.MoveNext()) _demolished.Add(found.Current);
    }

    private void ReadPointsOnMap(Config_Map map)
    {
        var nodes = map._NodeMap_k__BackingField;
        _pointsOnMap.Clear();
        if (nodes is null) return;
        foreach (var spot in _spots)
            if (nodes.ContainsKey(spot.Point)) _pointsOnMap.Add(spot.Point);
    }

    private void Show(ConfigManager config, Config_Map map, FixtureSpot spot)
    {
        var poses = map._BuildingNodeMap_k__BackingField;
        var turns = map._BuildingNodeRotationMap_k__BackingField;
        var actionPoses = map._BuildingNodeActionPosMap_k__BackingField;
        var actionTurns = map._BuildingNodeActionRotationMap_k__BackingField;
        var nodes = map._NodeMap_k__BackingField;
        // If any map is missing, the spot stays shut and nothing is logged; a later pass can try
        // again.
        if (poses is null || turns is null || actionPoses is null || actionTurns is null || nodes is null) return;
        if (!nodes.TryGetValue(spot.Point, out var position)) return;
        var nodeTurns = map._NodeRotationMap_k__BackingField;
        Quaternion rotation;
        // With no stored node rotation, identity is used.
        if (nodeTurns is null || !nodeTurns.TryGetValue(spot.Point, out rotation))
            rotation = Quaternion.identity;
        var root = FindRoot();
        if (root is null) return;
        // The missing template is logged once for each spot name.
        if (Template(config, map, root, spot, position) is not { } template)
        {
            if (_reported.Add("template " + spot.Name))
                _log($"build spot {spot.Name} has no game spot of its size to copy its box from, so it stays shut");
            return;
        }
        // from is the template's pose and to is the new spot's pose; the template's action point
        // and child box are carried through SpotMath.Follow from one pose to the other.
        var from = PoseOf(poses[template.Name],
            turns.TryGetValue(template.Name, out var fromTurn) ? fromTurn : Quaternion.identity);
        var to = PoseOf(position, rotation);
        // The spot enters the game's open maps before its box exists; this entry is what
        // OpenAndClose checks as open.
        poses[spot.Name] = position;
        turns[spot.Name] = rotation;
        // The action pose is copied only when the template has an action position; a missing
        // action rotation falls back to identity.
        if (actionPoses.TryGetValue(template.Name, out var actionPosition))
        {
            var actionTurn = actionTurns.TryGetValue(template.Name, out var turn) ? turn : Quaternion.identity;
            var action = SpotMath.Follow(from, to, PoseOf(actionPosition, actionTurn));
            actionPoses[spot.Name] = ToUnity(action.Position);
            actionTurns[spot.Name] = ToUnity(action.Rotation);
        }
        var box = Object.Instantiate(template.Child.gameObject, root);
        var pose = SpotMath.Follow(from, to, PoseOf(template.Child.position, template.Child.rotation));
        // Named after the spot, so _boxes and the leftover sweep in FindRoot recognise it.
        box.name = spot.Name;
        box.transform.SetPositionAndRotation(ToUnity(pose.Position), ToUnity(pose.Rotation));
        _boxes[spot.Name] = box;
        LayoutScreen.Join(root, box);
        _log($"build spot {spot.Name} opened where furniture {spot.FurnitureId} stood (box copied from {template.Name})");
    }

    private void Hide(Config_Map map, FixtureSpot spot)
    {
        // Each map is skipped when null, so Hide also works on a spot that is half open.
        map._BuildingNodeMap_k__BackingField?.Remove(spot.Name);
        map._BuildingNodeRotationMap_k__BackingField?.Remove(spot.Name);
        map._BuildingNodeActionPosMap_k__BackingField?.Remove(spot.Name);
        map._BuildingNodeActionRotationMap_k__BackingField?.Remove(spot.Name);
        LayoutScreen.Leave(spot.Name);
        // Only a box that is still alive is destroyed. The log line below is written even when
        // nothing was removed.
        if (_boxes.Remove(spot.Name, out var box) && box != null)
            Object.Destroy(box);
        _log($"build spot {spot.Name} closed");
    }

    /// <returns>The game's own spot that scores best for the spot, or none.</returns>
    private static (string Name, Transform Child)? Template(
        ConfigManager config, Config_Map map, Transform root,
        FixtureSpot spot, Vector3 position)
    {
        var slots = config._mapSlotByName;
        var poses = map._BuildingNodeMap_k__BackingField;
        (string Name, Transform Child)? best = null;
        var bestScore = float.MaxValue;
        if (slots is null || poses is null) return null;
        // Our own copies are skipped, so a copied box is never the template for another spot. A
        // child needs a slot row and a building position to be scored.
        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            var name = child.name;
            if (FixtureSpots.IsOurs(name)) continue;
            if (!slots.TryGetValue(name, out var slot) || slot is null) continue;
            if (!poses.TryGetValue(name, out var from)) continue;
            var score = FixtureSpots.TemplateScore(spot, slot.Type, slot.MapID,
                Vector3.Distance(from, position));
            // TemplateScore gives null for an unfit child. The lowest score wins; on a tie the
            // earlier child is kept, since an equal score is skipped.
            if (score is not { } s || s >= bestScore) continue;
            best = (name, child);
            bestScore = s;
        }
        return best;
    }

    /// <summary>
    /// Copies each component as is, keeping quaternion order x, y, z, w; the ToUnity methods
    /// convert back the same way.
    /// </summary>
    private static SpotPose PoseOf(Vector3 position, Quaternion rotation) =>
        new(new(position.x, position.y, position.z), new(rotation.x, rotation.y, rotation.z, rotation.w));

    private static Vector3 ToUnity(System.Numerics.Vector3 position) =>
        new(position.X, position.Y, position.Z);

    private static Quaternion ToUnity(System.Numerics.Quaternion rotation) =>
        new(rotation.X, rotation.Y, rotation.Z, rotation.W);

    private Transform? FindRoot()
    {
        // Unity's equality makes a destroyed root count as null, so it is looked up again after
        // its scene goes away.
        if (_root != null) return _root;
        _root = SpotRoot();
        if (_root == null) return null;
        for (var i = _root.childCount - 1; i >= 0; i--) // a build room left by a reload or a mod
            if (FixtureSpots.IsOurs(_root.GetChild(i).name) && !_boxes.ContainsKey(_root.GetChild(i).name))
                Object.Destroy(_root.GetChild(i).gameObject);
        return _root;
    }

    private static Transform? SpotRoot()
    {
        // The first match wins. It is taken from a scene root's direct child or from one level
        // deeper, in loaded scenes only.
        for (var i = 0; i < UnitySceneManager.sceneCount; i++)
        {
            var scene = UnitySceneManager.GetSceneAt(i);
            if (!scene.isLoaded) continue;
            foreach (var root in scene.GetRootGameObjects())
            {
                var t = root.transform;
                var direct = t.Find(SpotRootName);
                if (direct is not null) return direct;
                for (var j = 0; j < t.childCount; j++)
                {
                    var inner = t.GetChild(j).Find(SpotRootName);
                    if (inner is not null) return inner;
                }
            }
        }
        return null;
    }

    private void ReportOnce(string what, Exception ex)
    {
        // Keyed by the action and the exception type, so the same step failing with another
        // exception type is logged again.
        if (_reported.Add(what + ex.GetType().FullName))
            _log($"{what} failed (reported once): {ex}");
    }
}

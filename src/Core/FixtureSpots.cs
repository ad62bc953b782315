/*
 * Turns catalogue rows into planned fixture spots, one per eligible furniture id, each with an id
 * offset from FirstId and a name built from NamePrefix. Shown then checks a plan against the
 * points on the map, the taken names and the demolished ids, and refills a set the caller holds so
 * it can be reused each pass. TemplateScore ranks the game's templates for a spot: other types are
 * rejected and other floors fall behind same-floor ones. FloorOf gives the floor stored on each
 * spot, and IsOurs recognises planted instances by the same prefix that Plan gives them.
 */
namespace PackageBank.Core;

/// <summary>
/// One fixture, seen once: who it is, what it catalogues as, where it stands.
/// <paramref name="Point" /> is a point <em>name</em>, not a <c>MapPointId</c>.
/// </summary>
public sealed record FixtureSpot(int FurnitureId, int Id, string Name, int Type, int Floor, string Point);

/// <summary>
/// The proxy instances we plant for fixtures, by name + id + the piece at the spot:
/// which rows get one, which are shown, and how a template scores against one.
/// </summary>
public static class FixtureSpots
{
    /// <summary>
    /// What every one of ours is named — and the only test for one.
    /// Ordinal: every place that checks ours checks it the same way.
    /// </summary>
    public const string NamePrefix = "PackageBank_Fixture_";

    /// <summary>
    /// Added to the furniture id to form a spot's Id, so furniture 42 gets Id 9_500_042.
    /// </summary>
    public const int FirstId = 9_500_000;

    /// <summary>
    /// Basement and Upstairs equal the map-point ids that FloorOf keeps as floors of their own;
    /// every other id falls to GroundFloor.
    /// </summary>
    public const int GroundFloor = 1;
    public const int Basement = 101;
    public const int Upstairs = 102;

    /// <summary>The range of slot types that get a spot (1–7).</summary>
    private const int FirstSpotType = 1;
    private const int LastSpotType = 7;

    /// <summary>
    /// What the nearest spot <em>of a different floor</em> has to beat to be taken: added to its
    /// distance, so a template on the spot's own floor wins first.
    /// </summary>
    private const float OtherFloorPenalty = 1000f;

    /// <summary>
    /// Where each eligible fixture should stand — name, type and floor from its row, the point by
    /// name. Distinct pieces only, one spot per furniture id, in row order.
    /// </summary>
    public static IReadOnlyList<FixtureSpot> Plan(IEnumerable<FixtureRow> rows)
    {
        var plan = new List<FixtureSpot>();
        // Guards against duplicate furniture ids, so the first eligible row for an id wins and
        // later rows are skipped.
        var seen = new HashSet<int>();
        foreach (var row in rows)
        {
            // Short-circuit order matters: seen.Add runs only after the eligibility and point
            // checks pass, so an ineligible row never reserves its id and a later eligible row
            // with the same id still gets a spot.
            if (!GetsSpot(row) || row.PosPoint is not { } point || !seen.Add(row.FurnitureId))
            {
                continue;
            }
            // For row 42 on map point 101 this gives Id 9_500_042, Name "PackageBank_Fixture_42"
            // and floor 101; on map point 5 the floor would be 1.
            plan.Add(new FixtureSpot(
                row.FurnitureId, FirstId + row.FurnitureId, NamePrefix + row.FurnitureId, row.SlotType,
                FloorOf(row.MapPointId), point));
        }
        return plan;
    }

    /// <summary>
    /// Whether a row gets a spot: position type 1, furniture (<c>MapType</c> 1), both move and
    /// remove, not a loot seed, a slot type in range and a point name to stand at.
    /// </summary>
    public static bool GetsSpot(FixtureRow row)
    {
        // A null row fails the property pattern, and the && stops before PosPoint is read, so the
        // result is false; Plan also matches PosPoint non-null to capture it.
        return row is { PosType: FixtureRepair.MapPointPosType, MapType: PackRules.HomeMapType, HasMove: true, HasRemove: true, IsLootSeed: false }
            and { SlotType: >= FirstSpotType and <= LastSpotType }
            && !string.IsNullOrEmpty(row.PosPoint);
    }

    /// <summary>A spot that is ours — named with <see cref="NamePrefix" />, and nothing else.</summary>
    public static bool IsOurs(string? name) => name is not null && name.StartsWith(NamePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Which spots have a fixture shown: only those whose point is on the map, and of those every
    /// <i>taken</i> one, plus every <i>demolished</i> one while the mode is on and not uninstalling.
    /// </summary>
    public static IReadOnlySet<string> Shown(
        IEnumerable<FixtureSpot> spots,
        IReadOnlySet<int> demolished,
        IReadOnlySet<string> pointsOnMap,
        IReadOnlySet<string> taken,
        bool isOn,
        bool isUninstalling)
    {
        var shown = new HashSet<string>();
        Shown(spots, demolished, pointsOnMap, taken, isOn, isUninstalling, shown);
        return shown;
    }

    /// <summary>
    /// <see cref="Shown(IEnumerable{FixtureSpot},IReadOnlySet{int},IReadOnlySet{string},IReadOnlySet{string},bool,bool)" />
    /// filling a set the caller already holds.
    /// </summary>
    public static void Shown(
        IEnumerable<FixtureSpot> spots,
        IReadOnlySet<int> demolished,
        IReadOnlySet<string> pointsOnMap,
        IReadOnlySet<string> taken,
        bool isOn,
        bool isUninstalling,
        ISet<string> shown)
    {
        // Demolished spots show only while the mode is on and not uninstalling; taken spots show
        // either way.
        var demolishedShows = isOn && !isUninstalling;
        // Cleared first so the caller's reused set reflects only this pass.
        shown.Clear();
        foreach (var spot in spots)
        {
            // A spot whose point is not on the map is never shown, even when it is taken.
            if (!pointsOnMap.Contains(spot.Point))
            {
                continue;
            }
            if (taken.Contains(spot.Name) || (demolishedShows && demolished.Contains(spot.FurnitureId)))
            {
                shown.Add(spot.Name);
            }
        }
    }

    /// <summary>
    /// How a spot looks to one template of the game's own — type one-to-one, then the distance,
    /// with <see cref="OtherFloorPenalty" /> added when the template is on another floor.
    /// </summary>
    public static float? TemplateScore(FixtureSpot spot, int type, int floor, float distance)
    {
        // A type mismatch returns null, so the template is not a candidate at all.
        if (type != spot.Type)
        {
            return null;
        }
        // Same floor at distance 3 scores 3, while another floor at distance 2 scores 1002, so any
        // same-floor template under 1000 away wins.
        return distance + (floor == spot.Floor ? 0f : OtherFloorPenalty);
    }

    /// <summary>
    /// Whether the init pass is done for this round: a round needs a world, and at home also a
    /// box root to put inside.
    /// </summary>
    public static bool IsPassDone(bool hasWorld, bool isAtHome, bool hasBoxRoot) => hasWorld && (!isAtHome || hasBoxRoot);

    /// <summary>
    /// The floor under a map-point id — the basement and the upstairs keep their own id; any
    /// other id is the ground floor.
    /// </summary>
    public static int FloorOf(int mapPointId) => mapPointId is Basement or Upstairs ? mapPointId : GroundFloor;
}

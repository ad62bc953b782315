/*
 * Decides from a piece's catalogue facts whether it may be packed. The slot-0 constant is shared
 * with BoxFor.
 */
namespace PackageBank.Core;

/// <summary>A piece's catalogue facts, as the packing rules read them.</summary>
public sealed record PieceFacts(
    bool HasMove,
    bool HasRemove,
    bool IsRemoveHiddenHere,
    int? MapType,
    int SlotType);

/// <summary>
/// What may be packed: both move and remove present, no hidden removal here, furniture by its
/// MapType (or none known), and a slot type other than 0.
/// </summary>
public static class PackRules
{
    /// <summary>MapType 1 is furniture.</summary>
    public const int HomeMapType = 1;

    /// <summary>SlotType 0 is freed wall or door space.</summary>
    public const int NoSpotSlotType = 0;

    public static bool IsPackable(PieceFacts facts)
    {
        // Move and remove must both be present, and removal must not be hidden at this location.
        var freedHere = facts is { HasMove: true, HasRemove: true, IsRemoveHiddenHere: false };
        // A null MapType is treated as furniture, so a piece with no known map type can still
        // pass.
        var asHomeFurniture = facts.MapType is null or HomeMapType;
        // Move and remove present, not hidden, MapType 2 gives false; the same with MapType 1 and
        // slot 3 gives true.
        return freedHere && asHomeFurniture && facts.SlotType != NoSpotSlotType;
    }
}

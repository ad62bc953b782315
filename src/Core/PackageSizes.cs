/*
 * Maps a slot type and a story flag to a PackageSize and gives each size the key its directory
 * uses. It also recognises home storage nodes by name. All lists sizes largest first, with Defense
 * and Story after them.
 */
namespace PackageBank.Core;

/// <summary>
/// A piece's container, by the two facts the rows carry — its slot type and whether it is a
/// story piece — plus the names the directory keys use. Defense leads.
/// </summary>
public static class PackageSizes
{
    /// <summary>Slot type 10 is the game's Defense kind.</summary>
    public const int DefenseSlotType = 10;

    /// <summary>
    /// The name stem of a home storage slot that IsHomePackageSpot matches.
    /// </summary>
    private const string HomeSpotPrefix = "HomePackage";

    /// <summary>Largest first: the comparison order, and the menu's display order.</summary>
    public static readonly IReadOnlyList<PackageSize> All = new PackageSize[]
    {
        PackageSize.Large,
        PackageSize.Medium,
        PackageSize.Small,
        PackageSize.Defense,
        PackageSize.Story,
    };

    /// <summary>
    /// The container of a row: Defense for slot type 10, Story for a story piece, else by slot type.
    /// </summary>
    public static PackageSize? Of(int slotType, bool isStory)
    {
        // Checked before the story flag, so a story piece on slot 10 counts as Defense.
        if (slotType == DefenseSlotType)
        {
            return PackageSize.Defense;
        }
        if (isStory)
        {
            return PackageSize.Story;
        }
        // Slot 0 maps to Small here, although BoxFor and IsPackable turn slot 0 away on their own;
        // slot 5, 11 or any negative slot gives null.
        return slotType switch
        {
            0 or 1 or 4 or 6 => PackageSize.Small,
            2 or 9 => PackageSize.Medium,
            3 or 7 or 8 => PackageSize.Large,
            _ => null,
        };
    }

    /// <summary>
    /// The name the directory keys take: <c>large/medium/small</c>, <c>story</c> and <c>defense</c>.
    /// </summary>
    public static string Key(PackageSize size) => size switch
    {
        PackageSize.Small => "small",
        PackageSize.Medium => "medium",
        PackageSize.Large => "large",
        PackageSize.Story => "story",
        PackageSize.Defense => "defense",
        _ => throw new ArgumentOutOfRangeException(nameof(size), size, null),
    };

    /// <summary>A home storage slot by its name: <c>HomePackage</c> + digits.</summary>
    public static bool IsHomePackageSpot(string? node)
    {
        // Length above the prefix requires at least one digit: "HomePackage" alone fails,
        // "HomePackage12" passes and "HomePackage1a" fails. Only ASCII digits count, and the
        // comparison is case-sensitive.
        return node is not null
            && node.Length > HomeSpotPrefix.Length
            && node.StartsWith(HomeSpotPrefix, StringComparison.Ordinal)
            && node.Skip(HomeSpotPrefix.Length).All(character => character is >= '0' and <= '9');
    }
}

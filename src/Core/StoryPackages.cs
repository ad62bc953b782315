/*
 * Finds the story groups whose items are all nearly free, from pairs of HouseMin and buy price.
 */
namespace PackageBank.Core;

/// <summary>
/// Story props, grouped by their <c>HouseMin</c>.
/// </summary>
public static class StoryPackages
{
    /// <summary>The highest buy price a story group's items may carry.</summary>
    private const int MaxStoryPrice = 1;

    /// <summary>
    /// The story <c>HouseMin</c> values (above zero) whose every item is bought for at most
    /// <see cref="MaxStoryPrice" />.
    /// </summary>
    public static IReadOnlySet<int> From(IEnumerable<(int HouseMin, int Buy)> items)
    {
        // Pairs with HouseMin of zero or below are dropped first, and a single item over price 1
        // rules out its whole group: {(3,0),(3,1)} keeps 3, {(4,0),(4,2)} drops 4. Empty input
        // gives an empty set.
        return items
            .Where(item => item.HouseMin > 0)
            .GroupBy(item => item.HouseMin)
            .Where(group => group.All(item => item.Buy <= MaxStoryPrice))
            .Select(group => group.Key)
            .ToHashSet();
    }
}

/*
 * Offers one repair as a static method with a two-language display name and description; it runs
 * GameBank.RepairFixturesNow on the bank that Use stored.
 */
using System.ComponentModel;
using ExiledToolkit.Kit;

namespace PackageBank.Adapters;

/// <summary>The repair tool this mod offers: putting back fixtures an older version packed up.</summary>
public static class DevCheats
{
    static GameBank? _bank;

    internal static void Use(GameBank bank) => _bank = bank;

    /// <summary>
    /// Returns the repair's report text, or a fixed notice when Use has not run and there is no
    /// bank.
    /// </summary>
    [DisplayName("Fix the basement entrance and ladders\n修复地下室入口和楼梯")]
    [Description(
        "Puts back any basement entrance, ladder or other fixture with no build spot that Package Bank 0.7.0 packed up, " +
        "and removes its package from the yard or the bank. Use it at home. If nothing is broken, it changes nothing.\n" +
        "把 Package Bank 0.7.0 打包掉的地下室入口、楼梯或其他没有建造位的家具放回原处，并移除屋外空地或仓库里对应的包裹。" +
        "请在家中使用。存档没有问题时不会做任何改动。")]
    public static string FixBasementEntranceAndLadders() =>
        _bank?.RepairFixturesNow() ?? "Package Bank has not started yet";
}

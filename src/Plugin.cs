/*
 * Sets the plugin up when BepInEx loads it. It binds every setting, builds the bank objects so
 * that each shares one log writer, and installs the load, piece-removed, layout and menu patches
 * through one PatchKit. It then registers watchers that pass changed settings to the fixture-spot
 * logic and the bank session. It hands the session, the spots object and the log to a ticker
 * component through static fields. Last, it starts background JIT warm-up of the plugin's own
 * code.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using ExiledToolkit.Game;
using ExiledToolkit.Kit;
using HarmonyLib;
using PackageBank.Adapters;
using PackageBank.Api;
using PackageBank.Core;
using UnityEngine;

namespace PackageBank
{
    /// <summary>
    /// BepInEx loads this plugin only when a plugin with ToolkitGuid and a version within the
    /// ToolkitVersion range is present.
    /// </summary>
    [BepInPlugin(Guid, "Package Bank", Version)]
    [BepInDependency(ToolkitGuid, ToolkitVersion)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance, so every patch this plugin installs is grouped
        /// under this id.
        /// </summary>
        private const string Guid = "com.dev.survivallog.packagebank";
        private const string Version = "0.8.3";
        private const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
        private const string ToolkitVersion = ">=0.19.0";
        private const string LogFileName = "package-bank.log";
        private const string UiSizeName = "PackageBank";
        /// <summary>
        /// Upper bound for each per-size slot setting; all four count settings share the range 0 to
        /// MaxSlots.
        /// </summary>
        private const int MaxSlots = 100;
        private const string CoreNamespace = "PackageBank.Core";
        private const string AdaptersNamespace = "PackageBank.Adapters";
        /// <summary>
        /// DeclaredOnly makes each type yield only the methods it declares, so Prepare visits an
        /// inherited method once, in its declaring type. The other flags cover instance, static,
        /// public and private methods alike.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public override void Load()
        {
            ModUiSize.Bind(Config, UiSizeName, null, null);

            ConfigEntry<bool> limitBySize = Config.Bind("Bank", "LimitBySize", true,
                new ConfigDescription(
                    "Limit how many packages of each size the bank holds, set by LargeSlots, MediumSlots, SmallSlots and DefenseSlots. Set to false for no limit. Story items never have a limit.\n限制仓库中每种尺寸的包裹数量，由 LargeSlots、MediumSlots、SmallSlots 和 DefenseSlots 设置。设为 false 则不限数量。剧情物品始终不限数量。",
                    null, WorldRule.Tag));

            // AcceptableValueRange keeps this and the other three counts between 0 and 100, so a
            // file value outside that range is not used as written.
            ConfigEntry<int> largeSlots = Config.Bind("Bank", "LargeSlots", 4,
                new ConfigDescription(
                    "How many large packages the bank holds while LimitBySize is on. 4 by default, from 0 to 100.\nLimitBySize 开启时仓库可存放的大型包裹数量。默认 4，可设为 0 到 100。",
                    new AcceptableValueRange<int>(0, MaxSlots), WorldRule.Tag));

            ConfigEntry<int> mediumSlots = Config.Bind("Bank", "MediumSlots", 6,
                new ConfigDescription(
                    "How many medium packages the bank holds while LimitBySize is on. 6 by default, from 0 to 100.\nLimitBySize 开启时仓库可存放的中型包裹数量。默认 6，可设为 0 到 100。",
                    new AcceptableValueRange<int>(0, MaxSlots), WorldRule.Tag));

            ConfigEntry<int> smallSlots = Config.Bind("Bank", "SmallSlots", 8,
                new ConfigDescription(
                    "How many small packages the bank holds while LimitBySize is on. 8 by default, from 0 to 100.\nLimitBySize 开启时仓库可存放的小型包裹数量。默认 8，可设为 0 到 100。",
                    new AcceptableValueRange<int>(0, MaxSlots), WorldRule.Tag));

            ConfigEntry<int> defenseSlots = Config.Bind("Bank", "DefenseSlots", 4,
                new ConfigDescription(
                    "How many defense packages (sandbags, spike barriers and other defenses) the bank holds while LimitBySize is on. 4 by default, from 0 to 100.\nLimitBySize 开启时仓库可存放的防御设施包裹（沙包、尖刺障碍等）数量。默认 4，可设为 0 到 100。",
                    new AcceptableValueRange<int>(0, MaxSlots), WorldRule.Tag));

            ConfigEntry<bool> packUp = Config.Bind("Furniture", "PackUp", true,
                new ConfigDescription(
                    "Add Pack up to the click menu on placed furniture, to turn a piece back into its package. Set to false to take the entry away.\n在已摆放家具的点击菜单中加入「打包」，把家具变回包裹。设为 false 则不显示该选项。"));

            ConfigEntry<bool> fixtureSpots = Config.Bind("Furniture", "SpotsWhereFixturesStood", false,
                new ConfigDescription(
                    "Some of the house's own furniture (cabinets, workbenches, the radio) stands on no build spot, so once one is packed up or removed, nothing can go where it stood. Set to true to open a build spot of its size there, so it or anything else that size can go back. Turning it off again opens no new ones; a spot with furniture on it stays.\n房子自带的部分家具（柜子、工作台、收音机）不在建造位上，打包或拆除后，原位置就放不了任何东西。设为 true 则在原位置出现一个同尺寸的建造位，可以把它或其他同尺寸家具放回去。之后再关闭则不再出现新的建造位；已放了家具的建造位会保留。"));

            ConfigEntry<bool> uninstallPrep = Config.Bind("Uninstall", "UninstallPrep", false,
                new ConfigDescription(
                    "Turn this on before you remove Package Bank, then load your save at home. Every piece standing on a spot where house furniture stood is packed into a yard package, since the game without the mod has no such spot. House furniture the game has no package for (the office clutter in the Warehouse Manager's home, for one) goes back where it stood, from the yard or the bank. Then take everything out of the bank, save, quit, and remove PackageBank.dll. package-bank.log lists every piece, and any that could not be packed or put back (one that still holds items, say).\n移除 Package Bank 之前请先打开此项，然后在家中读取存档。所有放在房子原有家具位置建造位上的家具都会打包成屋外空地上的包裹，因为没有此模组时游戏里没有这些建造位。游戏中没有包裹的房子原有家具（比如仓库管理员家里的办公杂物）会从屋外空地或仓库放回原处。然后把仓库里的东西全部取出，存档、退出游戏，再删除 PackageBank.dll。package-bank.log 会列出每件家具，以及无法打包或放回的家具（比如里面还有物品）。"));

            // log.Write is the single logging delegate handed to every component below, so all of
            // them write to the same log.
            ModLog log = new ModLog(Log, LogFileName);

            // The Harmony instance is keyed by Guid, and log.Write lets PatchKit report on its
            // patching.
            PatchKit patches = new PatchKit(new Harmony(Guid), log.Write, 1);
            GameBank bank = new GameBank(new GameShop(log.Write), log.Write);
            BankSession session = new BankSession(bank, new BankPage(log.Write), log.Write);
            // FixtureSpotsLive gets only three bank methods as delegates. It can pack up for
            // uninstall, set down boxed pieces and forget kept ones without holding the bank
            // itself.
            FixtureSpotsLive fixtureSpotsLive = new FixtureSpotsLive(
                bank.PackUpForUninstall, bank.SetDownBoxed, bank.ForgetKept, log.Write);
            // Before a save loads, the bank's BeforeLoad runs first and the fixture spots'
            // BeforeLoad second; the lambda fixes that order.
            LoadRows.Apply(patches, () => { bank.BeforeLoad(); fixtureSpotsLive.BeforeLoad(); });
            // Each piece removal is reported to fixtureSpotsLive.Changed.
            PieceRemoved.Apply(patches, fixtureSpotsLive.Changed);
            LayoutScreen.Apply(patches);
            // Both entries are watched and both are read inside the callback. A change to either
            // one passes the current pair to Use and logs the combined state.
            LiveSettings.Watch(() =>
            {
                fixtureSpotsLive.Use(fixtureSpots.Value, uninstallPrep.Value);
                log.Write((fixtureSpots.Value ? "spots where house furniture stood: on" : "spots where house furniture stood: off")
                    + (uninstallPrep.Value ? ", uninstall prep on" : ""));
            }, fixtureSpots, uninstallPrep);
            PackageBankApi.Use(bank, log.Write);
            DevCheats.Use(bank);
            log.Write("===== Package Bank " + Version + " started");

            // The result of installing the menu patch goes to session.MenuHooked, and
            // session.MenuOpened is the callback the patch calls.
            session.MenuHooked(MenuOpening.Apply(patches, session.MenuOpened));

            // A new BankLimits is built from all six entries on each call. With the defaults and
            // LimitBySize on, the log line reads "limits: 4 large, 6 medium, 8 small, 4 defense,
            // pack up on".
            LiveSettings.Watch(() =>
            {
                BankLimits limits = new BankLimits(
                    limitBySize.Value, largeSlots.Value, mediumSlots.Value, smallSlots.Value,
                    defenseSlots.Value, packUp.Value);
                session.UseLimits(limits);
                log.Write((limits.IsLimited
                    ? $"limits: {limits.Large} large, {limits.Medium} medium, {limits.Small} small, {limits.Defense} defense"
                    : "limits off") + (limits.IsPackUpOn ? ", pack up on" : ", pack up off"));
            }, limitBySize, largeSlots, mediumSlots, smallSlots, defenseSlots, packUp);

            // The static fields are set before AddComponent. Unity creates the component by type
            // and passes it no constructor arguments, so the fields must already hold its inputs.
            BankTicker.Session = session;
            BankTicker.Spots = fixtureSpotsLive;
            BankTicker.Log = log.Write;
            AddComponent<BankTicker>();

            // Warm-up is queued last, after all wiring is done, and Load returns without waiting
            // for it.
            WarmUpInBackground();
        }

        // JIT-compile each method of our own in the background, so none has to be
        // compiled in the middle of opening the bank. Only types in our own
        // namespaces, and no MonoBehaviour types.
        private static void WarmUpInBackground()
        {
            // The work runs on a thread-pool thread. Any exception, including one from GetTypes,
            // ends the rest of the warm-up and is not logged.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    foreach (System.Type type in typeof(Plugin).Assembly.GetTypes())
                    {
                        string space = type.Namespace;
                        // The namespace must match exactly, so types in any deeper namespace under
                        // these two are skipped.
                        if (space != CoreNamespace && space != AdaptersNamespace)
                        {
                            continue;
                        }
                        if (typeof(MonoBehaviour).IsAssignableFrom(type))
                        {
                            continue;
                        }
                        Prepare(type);
                    }
                }
                catch (System.Exception)
                {
                }
            });
        }

        private static void Prepare(System.Type type)
        {
            // An open generic type has no concrete methods to compile without type arguments.
            if (type.ContainsGenericParameters)
            {
                return;
            }
            foreach (MethodInfo method in type.GetMethods(Declared))
            {
                // Abstract methods have no body, and generic method definitions need type
                // arguments before they can be compiled.
                if (method.IsAbstract || method.ContainsGenericParameters)
                {
                    continue;
                }
                // PrepareMethod compiles the method now, so its first real call does not pay the
                // JIT cost.
                RuntimeHelpers.PrepareMethod(method.MethodHandle);
            }
        }
    }
}

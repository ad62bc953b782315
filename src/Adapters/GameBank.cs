/*
 * Implements the bank's game side over the live game objects: it reads the home yard's packages
 * and the bank entries kept as counters in the save, and moves furniture between the yard, the
 * bank and placed pieces. Every public entry point first resolves the loaded world, config, agents
 * and leading role through LoadedGame, and gives up with a logged reason when any of them is
 * missing. The reads State, Read and Print cache their work against pointer, version and count
 * stamps, so a frame with no changes does little work. Writes follow a fixed order: the new record
 * is created first and the old one removed second, with an undo when the second step fails. After
 * any change to the yard or the purchase records, the shop is recounted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ExiledToolkit.Game;
using ExiledToolkit.Web;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using PackageBank.Core;
using UnityEngine;

namespace PackageBank.Adapters;

internal sealed class GameBank : IBankGame
{
    /// <summary>
    /// Passed to ReconcilePackagePoints before every free-spot count, so the count reflects the
    /// reconciled map.
    /// </summary>
    private const string TakeOutReason = "packagebank";

    private readonly Action<string> _log;
    private readonly GameShop _shop;
    private readonly HomeFixtures _fixtures;
    private readonly PackageBoxes _boxes;
    /// <summary>
    /// Names, icons and sizes memoised per config id, under a scope of config pointer, language and
    /// whether icons are loaded. A language switch or the icons arriving therefore gives fresh
    /// entries rather than stale ones.
    /// </summary>
    private readonly KeyedMemo<(nint Config, bool Chinese, bool HasIcons), FurnitureInfo> _furniture;

    // Scanned off the main thread; Icons() takes the result once it is done.
    private readonly Task<(IconIndex? Loaded, string Line)> _iconScan;
    private IconIndex? _icons;
    private bool _iconScanRead;

    private IReadOnlySet<int>? _storyFurniture;
    /// <summary>
    /// Pointer of the config _storyFurniture was built from; a different config rebuilds the set.
    /// </summary>
    private nint _storyConfig;
    private ConfigManager? _describing;   // Describe reads it; Info sets it
    /// <summary>
    /// Agents pointer, yard map pointer, map version and count at the last Spots read.
    /// </summary>
    private (nint Build, nint Points, int Version, int Count) _spotsStamp;
    private bool _hasSpots;                 // the last read found a package for every spot, so the stamp above holds
    /// <summary>
    /// Counters pointer, version and count at the last Contents read; _contents is reused while
    /// they match.
    /// </summary>
    private (nint Counters, int Version, int Count) _contentsStamp;
    private BankContents? _contents;
    /// <summary>
    /// Moves only when the bank's own counters actually differ, and feeds Print.
    /// </summary>
    private long _contentsGeneration;
    private readonly List<HomeSpot> _spots = new();               // built from the Dictionary, never stored in one
    /// <summary>
    /// Starts at -1, so the first count read is always logged, even zero.
    /// </summary>
    private int _loggedHomeCount = -1;
    /// <summary>
    /// Counts down on each failed print, so every failure gives a value no earlier print had.
    /// </summary>
    private long _failedPrint;
    /// <summary>
    /// Compared by reference in NotReady; the reasons passed there are string literals, which C#
    /// interns, so the same reason is the same object.
    /// </summary>
    private string? _loggedNotReady;
    private int _loggedNotReadyMode;

    private readonly HashSet<string> _reportedFailures = new();   // the log says each kind of failure once

    /// <summary>
    /// Describe is the memo's factory; it reads _describing, which Info sets before each lookup.
    /// The icon scan starts here and runs while the game loads.
    /// </summary>
    public GameBank(GameShop shop, Action<string> log)
    {
        _shop = shop;
        _log = log;
        _fixtures = new HomeFixtures(log);
        _boxes = new PackageBoxes(log);
        _furniture = new KeyedMemo<(nint, bool, bool), FurnitureInfo>(Describe);
        _iconScan = WebIcons.StartScan();
    }

    /// <summary>
    /// The language is read outside the try so the fallback state still carries it.
    /// </summary>
    public BankState State()
    {
        bool isChinese = GameLanguage.IsChinese();
        try { return ReadState(isChinese); }
        catch (Exception ex)
        {
            // A screen that has lost its reading must not stay open with stale buttons.
            ReportOnce("read", ex);
            return new BankState(BankPlace.NoGame, false, null, isChinese);
        }
    }

    // Every frame, and the road back out of a failure: if this reported what it could not read as unchanged,
    // the screen would stay drawn from reading before the break until the mode itself changed.
    public long Print()
    {
        // Any failure returns a fresh negative value: -1, then -2, and so on. The screen always
        // sees a change and redraws from its fallback instead of the last good reading.
        try { return ReadPrint(); } catch (Exception ex) { ReportOnce("print", ex); return --_failedPrint; }
    }

    /// <summary>
    /// Failures report under "read", the same kind as State, so only the first of the two gets
    /// logged.
    /// </summary>
    public BankRead Read()
    {
        try { return ReadBank(); }
        catch (Exception ex)
        {
            ReportOnce("read", ex);
            return new BankRead.NoGame();
        }
    }

    /// <summary>
    /// The bank entry is written before the package is destroyed. If destruction throws, whether
    /// the id is still in the yard map decides the outcome: still there, the entry is cleared and
    /// false returned; gone, the entry stays so the package is not lost.
    /// </summary>
    public bool Store(HomePackage package, BankEntry entry, int? shopIndex)
    {
        var counters = Counters();
        var build = Build();
        if (counters is null || build is null) { return false; }
        WriteEntry(counters, entry);
        try
        {
            build.DestroyBagFurniture(package.Id);
            if (package.IsPurchased)
            {
                build.RemovePurchased(package.Id);
            }
        }
        catch (Exception ex)
        {
            ReportOnce("store", ex);
            // When the map still has the id the package was not taken down, so the new entry goes again.
            if (build.PackagePointMap.ContainsKey(package.Id))
            {
                ClearEntry(counters, entry.Slot);
                return false;
            }
            _log($"{package.Name} left the yard before the error, so it stays banked");
        }
        _log($"banked {package.Name} (furniture {package.ConfigId}, package {package.Id}) into slot {entry.Slot}");
        // Menu and shop work come after the bank already holds the package, and a failure here
        // does not undo it.
        try { GameMenu.CloseIfOn(package.Id); } catch (Exception ex) { ReportOnce("close the click menu", ex); }
        // Only purchased packages tell the shop, passing the paid amount and slot type so its
        // refund record follows the package into the bank.
        if (package.IsPurchased) { _shop.Banked(shopIndex, package.ConfigId, package.Paid, SlotTypeOf(package.ConfigId)); }
        _shop.Recount(build);
        return true;
    }

    /// <summary>
    /// Returns the new package id, or 0 when nothing was taken out. The entry is cleared only after
    /// the game has made the package, so every early return leaves the bank unchanged.
    /// </summary>
    public long TakeOut(BankEntry entry)
    {
        try
        {
            var game = LoadedGame();
            var counters = Counters();
            // Checked before counters so the message names the first thing missing.
            if (game is not { } g) { return NotTakenOut(entry, "no game is loaded"); }
            if (counters is null) { return NotTakenOut(entry, "the bank's save record was not found"); }
            var (_, config, agents, role) = g;
            var build = AgentTools.GetAgentComponent<BuildComponent>(role);
            if (build is null) { return NotTakenOut(entry, "the player's build component was not found"); }

            build.ReconcilePackagePoints(TakeOutReason);
            // Zero or fewer free spots refuses before anything is created.
            if (build.GetFreePackagePointCount() <= 0) { return NotTakenOut(entry, "the yard has no free spot"); }

            _boxes.Ensure(config);   // the game makes no package for a banked piece that has no box of its own
            var id = build.CreateBagFurniture(entry.ConfigId, PositionOf(role), false, 0);
            // An id of 0 is the game's sign that no package was made.
            if (id == 0) { return NotTakenOut(entry, "the game made no package for it (it may have no package model)"); }

            ClearEntry(counters, entry.Slot);
            _log($"took slot {entry.Slot} (furniture {entry.ConfigId}) out as package {id}");

            // Restoring the purchase record and colour are separate steps; either may fail without
            // undoing the take-out, which has already happened.
            if (entry.IsPurchased)
            {
                try { build.AddPurchased(id, entry.Source, entry.Paid); }
                catch (Exception ex) { ReportOnce("give back the shop record", ex); }
            }
            try { Dye(agents, id, entry.Dye); }
            catch (Exception ex) { ReportOnce("give back the color", ex); }
            if (entry.IsPurchased)
            {
                _shop.TakenOut(entry.ConfigId, entry.Paid, NameOf(config, entry.ConfigId), Row(config, entry.ConfigId));
            }
            _shop.Recount(build);
            return id;
        }
        catch (Exception ex)
        {
            ReportOnce("take out", ex);
            return 0;
        }
    }

    /// <summary>
    /// The package is created before the standing piece is demolished. If the piece stays up, the
    /// package is destroyed again, so the yard never holds both.
    /// </summary>
    public bool PackUp(PlacedPiece piece)
    {
        try
        {
            var game = LoadedGame();
            if (game is not { } g) { return Refused(piece, "no game is loaded"); }
            var (_, config, agents, role) = g;
            var build = AgentTools.GetAgentComponent<BuildComponent>(role);
            // Looked up before the null checks, but a null build is reported first.
            var furniture = PlacedFurniture(agents, piece.Id);

            if (build is null) { return Refused(piece, "the player's build component was not found"); }
            if (furniture is null) { return Refused(piece, "it is no longer standing"); }

            build.ReconcilePackagePoints(TakeOutReason);
            if (build.GetFreePackagePointCount() <= 0) { return Refused(piece, "the yard has no free spot"); }

            _boxes.Ensure(config);   // the game makes no package for a piece that has no box of its own
            var id = build.CreateBagFurniture(piece.ConfigId, PositionOf(role), false, 0);
            if (id == 0) { return Refused(piece, "the game made no package for it (it may have no package model)"); }

            // The package is in the yard from here. If the piece will not come down, it must not be left there
            // too, or there would be two of it.
            if (!TakeDown(agents, furniture, piece))
            {
                // If the undo itself fails, Undo logs that there may be two of the piece.
                Undo(piece, "remove the new package", () => build.DestroyBagFurniture(id));
                return false;
            }
            _log($"packed up {piece.Name} (furniture {piece.ConfigId}, piece {piece.Id}) as package {id}");

            // All three are work on the package that already exists; it stays whatever the last step did.
            Step("mark the package refundable", () => build.AddPurchased(id, 0, piece.Paid));
            Step("give back the color", () => Dye(agents, id, piece.Dye));
            AfterPackUp(build, piece);
            return true;
        }
        catch (Exception ex)
        {
            ReportOnce("pack up", ex);
            return false;
        }
    }

    // Null when the piece was packed; otherwise why it was not.
    public string? PackUpForUninstall(long id)
    {
        var loaded = LoadedGame();
        if (loaded is not { } game) { return "no game loaded"; }
        var (_, config, agents, _) = game;
        var furniture = PlacedFurniture(agents, id);
        if (furniture is null) { return "the piece was not found"; }

        var configId = furniture.AgentConfigId;
        var row = Row(config, configId);
        // Only checked when the furniture has a config row; a piece without one passes this check.
        if (row is not null && HoldsItems(furniture, row)) { return "it still holds items"; }

        var block = BlockOf(furniture);
        if (block is not null)
        {
            // An empty tip text still blocks; it just gets a generic reason.
            return block.Length > 0 ? block : "the game will not take it down right now";
        }

        var piece = new PlacedPiece(id, configId, NameOf(config, configId), null, furniture.DyeSlot, false, null, false, false, RefundPaid(row));
        // PackUp logs its own detailed reason, and this message covers both ways it can fail.
        return PackUp(piece) ? null : "no free spot in the yard, or it would not come down";
    }

    /// <summary>
    /// Goes straight into the bank without a yard package, so no free spot is needed. The entry is
    /// written before the piece is demolished and cleared again if the piece stays up.
    /// </summary>
    public bool PackUpIntoBank(PlacedPiece piece, BankEntry entry)
    {
        try
        {
            var game = LoadedGame();
            var counters = Counters();
            if (game is not { } g) { return Refused(piece, "no game is loaded"); }
            if (counters is null) { return Refused(piece, "the bank's save record was not found"); }
            var (_, _, agents, role) = g;
            var build = AgentTools.GetAgentComponent<BuildComponent>(role);
            var furniture = PlacedFurniture(agents, piece.Id);

            if (build is null) { return Refused(piece, "the player's build component was not found"); }
            if (furniture is null) { return Refused(piece, "it is no longer standing"); }

            WriteEntry(counters, entry);
            if (!TakeDown(agents, furniture, piece))
            {
                Undo(piece, "clear the new bank entry", () => ClearEntry(counters, entry.Slot));
                return false;
            }
            _log($"packed up {piece.Name} (furniture {piece.ConfigId}, piece {piece.Id}) into slot {entry.Slot}");
            AfterPackUp(build, piece);
            return true;
        }
        catch (Exception ex)
        {
            ReportOnce("pack up into the bank", ex);
            return false;
        }
    }

    /// <summary>
    /// Success is judged only by whether the agent is gone from the manager afterwards. A throw
    /// from the demolish call is therefore reported but does not decide the result on its own.
    /// </summary>
    private bool TakeDown(AgentManager agents, Furniture furniture, PlacedPiece piece)
    {
        try { AE_DisableFurniture.DemolishFurniture(furniture); }
        catch (Exception ex) { ReportOnce("take the furniture down", ex); }

        // Its body is gone but the entry is not, so finish the removal.
        if (agents.GetAgent(piece.Id) != null && PlacedFurniture(agents, piece.Id) is null)
        {
            Step("finish taking the furniture down", () => agents.RemoveFurniture(piece.Id));
        }

        var gone = agents.GetAgent(piece.Id) == null;
        if (!gone) { _log($"{piece.Name} (piece {piece.Id}) did not come down, so nothing was packed"); }
        return gone;
    }

    /// <summary>
    /// Always returns 0, the value TakeOut uses for nothing taken out.
    /// </summary>
    private long NotTakenOut(BankEntry entry, string reason)
    {
        _log($"could not take slot {entry.Slot} (furniture {entry.ConfigId}) out: {reason}");
        return 0;
    }

    private bool Refused(PlacedPiece piece, string reason)
    {
        _log($"could not pack up {piece.Name} (furniture {piece.ConfigId}, piece {piece.Id}): {reason}");
        return false;
    }

    /// <summary>
    /// Runs the reversal of a step that already happened; a failure is logged in full each time
    /// rather than once per kind.
    /// </summary>
    private void Undo(PlacedPiece piece, string operation, Action undo)
    {
        try { undo(); }
        catch (Exception ex) { _log($"could not {operation} after {piece.Name} (piece {piece.Id}) stayed up, so there may be two of it: {ex}"); }
    }

    private void AfterPackUp(BuildComponent build, PlacedPiece piece)
    {
        Step("close the click menu", () => GameMenu.CloseIfOn(piece.Id));
        _shop.Recount(build);
    }

    /// <summary>
    /// Runs a follow-up whose failure must not stop the caller; each operation name is logged only
    /// on its first failure.
    /// </summary>
    private void Step(string operation, Action step)
    {
        try { step(); }
        catch (Exception ex) { ReportOnce(operation, ex); }
    }

    /// <summary>
    /// The id must belong to a package agent; any other agent or a missing one is only logged.
    /// </summary>
    private void Dye(AgentManager agents, long id, int dye)
    {
        var package = agents.GetAgent(id)?.TryCast<BagFurniture>();
        if (package is null)
        {
            _log($"package {id} was not found to give back its color");
            return;
        }
        package.DyeSlot = dye;
    }

    /// <summary>
    /// Writes the entry without touching the yard, so it fails only when the save's counters are
    /// missing. The recount is skipped when there is no build component.
    /// </summary>
    public bool Deposit(BankEntry entry)
    {
        var counters = Counters();
        if (counters is null) { return false; }
        WriteEntry(counters, entry);
        var build = Build();
        if (build is not null) { _shop.Recount(build); }
        return true;
    }

    /// <summary>
    /// Empty when no counters exist; otherwise the cached contents, reread only if the counters
    /// changed.
    /// </summary>
    public IReadOnlyList<BankEntry> Entries() => Counters() is { } c ? Contents(c).Entries : Array.Empty<BankEntry>();
    /// <summary>
    /// 0 when no game or build is found, which reads the same as a full yard.
    /// </summary>
    public int FreeSpots() => Build()?.GetFreePackagePointCount() ?? 0;

    /// <summary>
    /// The expedition check comes before the general mode check so that trip gets its own place,
    /// Away. Every other mode except Initial reads as no game.
    /// </summary>
    private BankState ReadState(bool isChinese)
    {
        var loaded = LoadedGame();
        if (loaded is not { } game)
        {
            return NotReady(BankPlace.NoGame, "no game loaded", isChinese);
        }

        var (_, config, _, role) = game;
        var gameMode = game.World.GameModeKey;
        if (gameMode == GameMode.ExpeditionModel)
        {
            return NotReady(BankPlace.Away, "on an expedition", isChinese);
        }
        if (gameMode != GameMode.Initial)
        {
            // The mode number is passed so a change between two other modes logs again under the
            // same reason.
            return NotReady(BankPlace.NoGame, "game mode", isChinese, (int)gameMode);
        }

        var build = AgentTools.GetAgentComponent<BuildComponent>(role);
        var counters = Counters();
        if (build is null) { return NotReady(BankPlace.NoGame, "the character has no build component", isChinese); }
        if (counters is null) { return NotReady(BankPlace.NoGame, "the save's counters are missing", isChinese); }

        // Clearing the last reason means the next shut state logs even if its reason matches the
        // one before.
        _loggedNotReady = null;   // "shut" again means something new
        // Runs on each state read at home; the shop is recounted only when RepairOnce reports a
        // change.
        RepairFixtures(config, game.Agents, role, build, counters);
        return new BankState(BankPlace.Home, _shop.IsOpen(), MenuOpenOn(), isChinese);
    }

    /// <summary>
    /// A failure is reported once and never stops the state read.
    /// </summary>
    private void RepairFixtures(ConfigManager config, AgentManager agents, LeadingRole role, BuildComponent build, Il2CppSystem.Collections.Generic.Dictionary<string, int> counters)
    {
        try
        {
            if (_fixtures.RepairOnce(config, agents, role, build, Contents(counters).Entries,
                    slot => ClearEntry(counters, slot), id => NameOf(config, id)))
            {
                _shop.Recount(build);
            }
        }
        catch (Exception ex) { ReportOnce("set the home's fixtures down again", ex); }
    }

    /// <summary>
    /// Gives box-less furniture a package box in the config as soon as one exists, ahead of any
    /// package being made from it.
    /// </summary>
    public void BeforeLoad()
    {
        try
        {
            var config = GameSingleton.Existing<ConfigManager>();
            if (config is not null) { _boxes.Ensure(config); }
        }
        catch (Exception ex) { ReportOnce("give the pieces with no package a box", ex); }
    }

    /// <summary>
    /// Runs only with a loaded game, counters, a build component, and the player at home. The
    /// result is compared with true, so a null or false result skips the recount.
    /// </summary>
    public void SetDownBoxed(IReadOnlySet<int> blocked)
    {
        try
        {
            var loaded = LoadedGame();
            var counters = Counters();
            if (loaded is not { } game || counters is null) { return; }
            var (_, config, agents, role) = game;
            var build = AgentTools.GetAgentComponent<BuildComponent>(role);
            if (build is null || !HomeFixtures.IsAtHome(config, role)) { return; }
            _boxes.Ensure(config);
            if (_fixtures.SetDownBoxed(config, agents, build, Contents(counters).Entries,
                    slot => ClearEntry(counters, slot), id => NameOf(config, id), _boxes.Boxed, blocked) == true)
            {
                _shop.Recount(build);
            }
        }
        catch (Exception ex) { ReportOnce("set the boxed pieces down for Uninstall prep", ex); }
    }

    /// <summary>
    /// Hands the reset to the fixtures helper.
    /// </summary>
    public void ForgetKept() => _fixtures.ResetKept();

    /// <summary>
    /// Returns a message for the player, never throws. Its checks follow a set order: loaded save,
    /// then home in the Initial mode, then the repair itself. A null outcome is read as the save
    /// still loading.
    /// </summary>
    public string RepairFixturesNow()
    {
        var loaded = LoadedGame();
        if (loaded is not { } game) { return "load a save first"; }
        var (world, config, agents, role) = game;
        var build = AgentTools.GetAgentComponent<BuildComponent>(role);
        var counters = Counters();
        if (build is null || counters is null) { return "load a save first"; }
        if (world.GameModeKey != GameMode.Initial || !HomeFixtures.IsAtHome(config, role))
        {
            return "go home first: the repair only works at home";
        }

        HomeFixtures.Outcome? outcome;
        try
        {
            outcome = _fixtures.Repair(config, agents, build, Contents(counters).Entries,
                slot => ClearEntry(counters, slot), id => NameOf(config, id));
        }
        catch (Exception ex)
        {
            _log($"the repair button failed: {ex}");
            return "the repair failed, see the Package Bank log";
        }
        if (outcome is null) { return "the save is still loading, try again in a moment"; }
        // No recount when nothing was set down.
        if (outcome.SetDown.Count > 0) { _shop.Recount(build); }
        return FixtureRepair.Describe(outcome.SetDown, outcome.Kept);
    }

    // One integer that moves whenever what the screen shows has changed, and only then.
    private long ReadPrint()
    {
        var loaded = LoadedGame();
        if (loaded is not { } game) { return 0; }
        var (world, config, agents, role) = game;
        var build = AgentTools.GetAgentComponent<BuildComponent>(role);
        var counters = Counters();
        if (build is null || counters is null) { return 0; }

        var change = new ChangePrint();
        var yard = build.PackagePointMap;
        change.Add(world.Pointer.ToInt64());
        change.Add(config.Pointer.ToInt64());
        change.Add(agents.Pointer.ToInt64());
        // Called only to bring _contentsGeneration up to date before it is added.
        Contents(counters);
        change.Add(_contentsGeneration);
        AddStamp(ref change, yard);
        AddStamp(ref change, build.PurchaseSourceMap);
        AddStamp(ref change, build.PurchasePaidMap);
        if (yard is not null)
        {
            foreach (var spot in Spots(agents, yard))
            {
                change.Add(spot.Bag.IsShow);
                change.Add(spot.Bag.DyeSlot);
            }
        }
        change.Add(build.GetFreePackagePointCount());
        change.Add(_shop.Print());

        var menu = MenuOpenOn();
        change.Add(menu ?? 0);

        // The placed piece under an open menu is read with the same scope as Read, so its hash
        // follows its name, block and hold state.
        var piece = PieceOf(config, agents, (config.Pointer, GameLanguage.IsChinese(), Icons() is not null), menu);
        change.Add(piece?.GetHashCode() ?? 0);
        change.Add(Icons() is not null);                        // turns the icons on once the scan lands
        return change.Value;
    }

    // A dictionary's version and count move only inside its own mutations; the pointer catches a replaced one.
    private static void AddStamp<TKey, TValue>(ref ChangePrint print, Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>? map)
        where TKey : notnull
    {
        // A missing map adds a single 0 in place of its three values.
        if (map is null) { print.Add(0); return; }
        print.Add(map.Pointer.ToInt64());
        print.Add(map._version);
        print.Add(map.Count);
    }

    /// <summary>
    /// Uses the same mode order as ReadState, returning Away, NoGame or a full Ready read. The
    /// scope tuple is built once and shared by the home, bank and menu reads, so all of them hit
    /// the same memo entries.
    /// </summary>
    private BankRead ReadBank()
    {
        var loaded = LoadedGame();
        if (loaded is not { } game) { return new BankRead.NoGame(); }

        var (world, config, agents, role) = game;
        var gameMode = world.GameModeKey;
        if (gameMode == GameMode.ExpeditionModel)
        {
            return new BankRead.Away();
        }
        if (gameMode != GameMode.Initial)
        {
            return new BankRead.NoGame();
        }

        var build = AgentTools.GetAgentComponent<BuildComponent>(role);
        var counters = Counters();
        if (build is null || counters is null) { return new BankRead.NoGame(); }

        var contents = Contents(counters);
        var scope = (config.Pointer, GameLanguage.IsChinese(), Icons() is not null);
        var home = ReadHome(config, agents, build, scope);
        var banked = new List<BankedPackage>(contents.Entries.Count);
        foreach (var entry in contents.Entries)
        {
            var info = Info(config, scope, entry.ConfigId);
            banked.Add(new BankedPackage(entry, info.Name, info.Icon, info.Size));
        }
        var menu = MenuOpenOn();
        return new BankRead.Ready(new Bank(home, banked, contents.Bonus, build.GetFreePackagePointCount(), _shop.Rows(), menu,
            PieceOf(config, agents, scope, menu)));
    }

    /// <summary>
    /// Returns null when no menu is open or the read fails, so a bad piece never breaks the whole
    /// bank read.
    /// </summary>
    private PlacedPiece? PieceOf(ConfigManager config, AgentManager agents, (nint, bool, bool) scope, long? menuOn)
    {
        if (menuOn is not { } id) { return null; }
        try { return ReadPiece(config, agents, scope, id); }
        catch (Exception ex) { ReportOnce("read the placed furniture", ex); return null; }
    }

    /// <summary>
    /// Returns null for a missing or hidden piece, one with no config row, or one the pack rules
    /// refuse.
    /// </summary>
    private PlacedPiece? ReadPiece(ConfigManager config, AgentManager agents, (nint, bool, bool) scope, long id)
    {
        var furniture = PlacedFurniture(agents, id);
        if (furniture is null) { return null; }   // closed, demolished, or never existed
        var configId = furniture.AgentConfigId;
        var row = Row(config, configId);
        if (row is null || !PackRules.IsPackable(FactsOf(config, furniture, row))) { return null; }

        var info = Info(config, scope, configId);
        // Story status comes from the item table, the guidance flag, or being the only anchor of a
        // main event for that config id.
        var story = StoryFurniture(config).Contains(configId) || furniture.IsGuidanceFurniture || furniture.IsSoleMainEventAnchor(configId);
        return new PlacedPiece(id, configId, info.Name, info.Size, furniture.DyeSlot, HoldsItems(furniture, row), BlockOf(furniture), story,
            IsInLayout(),
            RefundPaid(row));
    }

    // The game's own reads, for the facts the rule needs that the adapter must not decide itself.
    private static PieceFacts FactsOf(ConfigManager config, Furniture furniture, Config_Furniture row)
        => new(row.MoveFunc is { Count: > 0 }, row.RemoveFunc is { Count: > 0 }, furniture.IsDemolishHiddenOutsideEndless(), MapTypeOf(config, furniture.MapConfigId), row.SlotType);

    /// <summary>
    /// Map ids of zero or below have no map point, so the type is null.
    /// </summary>
    private static int? MapTypeOf(ConfigManager config, int mapId) => mapId > 0 ? config.Get_Config_MapPoint(mapId)?.Type : null;

    /// <summary>
    /// True only while a world exists and is in plan mode.
    /// </summary>
    private static bool IsInLayout()
        => GameSingleton.Existing<BattleLogicWorld>()?.IsPlanMode == true;

    /// <summary>
    /// A hidden agent counts as not placed, as does an agent that is not furniture.
    /// </summary>
    private static Furniture? PlacedFurniture(AgentManager agents, long id)
    {
        return agents.GetAgent(id)?.TryCast<Furniture>() is { IsShow: true } furniture ? furniture : null;
    }

    /// <summary>
    /// Only furniture whose row has a bag id can hold items; others skip the item lookup.
    /// </summary>
    private static bool HoldsItems(Furniture furniture, Config_Furniture row)
    {
        if (row.BagId <= 0) return false;
        var items = GameSingleton.Existing<BattleLogicWorld>()?.ItemManager?.GetItemDataList(furniture.InstanceId);
        return items is { Count: > 0 };
    }

    // null when the game would let it go; the tip's words otherwise.
    private static string? BlockOf(Furniture furniture)
    {
        // A plant blocks removal in any state other than Normal or Waiting, and then gets the
        // game's own planting text.
        var plant = AgentTools.GetAgentComponent<PlantComponent>(furniture);
        if (plant is not null && plant.State is not (PlantState.Normal or PlantState.Waiting))
        {
            return GameKey.Text_FF_PlantingCantRemove;
        }

        return AE_DisableFurniture.TryGetDemolishBlockTip(furniture, out var tip)
            ? GameNames.NonEmpty(tip) ?? ""
            : null;
    }

    /// <summary>
    /// One entry per spot from Spots, in id order. A hidden package is flagged by !IsShow. Purchase
    /// status is read from the source map, so the paid amount and source are read only when that
    /// map has the spot; otherwise PAID_UNKNOWN and 0 are used.
    /// </summary>
    private List<HomePackage> ReadHome(ConfigManager config, AgentManager agents, BuildComponent build, (nint, bool, bool) scope)
    {
        var home = new List<HomePackage>();
        var spots = build.PackagePointMap;
        if (spots is null) { return home; }

        var sources = build.PurchaseSourceMap;   // from the record the game itself writes with AddPurchased
        foreach (var (pointId, bag, configId) in Spots(agents, spots))
        {
            var info = Info(config, scope, configId);
            var purchased = sources?.ContainsKey(pointId) == true;
            home.Add(new HomePackage(pointId, configId, info.Name, info.Icon, info.Size, !bag.IsShow, purchased, purchased ? build.GetPurchasePaid(pointId) : BuildComponent.PAID_UNKNOWN, purchased ? sources![pointId] : 0, bag.DyeSlot));
        }
        return home;
    }

    // Every spot the map holds, each with its own package; read again only when the map or the agents change.
    private List<HomeSpot> Spots(AgentManager agents, Il2CppSystem.Collections.Generic.Dictionary<long, string> points)
    {
        var stamp = (agents.Pointer, points.Pointer, points._version, points.Count);
        // Reuse needs a matching stamp and a complete last read. For example, with three spots and
        // one agent not yet spawned, complete is false and the next call reads again even though
        // the map did not move.
        if (_hasSpots && stamp == _spotsStamp)
        {
            return _spots;
        }

        var complete = true;
        _spots.Clear();                                     // reuse instead of a new list
        var probe = points.GetEnumerator();
        while (probe.MoveNext())
        {
            var current = probe.Current;
            // Spots that are not home package spots are left out by their map value.
            if (!PackageSizes.IsHomePackageSpot(current.Value)) continue;
            var bag = agents.GetAgent(current.Key)?.TryCast<BagFurniture>();
            if (bag is null) { complete = false; continue; }   // a spot with no live agent: the next pass reads again
            if (bag._IsDoorBox_k__BackingField) { continue; }  // the door box is the game's own
            _spots.Add(new HomeSpot(current.Key, bag, bag._FurnitureConfigId_k__BackingField));
        }
        _spots.Sort(ById);
        _spotsStamp = stamp;
        _hasSpots = complete;
        LogHomeCount(_spots.Count);
        return _spots;
    }

    // "4 packages in the yard" whenever the count changes.
    private void LogHomeCount(int count)
    {
        if (count == _loggedHomeCount) { return; }
        _loggedHomeCount = count;
        _log($"{count} packages in the yard");
    }

    private readonly record struct HomeSpot(long Id, BagFurniture Bag, int ConfigId);

    private sealed record FurnitureInfo(string Name, string? Icon, PackageSize? Size);

    // The dictionary's iteration order is not stable, so the spots are sorted by id.
    private static readonly Comparison<HomeSpot> ById = static (a, b) => a.Id.CompareTo(b.Id);

    /// <summary>
    /// The stamp catches any change to the save counters, including ones that are not the bank's.
    /// The generation moves only when the bank's own entries differ. A game counter outside the
    /// prefix changing therefore rereads here but leaves Print unchanged.
    /// </summary>
    private BankContents Contents(Il2CppSystem.Collections.Generic.Dictionary<string, int> counters)
    {
        var stamp = (counters.Pointer, counters._version, counters.Count);
        if (_contents is not null && stamp == _contentsStamp)
        {
            return _contents;
        }

        var read = BankCounters.Read(Copy(counters));
        if (_contents is null || !read.SameAs(_contents))
        {
            _contentsGeneration++;
        }
        _contents = read;
        _contentsStamp = stamp;
        return read;
    }

    /// <summary>
    /// _describing must be set before Get, because the memo passes Describe only the config id.
    /// </summary>
    private FurnitureInfo Info(ConfigManager config, (nint, bool, bool) scope, int configId)
    {
        _describing = config;
        return _furniture.Get(scope, configId);
    }

    private FurnitureInfo Describe(int configId)
    {
        var config = _describing;
        var row = Row(config, configId);
        // The size needs a row; a missing row gives a fallback name, no size, and an icon resolved
        // from null.
        return new FurnitureInfo(NameOf(config, configId), Icons()?.Resolve(row?.ICON), row is null ? null : PackageSizes.Of(row.SlotType, StoryFurniture(config).Contains(configId)));
    }

    /// <summary>
    /// Built once per config pointer from every item's target furniture id and price, then logged
    /// with its count.
    /// </summary>
    private IReadOnlySet<int> StoryFurniture(ConfigManager config)
    {
        if (_storyFurniture is not null && config.Pointer == _storyConfig)
        {
            return _storyFurniture;
        }

        var entries = new List<(int Target, int Price)>();
        var items = config.Get_Config_Item_All();
        if (items is not null)
        {
            var probe = items.GetEnumerator();
            while (probe.MoveNext())
            {
                var current = probe.Current;
                if (current.Value is { } item) { entries.Add((item.TargetFurnitureID, item.price)); }
            }
        }

        _storyFurniture = StoryPackages.From(entries);
        _storyConfig = config.Pointer;
        _log($"{_storyFurniture.Count} story furniture found");
        return _storyFurniture;
    }

    /// <summary>
    /// Null when the config has no furniture dictionary or no row for the id.
    /// </summary>
    private static Config_Furniture? Row(ConfigManager config, int configId) =>
        config._Config_Furniture_Dict is { } dict && dict.TryGetValue(configId, out var row) ? row : null;

    /// <summary>
    /// Gives -1 when no row exists; otherwise the refund is worked out from the row's furniture and
    /// pawn prices.
    /// </summary>
    private static int RefundPaid(Config_Furniture? row)
        => row is null ? PackRun.PaidUnknown : PackageModels.RefundPaid(row.FurniturePrice, row.PawnPrice);

    // The game's translated name, then its local name, then its raw name.
    private static string NameOf(ConfigManager config, int configId)
    {
        var row = Row(config, configId);
        return GameNames.Translate(config, row?.Name)
            ?? GameNames.NonEmpty(row?.Name_Local) ?? GameNames.NonEmpty(row?.Name) ?? $"Package {configId}";
    }

    /// <summary>
    /// Reads the current config itself, since its callers hold only the id.
    /// </summary>
    private static int? SlotTypeOf(int configId)
    {
        var config = GameSingleton.Existing<ConfigManager>();
        return config is null ? null : Row(config, configId)?.SlotType;
    }

    /// <summary>
    /// Overwrites each key the entry maps to, so writing the same slot twice keeps the last entry.
    /// </summary>
    private static void WriteEntry(Il2CppSystem.Collections.Generic.Dictionary<string, int> counters, BankEntry entry)
    {
        foreach (var (key, value) in BankCounters.Write(entry)) { counters[key] = value; }
    }

    /// <summary>
    /// Removes every key the slot can use; keys already missing are simply skipped.
    /// </summary>
    private static void ClearEntry(Il2CppSystem.Collections.Generic.Dictionary<string, int> counters, int slot)
    {
        foreach (var key in BankCounters.Keys(slot)) { counters.Remove(key); }
    }

    // Only the bank's own counters.
    private static List<KeyValuePair<string, int>> Copy(Il2CppSystem.Collections.Generic.Dictionary<string, int> counters)
    {
        var copy = new List<KeyValuePair<string, int>>();
        var probe = counters.GetEnumerator();
        while (probe.MoveNext())
        {
            var current = probe.Current;
            // Keys are matched by ordinal prefix; null keys are skipped.
            if (current.Key is not null && current.Key.StartsWith(BankCounters.Prefix, StringComparison.Ordinal))
            {
                copy.Add(new KeyValuePair<string, int>(current.Key, current.Value));
            }
        }
        return copy;
    }

    /// <summary>
    /// Null when no current game counter exists.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.Dictionary<string, int>? Counters() =>
        GameCounter.Cur?.GameCounterDict;

    private static BuildComponent? Build()
    {
        var role = LoadedGame()?.Role;
        return role is null ? null : AgentTools.GetAgentComponent<BuildComponent>(role);
    }

    /// <summary>
    /// The tuple exists only when all four parts do, so callers check one nullable instead of four.
    /// </summary>
    private static (BattleLogicWorld World, ConfigManager Config, AgentManager Agents, LeadingRole Role)? LoadedGame()
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var config = GameSingleton.Existing<ConfigManager>();
        var agents = world?._AgentManager;
        var role = agents?.GetLeadingRole();

        return world is null || config is null || agents is null || role is null ? null : (world, config, agents, role);
    }

    /// <summary>
    /// Logs once per change of reason or mode and always returns a closed state at the given place.
    /// For example, "game mode" with mode 3 and then "game mode" with mode 5 logs twice.
    /// </summary>
    private BankState NotReady(BankPlace place, string reason, bool isChinese, int mode = 0)
    {
        // Logged once per change of reason, not every frame.
        if (!ReferenceEquals(reason, _loggedNotReady) || mode != _loggedNotReadyMode)
        {
            _log(mode == 0 ? "bank shut: " + reason : $"bank shut: {reason} {(GameMode)mode}");
            _loggedNotReady = reason;
            _loggedNotReadyMode = mode;
        }
        return new BankState(place, false, null, isChinese);
    }

    // Where a new package stands: where the player is.
    private static Vector3 PositionOf(BaseAgent agent) => AgentTools.GetAgentComponent<TransformComponent>(agent)?.Position ?? Vector3.zero;

    /// <summary>
    /// Never waits on the scan: before it completes this returns null, and afterwards its result is
    /// read directly because the task has finished, once, even when it loaded no icons.
    /// </summary>
    private IconIndex? Icons()
    {
        if (_iconScanRead) { return _icons; }
        if (!_iconScan.IsCompleted) { return null; }

        _log(_iconScan.Result.Line);
        _iconScanRead = true;
        _icons = _iconScan.Result.Loaded;
        return _icons;
    }

    /// <summary>
    /// Null both when no menu is open and when the read fails.
    /// </summary>
    private long? MenuOpenOn()
    {
        try { return GameMenu.OpenOn(); }
        catch (Exception ex) { ReportOnce("read the click menu", ex); return null; }
    }

    /// <summary>
    /// Keyed by operation name, so two different operations that fail with the same exception each
    /// log once.
    /// </summary>
    private void ReportOnce(string operation, Exception ex)
    {
        if (_reportedFailures.Add(operation)) { _log($"{operation} failed (each kind reported once): {ex}"); }
    }
}

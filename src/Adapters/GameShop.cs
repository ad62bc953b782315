/*
 * Reads and edits the game's furniture-shop page state. All access goes through OpenShop, which
 * returns the UI system and the cast shop state only while the page is active. Print and Rows read
 * that state. Banked and TakenOut remove or append package rows and move a slot's used count
 * through Shift. Recount rewrites the capacities and then asks the page to refresh. Each public
 * method catches every exception, logs the first failure of each operation kind through
 * ReportOnce, and returns the value it would return for a closed shop.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using ExiledToolkit.Core;
using ExiledToolkit.Game;
using Il2CppInterop.Runtime;
using PackageBank.Core;

namespace PackageBank.Adapters;

/// <summary>
/// The game's furniture shop page and its package list. Every operation only
/// acts while the page is showing, and every failure is reported once and
/// read as "shop closed".
/// </summary>
internal sealed class GameShop
{
    private static Il2CppSystem.Type _shopPage;

    private static Il2CppSystem.Type _shopState;

    public GameShop(Action<string> log)
    {
        _log = log;
    }

    private static Il2CppSystem.Type ShopPage =>
        _shopPage ??= Il2CppType.Of<WebUI_BuildShop>();

    private static Il2CppSystem.Type ShopState =>
        _shopState ??= Il2CppType.Of<State_Web_BuildShop>();

    public bool IsOpen()
    {
        try
        {
            // A missing UI system counts as closed.
            return GameSingleton.Existing<ReduxUISystem>()?.IsUIActive(ShopPage) ?? false;
        }
        catch (Exception ex)
        {
            ReportOnce("shop check", ex);
            return false;
        }
    }

    /// <summary>
    /// A fingerprint of the open shop's state and package list, 0 when it is
    /// closed, and a new negative value on each failure.
    /// </summary>
    public long Print()
    {
        try
        {
            (ReduxUISystem system, State_Web_BuildShop state)? page = OpenShop(false);

            if (page is null)
            {
                return 0L;
            }

            ChangePrint print = default;

            // Including the state's native address makes a replaced state object give a different
            // print even when its rows look the same.
            print.Add(page.Value.state.Pointer.ToInt64());

            Il2CppSystem.Collections.Generic.List<Data_Web_BuildShop_Package> rows =
                page.Value.state.Packages?.list;

            if (rows is not null)
            {
                print.Add(rows.Pointer.ToInt64());

                // The list's _version, which the list bumps on every change, catches edits that
                // leave the count unchanged.
                print.Add(rows._version);

                print.Add(rows.Count);
            }

            return print.Value;
        }
        catch (Exception ex)
        {
            ReportOnce("shop print", ex);
            // Failures give -1, -2, -3 and so on, so consecutive failures never repeat a print and
            // never equal the closed value 0.
            return --_failedPrint;
        }
    }

    /// <summary>Its rows with their index, product and paid gold, or nothing when it is closed.</summary>
    public IReadOnlyList<ShopRow> Rows()
    {
        try
        {
            (_, State_Web_BuildShop state) = OpenShop(true) ?? (null, null);

            if (state?.Packages is null)
            {
                return null;
            }

            var rows = new List<ShopRow>();

            for (var i = 0; i < state.Packages.Count; i++)
            {
                Data_Web_BuildShop_Package row = state.Packages[i];

                // Rows without a ConfigId are skipped, but i still advances, so each ShopRow keeps
                // its real list position.
                if (row?.ConfigId is not null)
                {
                    rows.Add(new ShopRow(i, row.ConfigId.Value, row.PaidGold));
                }
            }

            return rows;
        }
        catch (Exception ex)
        {
            ReportOnce("shop read", ex);
            return null;
        }
    }

    /// <summary>
    /// Removes a banked package's row from the open shop's list, renumbers the
    /// remaining rows and lowers the used count of its slot type.
    /// </summary>
    public void Banked(int? index, int configId, int paid, int? slotType)
    {
        try
        {
            (ReduxUISystem system, State_Web_BuildShop state)? page = OpenShop(true);

            ObservableCollections.ObservableList<Data_Web_BuildShop_Package> packages =
                page?.state.Packages;

            if (page is null || packages is null)
            {
                return;
            }

            // For example, with rows [5 paid 10, 5 paid 20], remembered index null, configId 5 and
            // paid 20, the result is 1. With paid 30, the result is 0.
            var row = RowToRemove(packages, index, configId, paid);

            if (row < 0)
            {
                return;
            }

            packages.RemoveAt(row);

            // Renumbers every row so that Index equals its position. Removing row 1 of three
            // leaves indexes 0 and 1.
            for (var i = 0; i < packages.Count; i++)
            {
                packages[i].Index = i;
            }

            // Runs only after a row was actually removed, so a missing row never lowers a count.
            Shift(page.Value.state, slotType, -1);
        }
        catch (Exception ex)
        {
            ReportOnce("shop bank", ex);
        }
    }

    /// <summary>Adds a taken-out package as a new row at the end and raises the used count of its slot type.</summary>
    public void TakenOut(int configId, int paid, string name, Config_Furniture row)
    {
        try
        {
            (ReduxUISystem system, State_Web_BuildShop state)? page = OpenShop(true);

            ObservableCollections.ObservableList<Data_Web_BuildShop_Package> packages =
                page?.state.Packages;

            if (page is null || packages is null)
            {
                return;
            }

            // The count taken before Add equals the new row's position, which keeps Index in line
            // with the renumbering done by Banked.
            var taken = new Data_Web_BuildShop_Package { Index = packages.Count, PaidGold = paid };

            taken.ConfigId.Value = configId;

            taken.Name.Value = name;

            // Without a furniture config, the icon and size name are empty and no slot count
            // changes.
            taken.Icon.Value = row?.ICON ?? "";

            taken.SizeName.Value = row is null ? "" : GameKey.GetSlotTypeName(row.SlotType);

            packages.Add(taken);

            Shift(page.Value.state, row?.SlotType, +1);
        }
        catch (Exception ex)
        {
            ReportOnce("shop take out", ex);
        }
    }

    /// <summary>
    /// The row to remove: the remembered index when it still holds the product,
    /// else the first row of the product with the same paid gold, else the
    /// first row of the product; -1 when there is none.
    /// </summary>
    private static int RowToRemove(
        ObservableCollections.ObservableList<Data_Web_BuildShop_Package> packages,
        int? index,
        int configId,
        int paid)
    {
        // A remembered index is used only if it is in range and still holds the same product.
        // Otherwise the rows are searched.
        if (index is int remembered
            && remembered >= 0
            && remembered < packages.Count
            && packages[remembered].ConfigId.Value == configId)
        {
            return remembered;
        }

        var match = -1;

        for (var i = 0; i < packages.Count; i++)
        {
            if (packages[i].ConfigId.Value != configId)
            {
                continue;
            }

            if (packages[i].PaidGold == paid)
            {
                return i;
            }

            // Keeps the first product match as a fallback in case no row has the same paid gold.
            if (match < 0)
            {
                match = i;
            }
        }

        return match;
    }

    /// <summary>
    /// Sets the shop's package capacity and maximum capacity from the game's own
    /// counts, then asks the page to refresh.
    /// </summary>
    public void Recount(BuildComponent build)
    {
        (ReduxUISystem system, State_Web_BuildShop state)? page;

        // Separate try blocks mean a failure while counting still lets the refresh run. Both count
        // failures share the "shop recount" key, so only the first of them is logged.
        try
        {
            page = OpenShop(true);
        }
        catch (Exception ex)
        {
            ReportOnce("shop recount", ex);
            return;
        }

        if (page is null)
        {
            return;
        }

        try
        {
            var count = build.GetPurchaseCount();

            page.Value.state.PackageCapacity.Value = count;

            // The maximum is capped by the build's limit. For example, with limit 40, count 30 and
            // 5 free points, the maximum is 35.
            page.Value.state.PackageMaxCapacity.Value =
                Math.Min(build.GetMaxCapacity(), count + build.GetFreePackagePointCount());
        }
        catch (Exception ex)
        {
            ReportOnce("shop recount", ex);
        }

        try
        {
            // Runs after the values are set, so the page shows the new counts.
            page.Value.system.TriggerStateSubscribe(page.Value.state, true);
        }
        catch (Exception ex)
        {
            ReportOnce("shop refresh", ex);
        }
    }

    /// <summary>The used count for one slot type, clamped at zero.</summary>
    private static void Shift(State_Web_BuildShop state, int? slotType, int by)
    {
        // A null slot type or missing slot list leaves all counts unchanged.
        if (slotType is not int type || state.Slots is null)
        {
            return;
        }

        for (var i = 0; i < state.Slots.Count; i++)
        {
            Data_Web_BuildShop_Slot slot = state.Slots[i];

            if (slot is not null && slot.SlotTypeId == type)
            {
                // Only the first slot with the matching type changes. It never drops below zero,
                // so 0 shifted by -1 stays 0.
                slot.Current.Value = Math.Max(0, slot.Current.Value + by);

                return;
            }
        }
    }

    /// <summary>
    /// The UI system and the shop's state, but only when the shop page is
    /// showing; optionally with its reactive properties initialized.
    /// </summary>
    private static (ReduxUISystem system, State_Web_BuildShop state)? OpenShop(bool prepareValues)
    {
        ReduxUISystem system = GameSingleton.Existing<ReduxUISystem>();

        if (system is null || !system.IsUIActive(ShopPage))
        {
            return null;
        }

        Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, BaseReduxState> states =
            system.reduxStoreLayer?.stateTree;

        if (states is null || !states.TryGetValue(ShopState, out BaseReduxState state))
        {
            return null;
        }

        State_Web_BuildShop shop = state?.TryCast<State_Web_BuildShop>();

        if (shop is null)
        {
            return null;
        }

        if (prepareValues)
        {
            // Callers that read or write the properties' Value pass true, so those properties
            // exist before use.
            shop.EnsureReactivePropertiesInitialized();
        }

        return (system, shop);
    }

    private readonly Action<string> _log;

    /// <summary>
    /// Counts down from 0 and is kept per instance.
    /// </summary>
    private long _failedPrint;

    //Each operation's first failure is reported, once.
    private readonly HashSet<string> _reportedFailures = [];

    private void ReportOnce(string operation, Exception ex)
    {
        // HashSet.Add returns false for an operation already seen, so repeated failures of the
        // same kind are not logged again.
        if (_reportedFailures.Add(operation))
        {
            _log($"{operation} failed (each kind reported once): {ex}");
        }
    }
}

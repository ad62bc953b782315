// One test a job of the plug-in, each run from the start on the sample home, as a player runs it.
using BepInEx.Unity.IL2CPP;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using PackageBank.Adapters;
using Xunit;

namespace PackageBank.Tests;

public class JobTests
{
    /// <summary>
    /// Prefix for the lines that stand for messages from the page, e.g. P + "store|1002" banks the
    /// package with id 1002.
    /// </summary>
    const string P = "page slmod|packagebank|";

    [Fact]
    public void Start_binds_every_setting_hooks_four_patches_and_ticks()
    {
        // Each Play deletes the BepInEx folder before starting, so the config and log files read
        // below come from this run only.
        using var play = new Play();
        var config = File.ReadAllText(Example.Host.ConfigPath);
        // Every setting must be written to the config file as "Key = ", which shows it was bound
        // at start.
        foreach (var key in new[] { "LimitBySize", "LargeSlots", "MediumSlots", "SmallSlots", "DefenseSlots", "PackUp", "SpotsWhereFixturesStood", "UninstallPrep" })
            Assert.Contains(key + " = ", config);
        Assert.Equal(4, play.Out.Count(line => line.StartsWith("log: hooked ")));
        Assert.Contains("log: ===== Package Bank 0.8.3 started", play.Out);
        // With no config file, the defaults are 4 large, 6 medium, 8 small and 4 defense slots,
        // with pack up on.
        Assert.Contains("log: limits: 4 large, 6 medium, 8 small, 4 defense, pack up on", play.Out);
        Assert.Contains(BasePlugin.Components, component => component is BankTicker);
        // The start line goes both to the printed log and to package-bank.log inside the BepInEx
        // folder.
        Assert.Contains("===== Package Bank 0.8.3 started", File.ReadAllText("BepInEx/package-bank.log"));
    }

    [Fact]
    public void Hud_button_shows_at_home_only()
    {
        using var play = new Play();
        // The button is turned on at start at home, off when leaving for an expedition and on
        // again on return.
        Assert.Contains(play.Out, line => line.Contains("__slpkgbank.live(true)"));
        Assert.Contains(play.Run("go expedition"), line => line.Contains("__slpkgbank.live(false)"));
        Assert.Contains(play.Run("go home"), line => line.Contains("__slpkgbank.live(true)"));
        // Unloading the game and running one frame must turn the button off within the last three
        // printed lines.
        GameHost.Unload();
        play.Host.Frame();
        Assert.Contains(play.Out.TakeLast(3), line => line.Contains("__slpkgbank.live(false)"));
    }

    [Fact]
    public void Panel_opens_and_closes_by_button_close_and_esc_and_comes_back_after_a_reload()
    {
        using var play = new Play();
        // Page gives the whole scripts sent to the page; the open call carries the view JSON,
        // which starts with the size limit on and 2 free spots.
        Assert.Contains(play.Page(P + "toggle"), line => line.Contains("__slpkgbank.open({\"limited\":true,\"spots\":2"));
        // Input is held only while the panel is open and is let go on each close.
        Assert.True(InputGate.IsHeld);
        Assert.Contains(play.Run(P + "toggle"), line => line.Contains("__slpkgbank.close()"));
        Assert.False(InputGate.IsHeld);
        play.Run(P + "toggle");
        Assert.Contains(play.Run(P + "close"), line => line.Contains("__slpkgbank.close()"));
        play.Run(P + "toggle");
        // When the page reports its script missing, the script is installed again; once the page
        // says ready, the words are sent and the panel, still open, opens again.
        Assert.Contains(play.Run(P + "noscript"), line => line == "log: page script PackageBank.page.js installed");
        var reloaded = play.Run(P + "ready");
        Assert.Contains(reloaded, line => line.Contains("__slpkgbankWords={\"title\":\"Package Bank\""));
        Assert.Contains(reloaded, line => line.Contains("__slpkgbank.open("));
        Assert.Contains(play.Run("key esc"), line => line.Contains("__slpkgbank.close()"));
        // Changing the language resends the words, so the title comes back in Chinese.
        Assert.Contains(play.Run("language zh"), line => line.Contains("\"title\":\"包裹仓库\""));
        play.Run(P + "toggle");
        // Frames are run two at a time for up to five seconds until "no icons" is logged once; the
        // five further frames of waiting must not log it again.
        Assert.True(SpinWait.SpinUntil(() => { play.Run("wait 2"); return play.Out.Any(line => line.StartsWith("log: no icons")); }, 5000));
        Assert.DoesNotContain(play.Run("wait 5"), line => line.StartsWith("log: no icons"));
    }

    [Fact]
    public void Banking_a_yard_package_saves_it_and_tells_the_player()
    {
        using var play = new Play();
        // The chair goes to slot 2, so slots 0 and 1 are already used in the sample home; its
        // config, dye and price are stored as counters.
        Assert.Contains("notice: [Package Bank] Chair put in the bank.", play.Run(P + "store|1002"));
        Assert.Contains("PkgBank_2_cfg=102 PkgBank_2_dye=2 PkgBank_2_paid=40", play.Counters());
        // Only the first yard entry is checked, which must no longer be the chair's config 102.
        Assert.DoesNotContain(102, play.Yard().Where((_, i) => i == 0));
        // A busy package, a package that can't be banked and a full size class each give their own
        // notice; with LargeSlots set to 1 the notice reads "1 of 1".
        Assert.Contains("notice: [Package Bank] Chair is being moved or installed.", play.Run(P + "store|1006"));
        Assert.Contains("notice: [Package Bank] Statue can't go in the bank.", play.Run(P + "store|1005"));
        play.Run("set Bank.LargeSlots 1");
        Assert.Contains("notice: [Package Bank] The bank is full for large packages (1 of 1).", play.Run(P + "store|1008"));
        Assert.Contains("notice: [包裹仓库] 雕像无法存入仓库。", play.Run("language zh", P + "store|1005"));
    }

    [Fact]
    public void Taking_out_makes_a_yard_package_with_its_record_and_needs_a_free_spot()
    {
        using var play = new Play();
        // Taking out slot 0 removes all its counters and leaves two shelves (103) in the yard; the
        // purchase count reads 6.
        Assert.Contains("notice: [Package Bank] Shelf taken out of the bank.", play.Run(P + "takeout|0"));
        Assert.DoesNotContain("PkgBank_0_", play.Counters());
        Assert.Equal(2, play.Yard().Count(id => id == 103));
        Assert.Equal(6, GameHost.Build!.GetPurchaseCount());
        // After another take-out and a deposit from the API, the next take-out finds no free
        // package spot and refuses.
        play.Run(P + "takeout|1", "api deposit 102 0");
        Assert.Contains("notice: [Package Bank] No free package spot at home: install, refund or bank a package first.", play.Run(P + "takeout|0"));
    }

    [Fact]
    public void Banking_from_the_shop_takes_the_row_out_of_the_list()
    {
        using var play = new Play();
        // Opening the shop sends a shop view in which row 0 has no reason against banking.
        Assert.Contains(play.Page("shop open"), line => line.Contains("__slpkgbank.shop(") && line.Contains("\"shop\":[{\"index\":0,\"why\":null}"));
        Assert.Equal(5, GameHost.Shop!.Packages!.Count);
        Assert.Contains("notice: [Package Bank] Chair put in the bank.", play.Run(P + "bank|0"));
        Assert.Equal(4, GameHost.Shop!.Packages!.Count);
        Assert.Equal(4, GameHost.Shop.PackageCapacity!.Value);
        // Banking row 0 leaves four packages and a capacity of 4, and the row at position 1
        // carries Index 1.
        Assert.Equal(1, GameHost.Shop.Packages[1].Index);
    }

    [Fact]
    public void Banking_from_the_click_menu()
    {
        using var play = new Play();
        // A null reason in the menu view means the clicked piece can be banked.
        Assert.Contains(play.Page("menu 1004"), line => line.Contains("\"menu\":{\"why\":null}"));
        Assert.Contains("notice: [Package Bank] Sandbag put in the bank.", play.Run(P + "menubank"));
        // A package banked from the menu is stored with bought=0.
        Assert.Contains("PkgBank_2_bought=0 PkgBank_2_cfg=104", play.Counters());
        // The select menu is closed after banking.
        Assert.False(GameHost.Ui.IsUIActive(Il2CppInterop.Runtime.Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_SelectMenu>()));
    }

    [Fact]
    public void Packing_up_from_the_click_menu()
    {
        using var play = new Play();
        // A chest that still holds items and a growing plant are refused, the second with the
        // game's own reason quoted in the notice.
        Assert.Contains("notice: [Package Bank] Empty Chest first: it still holds items.", play.Run("menu 1010", P + "menupack"));
        Assert.Contains("notice: [Package Bank] Plant pot can't be packed up right now: The plant is still growing and can't be removed.",
            play.Run("menu 1011", P + "menupack"));
        Assert.Contains("notice: [Package Bank] Bed packed up. Its package is in the yard.", play.Run("menu 1009", P + "menupack"));
        // The bed's piece (config 101) no longer stands after being packed up.
        Assert.DoesNotContain(play.Pieces(), piece => piece.ConfigId == 101);
        // Inside Layout the notice adds that the package is installed on leaving; pieces the story
        // uses add a warning.
        Assert.Contains("notice: [Package Bank] Old photo packed up. Its package is in the yard. Leave Layout to install it. The story uses it: install it again if the story gets stuck.",
            play.Run("layout", "menu 1012", P + "menupack", "layout close"));
        // With the yard full, the radio is packed straight into the bank as bought=1, config 301.
        Assert.Contains("notice: [Package Bank] Radio packed up into the bank: the yard had no free package spot. The story uses it: install it again if the story gets stuck.",
            play.Run("menu 1013", P + "menupack"));
        Assert.Contains("PkgBank_2_bought=1 PkgBank_2_cfg=301", play.Counters());
    }

    [Fact]
    public void Settings_apply_at_once_when_changed()
    {
        using var play = new Play();
        // Changing a setting logs the new limits at once, without a reload.
        Assert.Contains("log: limits: 1 large, 6 medium, 8 small, 4 defense, pack up on", play.Run("set Bank.LargeSlots 1"));
        // The menu view shows large slots as used 1 of cap 1 and allows packing up.
        Assert.Contains(play.Page("menu 1009"), line => line.Contains("{\"key\":\"large\",\"used\":1,\"cap\":1}") && line.Contains("\"pack\":{\"why\":null"));
        // Turning the size limit off gives a null cap while still counting use.
        Assert.Contains(play.Page("set Bank.LimitBySize false"), line => line.Contains("{\"key\":\"large\",\"used\":1,\"cap\":null}"));
        // Turning pack up off clears the shop view with shop(null).
        Assert.Contains(play.Page("set Furniture.PackUp false"), line => line.Contains("__slpkgbank.shop(null)"));
        Assert.Contains("log: limits off, pack up off", play.Out);
    }

    [Fact]
    public void A_spot_opens_where_a_house_fixture_stood()
    {
        using var play = new Play();
        play.Run("set Furniture.SpotsWhereFixturesStood true", "layout");
        // Packing up fixture 301 opens a build spot named after it, with its box copied from
        // Slot_S_1; fixture 302's box comes from Slot_L_1.
        Assert.Contains("log: build spot PackageBank_Fixture_301 opened where furniture 301 stood (box copied from Slot_S_1)",
            play.Run("menu 1013", P + "menupack"));
        Assert.True(GameHost.Search!._buildingPosShowStates!.ContainsKey("PackageBank_Fixture_301"));
        Assert.Contains("log: build spot PackageBank_Fixture_302 opened where furniture 302 stood (box copied from Slot_L_1)",
            play.Run("menu 1014", P + "menupack"));
        // A yard package can be installed on the new spot.
        Assert.Contains(play.Run("install 1002 PackageBank_Fixture_301"), line => line.StartsWith("installed as piece"));
        // Turning the setting off closes the empty spot of 302 but keeps spot 301, which holds a
        // piece, and that piece stays.
        var off = play.Run("set Furniture.SpotsWhereFixturesStood false");
        Assert.Contains("log: build spot PackageBank_Fixture_302 closed", off);
        Assert.DoesNotContain("log: build spot PackageBank_Fixture_301 closed", off);
        Assert.Contains(play.Pieces(), piece => piece.Spot == "PackageBank_Fixture_301");
    }

    [Fact]
    public void Uninstall_prep_packs_the_spots_up_and_sets_boxed_fixtures_down()
    {
        using var play = new Play();
        // The spot of fixture 301 holds the installed chair, and radio 301 is deposited into the
        // bank, so prep has both a spot to empty and a banked fixture to handle.
        play.Run("set Furniture.SpotsWhereFixturesStood true", "menu 1013", P + "menupack", "install 1002 PackageBank_Fixture_301", "api deposit 301 0");
        var prep = play.Run("set Uninstall.UninstallPrep true");
        // Prep packs the piece on the spot into a yard package, which is why 102 shows in the yard
        // below.
        Assert.Contains(prep, line => line.StartsWith("log: Uninstall prep: packed up piece") && line.EndsWith("from PackageBank_Fixture_301 into a yard package"));
        // Fixture 301 stands again as a house piece, so the banked radio could not go back and the
        // yard holds no 301.
        Assert.Contains("log: Uninstall prep: furniture 301 stands where it stood before it was packed up", prep);
        Assert.Contains(prep, line => line.StartsWith("log: Uninstall prep: Radio (furniture 301) in bank slot 2 could not go back"));
        Assert.Contains(play.Pieces(), piece => piece is { ConfigId: 301, IsHouse: true });
        Assert.Contains(102, play.Yard());
        Assert.DoesNotContain(301, play.Yard());
    }

    [Fact]
    public void House_furniture_with_no_package_gets_a_box_and_goes_through_the_bank()
    {
        using var play = new Play();
        var config = GameHost.Get<ConfigManager>()!;
        // The two fixtures with no package model get wooden boxes at start, the bed keeps its own
        // model, and the log counts two.
        Assert.Equal("P_WoodBox_01", config.Get_Config_Furniture(301)!.PackageModel);
        Assert.Equal("P_WoodBox_03", config.Get_Config_Furniture(302)!.PackageModel);
        Assert.Equal("P_Bed", config.Get_Config_Furniture(101)!.PackageModel);
        Assert.Contains("log: 2 pieces of furniture with no package of their own got a box", play.Out);
        play.Run("menu 1013", P + "menupack", "menu close");
        Assert.Contains(301, play.Yard());
        // The boxed radio can be banked from the yard and taken out again, coming back to the
        // yard.
        Assert.Contains("notice: [Package Bank] Radio put in the bank.", play.Run(P + "store|1016"));
        Assert.Contains("notice: [Package Bank] Radio taken out of the bank.", play.Run(P + "takeout|2"));
        Assert.Contains(301, play.Yard());
    }

    [Fact]
    public void Fixtures_an_old_version_packed_up_are_set_down_once_per_load()
    {
        using var play = new Play();
        // At start, fixture 303 from an older version is set down as a house piece and is not left
        // in the yard.
        Assert.Contains("log: furniture 303 was packed up by an older version; it stands where the game puts it again", play.Out);
        Assert.Contains(play.Pieces(), piece => piece is { ConfigId: 303, IsHouse: true });
        Assert.DoesNotContain(303, play.Yard());
        play.Run("remove 1015", "api deposit 303 0", "wait 3");
        // Removing it, depositing 303 and waiting does not repeat the repair within the same load.
        Assert.Single(play.Out, line => line.Contains("packed up by an older version"));
        // Loading again repeats it.
        Assert.Contains("log: furniture 303 was packed up by an older version; it stands where the game puts it again", play.Run("load"));
    }

    [Fact]
    public void The_repair_tool_sets_fixtures_down_on_demand()
    {
        using var play = new Play();
        play.Run("remove 1015", "api deposit 303 0");
        // The repair puts the ladder back, and no counters are left for bank slot 2.
        Assert.Contains("cheat: put back where they belong: Ladder (303)", play.Run("cheat repair"));
        Assert.DoesNotContain("PkgBank_2_", play.Counters());
        // A second repair finds nothing to fix.
        Assert.Contains("cheat: nothing needed fixing: the basement entrance, the ladders and the other fixtures are all where they belong", play.Run("cheat repair"));
        play.Run("go expedition");
        // Away from home the repair refuses and returns a message.
        Assert.Equal("go home first: the repair only works at home", DevCheats.FixBasementEntranceAndLadders());
    }

    [Fact]
    public void Other_mods_read_take_out_and_deposit()
    {
        using var play = new Play();
        // The API lists banked config ids in slot order.
        Assert.Contains("api: banked [103, 101]", play.Run("api banked"));
        // Taking out 103 gives a nonzero result and a second shelf in the yard.
        Assert.Contains(play.Run("api takeout 103"), line => line.StartsWith("api: takeout 10"));
        Assert.Equal(2, play.Yard().Count(id => id == 103));
        Assert.Contains("api: deposit True", play.Run("api deposit 102 3"));
        // A deposit from the API stores the dye it is given, bought=0 and paid=-1.
        Assert.Contains("PkgBank_2_bought=0 PkgBank_2_cfg=102 PkgBank_2_dye=3 PkgBank_2_paid=-1", play.Counters());
        // Taking out a config that is not banked gives 0.
        Assert.Contains("api: takeout 0", play.Run("api takeout 999"));
    }
}

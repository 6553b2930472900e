/*
 * The repair rules PluginConfig.Initialize applies to a loaded config, and the marker panel's
 * normalisation of the saved marker rows.
 */
using System.Numerics;
using IxtaRel;
using Xunit;

namespace IxtaRel.Tests;

public class ConfigRulesTests
{
    [Fact]
    public void InitializeMigratesLegacyFieldsAndOldDefaultOrders()
    {
#pragma warning disable CS0618
        // A version 1 config holding the obsolete fields, which is why CS0618 is silenced around
        // this test.
        var config = new PluginConfig
        {
            Version = 1,
            AllowMainWindowMovement = false,
            AllowMainWindowResize = true,
            AllowMainWindowMoveAndResize = false,
            WatchList = [new 关注玩家 { CID = 5, Name = "旧" }],
            WatchListColor = new Vector4(1, 0.5f, 0, 1),
            ContextMenuItemsOrder = ["Inspect", "AdventurerPlate", "NameHistory", "ServerTransfer", "AddLine", "AddTempLine", "AddWatch", "QuickMark", "WaymarkTrack"],
            Enabled3DJobIds = null!,
            AutoMarkerSkillPriority = true,
            ShowSkillIcon = false,
            ShowMarkerIcon = false,
            PlayerAutoCleanupIntervalMinutes = 0,
        };
        config.Initialize();

        // The old move flag is off and the resize flag is on; that one flag being on is enough to
        // turn the combined flag on, and movement comes on with it. Version is raised to 2.
        Assert.Equal((2, true, true), (config.Version, config.AllowMainWindowMoveAndResize, config.AllowMainWindowMovement));
        var list = Assert.Single(config.WatchCollections);
        // The old watch list becomes the only collection. Its colour channels are scaled by 255
        // and truncated, so 0.5 gives 127.5, written as 7F.
        Assert.Equal(("#FF7F00", 5uL, "旧"), (list.BorderColorHex, list.Members[0].CID, list.Members[0].Name));
        Assert.Null(config.WatchList);
        // The old default order is recognised and replaced, which moves QuickMark from index 7 to
        // index 6.
        Assert.Equal("QuickMark", config.ContextMenuItemsOrder[6]);
        // A null job set becomes an empty one.
        Assert.Empty(config.Enabled3DJobIds);
        // Skill priority with both icons hidden is repaired by showing both icons.
        Assert.True(config.ShowSkillIcon && config.ShowMarkerIcon);
        // A zero cleanup interval is raised to half a minute.
        Assert.Equal(0.5f, config.PlayerAutoCleanupIntervalMinutes);
        Assert.False(config.ConfigNeedsSaveAfterInit);
#pragma warning restore CS0618
    }

    [Fact]
    public void MarkerPanelKeepsOneRowPerTypeAndOneTypePerPlayer()
    {
        var saved = new PluginConfig
        {
            MarkerConfigs =
            [
                new 标记配置 { 标记类型 = MarkerType.Bind1, 玩家CID = 9 },
                new 标记配置 { 标记类型 = MarkerType.Attack1, 玩家CID = 5 },
                new 标记配置 { 标记类型 = MarkerType.Attack1 },
                new 标记配置 { 标记类型 = MarkerType.Attack2, 玩家CID = 9, 清除模式 = true },
            ],
        };
        using var loaded = new Loaded(saved: saved);
        var rows = loaded.Config.MarkerConfigs;

        // Normalising leaves exactly one row per MarkerType in enum order, so Attack1 comes first.
        Assert.Equal(Enum.GetValues<MarkerType>().Length, rows.Count);
        Assert.Equal(MarkerType.Attack1, rows[0].标记类型);
        // Of the two Attack1 rows, the first keeps its player and the second is dropped.
        Assert.Equal(5uL, rows[0].玩家CID);
        // Row 1 ends with no player and clear mode off. The saved Attack2 row loses CID 9 because
        // the Bind1 row, which comes earlier in the saved list, keeps it.
        Assert.Equal((null, false), (rows[1].玩家CID, rows[1].清除模式));
        Assert.Equal(9uL, rows.Single(r => r.标记类型 == MarkerType.Bind1).玩家CID);
    }
}

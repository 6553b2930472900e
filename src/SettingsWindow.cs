/*
 * The settings window: every user setting of PluginConfig under five tabs (general, windows,
 * player board, overlays, player menu), each change saved through SaveConfig. Ranges follow
 * those PluginConfig.Initialize clamps to. The skill and marker icons are never both on unless
 * AutoMarkerSkillPriority is; turning that on keeps the two flags and turns both on, and turning
 * it off puts them back. The player menu's entries can be shown or hidden and moved up or down.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using Lumina.Excel.Sheets;

namespace IxtaRel;

/// <summary>
/// 设置窗口
/// </summary>
public class SettingsWindow : Window
{
    /// <summary>
    /// Label and show flag of each player-menu entry, by its key in ContextMenuItemsOrder.
    /// </summary>
    public static readonly Dictionary<string, (string Label, Func<PluginConfig, bool> Get, Action<PluginConfig, bool> Set)> MenuItems = new()
    {
        ["Inspect"] = ("查看装备", c => c.ShowInspectMenuItem, (c, v) => c.ShowInspectMenuItem = v),
        ["AdventurerPlate"] = ("冒险者铭牌", c => c.ShowAdventurerPlateMenuItem, (c, v) => c.ShowAdventurerPlateMenuItem = v),
        ["NameHistory"] = ("曾用名", c => c.ShowNameHistoryMenuItem, (c, v) => c.ShowNameHistoryMenuItem = v),
        ["ServerTransfer"] = ("转服记录", c => c.ShowServerTransferMenuItem, (c, v) => c.ShowServerTransferMenuItem = v),
        ["AddLine"] = ("添加连线", c => c.ShowAddLineMenuItem, (c, v) => c.ShowAddLineMenuItem = v),
        ["AddTempLine"] = ("添加临时连线", c => c.ShowAddTempLineMenuItem, (c, v) => c.ShowAddTempLineMenuItem = v),
        ["QuickMark"] = ("快捷标记", c => c.ShowQuickMarkMenuItem, (c, v) => c.ShowQuickMarkMenuItem = v),
        ["WaymarkTrack"] = ("场景标记跟随", c => c.ShowWaymarkTrackMenuItem, (c, v) => c.ShowWaymarkTrackMenuItem = v),
        ["AddWatch"] = ("添加到关注列表", c => c.ShowAddWatchMenuItem, (c, v) => c.ShowAddWatchMenuItem = v),
    };

    /// <summary>
    /// The plugin gives this window its Config, which every widget below edits in place, and its
    /// SaveConfig, which is called after each change.
    /// </summary>
    private readonly IxtaRel _plugin;

    public SettingsWindow(IxtaRel plugin) : base("IxtaRel 设置")
    {
        _plugin = plugin;

        RespectCloseHotkey = true;

        // Size is read from the config only once, here, so moving the settings-window width or
        // height sliders later does not resize this window instance.
        Size = new Vector2(_plugin.Config.SettingsWindowWidth, _plugin.Config.SettingsWindowHeight);
        // FirstUseEver means ImGui applies this size only when it has no stored size for the
        // window; once the window has been shown, its own remembered size takes over.
        SizeCondition = ImGuiCond.FirstUseEver;
    }

    public override void Draw()
    {
        // ImGui requires EndTabBar only when BeginTabBar returned true, so returning early here
        // keeps the Begin/End calls paired.
        if (!ImGui.BeginTabBar("SettingsTabs"))
            return;

        // Each setter lambda captures c, which is the live config object, so writing through c
        // changes the settings the rest of the plugin reads.
        var c = _plugin.Config;
        // Only the selected tab's BeginTabItem returns true, so each frame draws and handles just
        // one tab's widgets, and each EndTabItem sits inside its if.
        if (ImGui.BeginTabItem("通用"))
        {
            Check("进入PVP时打开主窗口", c.AutoOpenMainWindowOnPvp, v => c.AutoOpenMainWindowOnPvp = v);
            Check("进入PVP时打开所有玩家窗口", c.AutoOpenAllPlayersWindowOnPvp, v => c.AutoOpenAllPlayersWindowOnPvp = v);
            Check("进入PVP时打开标记面板", c.AutoOpenMarkerPanelOnPvp, v => c.AutoOpenMarkerPanelOnPvp = v);
            Check("在所有地图启用", c.EnableOnAllMaps, v => c.EnableOnAllMaps = v);
            Check("保存窗口开关状态", c.SaveWindowStates, v => c.SaveWindowStates = v);
            Check("切图时重置标记面板", c.AutoResetMarkerPanelOnTerritoryChange, v => c.AutoResetMarkerPanelOnTerritoryChange = v);
            Check("切图时重置连线列表", c.AutoResetLineListOnTerritoryChange, v => c.AutoResetLineListOnTerritoryChange = v);
            Check("PVP中自动确认返回", c.AutoConfirmYesNo, v => c.AutoConfirmYesNo = v);
            Check("目标信息显示玩家名", c.ShowPlayerNameInTargetInfo, v => c.ShowPlayerNameInTargetInfo = v);
            Check("焦点目标信息显示玩家名", c.ShowPlayerNameInFocusTargetInfo, v => c.ShowPlayerNameInFocusTargetInfo = v);
            // Dragging a slider keeps the value between min and max. Ctrl+click lets the user type
            // a number, and because no clamp flag is passed, a typed value can fall outside these
            // bounds.
            Slider("玩家自动清理间隔(分钟)", c.PlayerAutoCleanupIntervalMinutes, 0.5f, 10f, v => c.PlayerAutoCleanupIntervalMinutes = v);
            Check("场景标记跟随使用本地标记", c.WaymarkTrackUseLocalMarker, v => c.WaymarkTrackUseLocalMarker = v);
            Slider("场景标记跟随间隔(秒)", c.WaymarkTrackIntervalSeconds, 0.5f, 10f, v => c.WaymarkTrackIntervalSeconds = v);
            Color("场景标记跟随覆盖色", c.WaymarkTrackOverlayColor, v => c.WaymarkTrackOverlayColor = v);
            Check("删除关注成员需按住Ctrl", c.RequireCtrlToDeleteWatchMember, v => c.RequireCtrlToDeleteWatchMember = v);
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("窗口"))
        {
            Slider("主窗口宽度", c.MainWindowWidth, 100f, 2000f, v => c.MainWindowWidth = v);
            Slider("主窗口高度", c.MainWindowHeight, 50f, 2000f, v => c.MainWindowHeight = v);
            Slider("主窗口按钮高度", c.MainWindowButtonHeight, 10f, 100f, v => c.MainWindowButtonHeight = v);
            Check("主窗口标题栏显示设置按钮", c.ShowSettingsButtonInMainWindowTitleBar, v => c.ShowSettingsButtonInMainWindowTitleBar = v);
            Check("主窗口标题栏显示锁定按钮", c.ShowLockButtonInMainWindowTitleBar, v => c.ShowLockButtonInMainWindowTitleBar = v);
            Check("允许移动和调整主窗口", c.AllowMainWindowMoveAndResize, v => c.AllowMainWindowMoveAndResize = v);
            Check("主窗口显示连线列表", c.ShowLineListInMain, v => c.ShowLineListInMain = v);
            Check("主窗口显示关注列表", c.ShowWatchListInMain, v => c.ShowWatchListInMain = v);
            Slider("设置窗口宽度", c.SettingsWindowWidth, 100f, 2000f, v => c.SettingsWindowWidth = v);
            Slider("设置窗口高度", c.SettingsWindowHeight, 100f, 2000f, v => c.SettingsWindowHeight = v);
            Slider("关注列表窗口宽度", c.WatchListWindowWidth, 100f, 2000f, v => c.WatchListWindowWidth = v);
            Slider("关注列表窗口高度", c.WatchListWindowHeight, 100f, 2000f, v => c.WatchListWindowHeight = v);
            Slider("连线列表窗口宽度", c.LineListWindowWidth, 100f, 2000f, v => c.LineListWindowWidth = v);
            Slider("连线列表窗口高度", c.LineListWindowHeight, 100f, 2000f, v => c.LineListWindowHeight = v);
            Slider("标记面板宽度", c.MarkerPanelWidth, 100f, 2000f, v => c.MarkerPanelWidth = v);
            Slider("标记面板高度", c.MarkerPanelHeight, 100f, 2000f, v => c.MarkerPanelHeight = v);
            Check("所有玩家窗口标题栏显示预览按钮", c.ShowPreviewButtonInAllPlayersWindowTitleBar, v => c.ShowPreviewButtonInAllPlayersWindowTitleBar = v);
            Check("所有玩家窗口标题栏显示刷新按钮", c.ShowRefreshButtonInAllPlayersWindowTitleBar, v => c.ShowRefreshButtonInAllPlayersWindowTitleBar = v);
            Check("所有玩家窗口标题栏显示3D职业按钮", c.Show3DJobButtonInAllPlayersWindowTitleBar, v => c.Show3DJobButtonInAllPlayersWindowTitleBar = v);
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("玩家列表"))
        {
            DrawBoardSettings(c);
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("绘制"))
        {
            DrawOverlaySettings(c);
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("右键菜单"))
        {
            DrawMenuSettings(c);
            ImGui.EndTabItem();
        }

        ImGui.EndTabBar();
    }

    private void DrawBoardSettings(PluginConfig c)
    {
        // The player-grid cell size and column count are edited here. For example, 5 columns of
        // 80-pixel cells make a row 400 pixels wide before spacing.
        Slider("格子宽度", c.GridCellWidth, 20f, 400f, v => c.GridCellWidth = v);
        Slider("格子高度", c.GridCellHeight, 20f, 400f, v => c.GridCellHeight = v);
        SliderInt("每行格子数", c.GridColumns, 1, 20, v => c.GridColumns = v);
        Slider("图标缩放", c.IconScale, 0.5f, 4f, v => c.IconScale = v);
        Slider("字体缩放", c.FontScale, 0.5f, 4f, v => c.FontScale = v);
        Check("左键选中目标", c.EnableLeftClickSelect, v => c.EnableLeftClickSelect = v);
        Check("区分附近玩家", c.EnableNearbyDisplay, v => c.EnableNearbyDisplay = v);
        Slider("范围外透明度", c.OutOfRangeAlpha, 0f, 1f, v => c.OutOfRangeAlpha = v);
        Check("显示职业图标", c.ShowJobIcon, v => c.ShowJobIcon = v);
        Check("显示战意图标", c.ShowBattleLevelIcon, v => c.ShowBattleLevelIcon = v);

        // 技能图标与标记图标互斥，除非开启自动优先
        Check("显示技能图标", c.ShowSkillIcon, v =>
        {
            c.ShowSkillIcon = v;
            if (v && !c.AutoMarkerSkillPriority) c.ShowMarkerIcon = false;
        });
        Check("显示标记图标", c.ShowMarkerIcon, v =>
        {
            c.ShowMarkerIcon = v;
            if (v && !c.AutoMarkerSkillPriority) c.ShowSkillIcon = false;
        });
        // When AutoMarkerSkillPriority is turned on, both icon flags are saved and then both are
        // forced on. When it is turned off, the saved pair is restored. For example, start with
        // skill on and marker off. Turning auto on saves the pair (on, off) and shows both icons.
        // If the user then unticks marker, that change only lasts while auto is on: turning auto
        // off restores (on, off).
        Check("咏唱时技能图标优先", c.AutoMarkerSkillPriority, v =>
        {
            c.AutoMarkerSkillPriority = v;
            if (v)
            {
                c.SavedSkillIconBeforeAuto = c.ShowSkillIcon;
                c.SavedMarkerIconBeforeAuto = c.ShowMarkerIcon;
                c.ShowSkillIcon = true;
                c.ShowMarkerIcon = true;
            }
            else
            {
                c.ShowSkillIcon = c.SavedSkillIconBeforeAuto;
                c.ShowMarkerIcon = c.SavedMarkerIconBeforeAuto;
            }
        });

        Slider("关注边框粗细", c.WatchMemberBorderThickness, 0.5f, 10f, v => c.WatchMemberBorderThickness = v);
        Check("显示连线前缀", c.ShowLinePrefixInAllPlayersWindow, v => c.ShowLinePrefixInAllPlayersWindow = v);
        Check("显示连线背景提示", c.ShowLineBgHintInAllPlayersWindow, v => c.ShowLineBgHintInAllPlayersWindow = v);
        Slider("连线背景透明度", c.LineBgHintAlpha, 0f, 1f, v => c.LineBgHintAlpha = v);
        // Text caps this prefix with the length 8 that it passes to InputText.
        Text("固定连线前缀", c.LinePermanentPrefixSymbol, v => c.LinePermanentPrefixSymbol = v);
        Text("临时连线前缀", c.LineTempPrefixSymbol, v => c.LineTempPrefixSymbol = v);
        Color("黑涡团颜色", c.MaelstromColor, v => c.MaelstromColor = v);
        Color("双蛇党颜色", c.TwinAdderColor, v => c.TwinAdderColor = v);
        Color("恒辉队颜色", c.ImmortalFlamesColor, v => c.ImmortalFlamesColor = v);
    }

    private void DrawOverlaySettings(PluginConfig c)
    {
        Slider("点大小", c.DotSize, 1f, 20f, v => c.DotSize = v);
        Slider("点透明度", c.DotOpacity, 0f, 1f, v => c.DotOpacity = v);
        Check("显示敌方点", c.ShowEnemyDots, v => c.ShowEnemyDots = v);
        Check("显示友方点", c.ShowFriendlyDots, v => c.ShowFriendlyDots = v);
        Check("友方点使用自身颜色", c.FriendlyDotsUseSelfColor, v => c.FriendlyDotsUseSelfColor = v);
        Check("显示自身点", c.ShowSelfDot, v => c.ShowSelfDot = v);
        Color("自身颜色", c.SelfDotColor, v => c.SelfDotColor = v);
        Check("显示3D连线", c.Show3DLines, v => c.Show3DLines = v);
        Slider("连线粗细", c.LineThickness, 0.5f, 10f, v => c.LineThickness = v);
        Slider("连线透明度", c.LineOpacity, 0f, 1f, v => c.LineOpacity = v);
        Color("连线颜色", c.LineColor, v => c.LineColor = v);
        Color("敌方连线颜色", c.EnemyLineColor, v => c.EnemyLineColor = v);
        Check("显示3D职业图标", c.Show3DJobIcons, v => c.Show3DJobIcons = v);
        Check("敌方显示3D职业图标", c.Show3DJobIconsEnemy, v => c.Show3DJobIconsEnemy = v);
        Check("友方显示3D职业图标", c.Show3DJobIconsFriendly, v => c.Show3DJobIconsFriendly = v);
        Slider("3D职业图标大小", c.JobIcon3DSize, 1f, 200f, v => c.JobIcon3DSize = v);
        Slider("3D职业图标高度", c.JobIcon3DOffset, -100f, 200f, v => c.JobIcon3DOffset = v);
        SliderInt("3D职业图标样式", c.JobIcon3DStyle, 1, 3, v => c.JobIcon3DStyle = v);

        // The ClassJob sheet is walked on every frame that this tab is open, and one checkbox is
        // drawn per job. Row 0 and rows with an empty name get no checkbox.
        foreach (var job in Service.DataManager.GetExcelSheet<ClassJob>())
        {
            if (job.RowId == 0 || string.IsNullOrEmpty(job.Name.ToString()))
                continue;

            var id = job.RowId;
            // The text after ## is hidden from the label but is part of the ImGui ID. This keeps
            // each job's checkbox distinct even when two jobs share a display name.
            Check($"{job.Name}##job_{id}", c.Enabled3DJobIds.Contains(id), v =>
            {
                // Whether a job's box is ticked is decided only by Contains on Enabled3DJobIds, so
                // ticking a box adds the job's row id and unticking it removes the id.
                if (v) c.Enabled3DJobIds.Add(id);
                else c.Enabled3DJobIds.Remove(id);
            });
        }

        Slider("地图点大小", c.MapDotSize, 1f, 20f, v => c.MapDotSize = v);
        Slider("地图点透明度", c.MapDotOpacity, 0f, 1f, v => c.MapDotOpacity = v);
        Check("地图显示敌方点", c.ShowEnemyMapDots, v => c.ShowEnemyMapDots = v);
        Check("地图显示友方点", c.ShowFriendlyMapDots, v => c.ShowFriendlyMapDots = v);
        Check("地图显示自身点", c.ShowSelfMapDot, v => c.ShowSelfMapDot = v);
        Check("地图使用箭头代替点", c.MapUseArrowInsteadOfDot, v => c.MapUseArrowInsteadOfDot = v);
        Check("地图显示连线", c.ShowMapLines, v => c.ShowMapLines = v);
        Slider("地图连线透明度", c.MapLineOpacity, 0f, 1f, v => c.MapLineOpacity = v);
        Slider("地图连线粗细", c.MapLineThickness, 0.5f, 10f, v => c.MapLineThickness = v);
        Color("地图连线颜色", c.MapLineColor, v => c.MapLineColor = v);
        Color("地图敌方连线颜色", c.EnemyMapLineColor, v => c.EnemyMapLineColor = v);
    }

    /// <summary>
    /// The copy-name entries are fixed at the top. They are not part of ContextMenuItemsOrder, so
    /// they cannot be moved.
    /// </summary>
    private void DrawMenuSettings(PluginConfig c)
    {
        Check("复制名字", c.ShowCopyNameMenuItem, v => c.ShowCopyNameMenuItem = v);
        Check("复制时带服务器名", c.CopyServerName, v => c.CopyServerName = v);

        // order is the config's own list, not a copy, so the swaps below reorder the saved menu
        // directly.
        var order = c.ContextMenuItemsOrder;
        for (var i = 0; i < order.Count; i++)
        {
            // A key in the order list that has no MenuItems entry gets no row, but it stays in the
            // list. For example, with [Inspect, X, QuickMark], pressing 上移 on QuickMark swaps it
            // with X, so QuickMark seems not to move.
            if (!MenuItems.TryGetValue(order[i], out var item))
                continue;

            // Every row has the same 上移 and 下移 labels, so the entry's key is pushed as an ID scope
            // to give each row's buttons distinct IDs.
            ImGui.PushID(order[i]);
            Check(item.Label, item.Get(c), v => item.Set(c, v));
            ImGui.SameLine();
            // ImGui.Button is evaluated first, so the button is always drawn. The i > 0 check only
            // decides whether the swap happens, which makes 上移 on the first row do nothing.
            if (ImGui.Button("上移") && i > 0)
            {
                (order[i - 1], order[i]) = (order[i], order[i - 1]);
                _plugin.SaveConfig();
            }

            ImGui.SameLine();
            // This is the mirror of 上移: on the last row, where i equals order.Count - 1, the
            // button is drawn but makes no swap.
            if (ImGui.Button("下移") && i < order.Count - 1)
            {
                (order[i + 1], order[i]) = (order[i], order[i + 1]);
                _plugin.SaveConfig();
            }

            ImGui.PopID();
        }
    }

    /// <summary>
    /// Check, Slider, SliderInt, Color and Text all work the same way. The value is passed by copy,
    /// ImGui edits that copy through ref and returns true only on the frame the user changes it,
    /// and then the setter writes the new value back and the config is saved once.
    /// </summary>
    private void Check(string label, bool value, Action<bool> set)
    {
        if (ImGui.Checkbox(label, ref value))
        {
            set(value);
            _plugin.SaveConfig();
        }
    }

    private void Slider(string label, float value, float min, float max, Action<float> set)
    {
        // "%.2f" only sets how the number is displayed, with two decimals; the stored float is not
        // rounded.
        if (ImGui.SliderFloat(label, ref value, min, max, "%.2f"))
        {
            set(value);
            _plugin.SaveConfig();
        }
    }

    private void SliderInt(string label, int value, int min, int max, Action<int> set)
    {
        if (ImGui.SliderInt(label, ref value, min, max))
        {
            set(value);
            _plugin.SaveConfig();
        }
    }

    private void Color(string label, Vector4 value, Action<Vector4> set)
    {
        // NoInputs hides the numeric fields next to the colour, so the colour is edited only
        // through the swatch's picker.
        if (ImGui.ColorEdit4(label, ref value, ImGuiColorEditFlags.NoInputs))
        {
            set(value);
            _plugin.SaveConfig();
        }
    }

    private void Text(string label, string value, Action<string> set)
    {
        if (ImGui.InputText(label, ref value, 8))
        {
            set(value);
            _plugin.SaveConfig();
        }
    }
}

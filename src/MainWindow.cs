/*
 * The plugin's main window: one full-width button a window that toggles it (all players, the
 * marker panel, and, when enabled, the line list and the watch list). Its title bar can carry a
 * settings button and a lock button; the lock flips whether the window can be moved and resized,
 * and the window's flags follow that setting every frame.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface;
using Dalamud.Interface.Windowing;

namespace IxtaRel;

/// <summary>
/// 主窗口
/// </summary>
public class MainWindow : Window
{
    private readonly IxtaRel _plugin;

    public MainWindow(IxtaRel plugin) : base("IxtaRel")
    {
        _plugin = plugin;

        RespectCloseHotkey = true;

        Size = new Vector2(_plugin.Config.MainWindowWidth, _plugin.Config.MainWindowHeight);
        SizeCondition = ImGuiCond.FirstUseEver;
    }

    /// <summary>
    /// The title-bar buttons and the move/resize flags are rebuilt from the config each frame, so a
    /// change in the settings shows at once.
    /// </summary>
    public override void PreDraw()
    {
        var config = _plugin.Config;
        Flags = config.AllowMainWindowMoveAndResize ? ImGuiWindowFlags.None : ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize;

        TitleBarButtons.Clear();
        if (config.ShowSettingsButtonInMainWindowTitleBar)
        {
            TitleBarButtons.Add(new TitleBarButton
            {
                Icon = FontAwesomeIcon.Cog,
                Click = _ => _plugin.SettingsWindow.Toggle(),
                ShowTooltip = () => ImGui.SetTooltip("设置"),
            });
        }

        if (config.ShowLockButtonInMainWindowTitleBar)
        {
            TitleBarButtons.Add(new TitleBarButton
            {
                Icon = config.AllowMainWindowMoveAndResize ? FontAwesomeIcon.LockOpen : FontAwesomeIcon.Lock,
                Click = _ =>
                {
                    config.AllowMainWindowMoveAndResize = !config.AllowMainWindowMoveAndResize;
                    _plugin.SaveConfig();
                },
                ShowTooltip = () => ImGui.SetTooltip(config.AllowMainWindowMoveAndResize ? "锁定窗口" : "解锁窗口"),
            });
        }

        base.PreDraw();
    }

    public override void Draw()
    {
        var buttonSize = new Vector2(-1, _plugin.Config.MainWindowButtonHeight);

        if (ImGui.Button("所有玩家", buttonSize))
            _plugin.AllPlayersWindow.Toggle();

        if (ImGui.Button("标记面板", buttonSize))
            _plugin.MarkerPanel.Toggle();

        if (_plugin.Config.ShowLineListInMain && ImGui.Button("连线列表", buttonSize))
            _plugin.LineListWindow.Toggle();

        if (_plugin.Config.ShowWatchListInMain && ImGui.Button("关注列表", buttonSize))
            _plugin.WatchListWindow.Toggle();
    }
}

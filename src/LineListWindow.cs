/*
 * Lists the lines (连线数据) to chosen players: one row a line with its prefix symbol, the target's
 * name and server, whether the player is in the zone now, and a delete button, plus a button that
 * clears them all. Every change is saved. ResetOnTerritoryChange drops all lines when the plugin
 * is set to reset the list on a zone change.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;

namespace IxtaRel;

/// <summary>
/// 连线列表窗口
/// </summary>
public class LineListWindow : Window
{
    private readonly IxtaRel _plugin;

    public LineListWindow(IxtaRel plugin) : base("连线列表")
    {
        _plugin = plugin;

        RespectCloseHotkey = true;

        Size = new Vector2(_plugin.Config.LineListWindowWidth, _plugin.Config.LineListWindowHeight);
        SizeCondition = ImGuiCond.FirstUseEver;
    }

    public override void Draw()
    {
        var config = _plugin.Config;
        var lines = config.Lines;
        if (lines.Count == 0)
        {
            ImGui.TextUnformatted("暂无连线");
            return;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var prefix = line.IsTemporary ? config.LineTempPrefixSymbol : config.LinePermanentPrefixSymbol;
            var inZone = _plugin.PlayerManager.PlayersByCID.TryGetValue(line.TargetCID, out var player) && player.Object != null;

            ImGui.PushID(i);
            ImGui.TextUnformatted($"{prefix} {line.TargetName}@{line.ServerName}");
            ImGui.SameLine();
            ImGui.TextUnformatted(inZone ? "在场" : "不在场");
            ImGui.SameLine();
            var delete = ImGui.Button("删除");
            ImGui.PopID();

            if (delete)
            {
                lines.RemoveAt(i);
                _plugin.SaveConfig();
                break;
            }
        }

        ImGui.Spacing();
        if (ImGui.Button("清空全部连线", new Vector2(-1, 0)))
        {
            lines.Clear();
            _plugin.SaveConfig();
        }
    }

    /// <summary>切换区域时：清空全部连线并保存。</summary>
    public void ResetOnTerritoryChange()
    {
        _plugin.Config.Lines.Clear();
        _plugin.SaveConfig();
    }
}

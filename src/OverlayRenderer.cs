/*
 * Draws the world overlay on the foreground draw list, in a PvP zone or with EnableOnAllMaps:
 * dots at players' feet (enemies in their faction colour, friendly players in the self colour or
 * their faction colour, yourself in the self colour), lines from you to each player in the line
 * list (enemy or normal line colour), and job icons above players whose job is enabled, alone or
 * on a dark or faction-coloured disc. Screen points come from the game's world-to-screen, and
 * only live, alive objects are drawn.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.ClientState.Objects.Types;

namespace IxtaRel;

/// <summary>
/// 3D 覆盖层渲染器
/// </summary>
public class OverlayRenderer : IDisposable
{
    private readonly IxtaRel _plugin;

    public OverlayRenderer(IxtaRel plugin)
    {
        _plugin = plugin;
    }

    public void Draw()
    {
        var config = _plugin.Config;
        var players = _plugin.PlayerManager;
        if (!players.IsInPvpZone && !config.EnableOnAllMaps)
            return;

        var drawList = ImGui.GetForegroundDrawList();
        foreach (var player in players.AllPlayers)
        {
            if (player.Object is not { } obj || !MapOverlayRenderer.IsAlive(obj))
                continue;

            var allianceColor = MapOverlayRenderer.GetAllianceColor(player.阵营, _plugin);
            if (player.IsHostile ? config.ShowEnemyDots : config.ShowFriendlyDots)
            {
                var color = player.IsHostile || !config.FriendlyDotsUseSelfColor ? allianceColor : config.SelfDotColor;
                DrawDot(drawList, obj, color);
            }

            if (config.Show3DJobIcons && config.Enabled3DJobIds.Contains(player.ClassJobId) &&
                (player.IsHostile ? config.Show3DJobIconsEnemy : config.Show3DJobIconsFriendly))
            {
                DrawJobIcon(drawList, obj, player.ClassJobId, allianceColor);
            }
        }

        var local = Service.ObjectTable.LocalPlayer;
        if (local == null || !MapOverlayRenderer.IsAlive(local))
            return;

        if (config.ShowSelfDot)
            DrawDot(drawList, local, config.SelfDotColor);

        if (!config.Show3DLines || !Service.GameGui.WorldToScreen(local.Position, out var from))
            return;

        foreach (var line in config.Lines)
        {
            if (!players.PlayersByCID.TryGetValue(line.TargetCID, out var target) || target.Object is not { } obj ||
                !MapOverlayRenderer.IsAlive(obj) || !Service.GameGui.WorldToScreen(obj.Position, out var to))
                continue;

            var color = (target.IsHostile ? config.EnemyLineColor : config.LineColor) with { W = config.LineOpacity };
            drawList.AddLine(from, to, ImGui.GetColorU32(color), config.LineThickness);
        }
    }

    private void DrawDot(ImDrawListPtr drawList, IGameObject obj, Vector4 color)
    {
        if (Service.GameGui.WorldToScreen(obj.Position, out var screen))
            drawList.AddCircleFilled(screen, _plugin.Config.DotSize, ImGui.GetColorU32(color with { W = _plugin.Config.DotOpacity }));
    }

    /// <summary>
    /// Style 1 draws the icon alone, style 2 on a dark disc, style 3 on a disc in the faction colour.
    /// </summary>
    private void DrawJobIcon(ImDrawListPtr drawList, IGameObject obj, uint classJobId, Vector4 allianceColor)
    {
        if (!Service.GameGui.WorldToScreen(obj.Position, out var screen))
            return;

        var config = _plugin.Config;
        var size = config.JobIcon3DSize;
        var centre = screen - new Vector2(0, config.JobIcon3DOffset);
        if (config.JobIcon3DStyle != 1)
        {
            var disc = config.JobIcon3DStyle == 2 ? new Vector4(0, 0, 0, 0.7f) : allianceColor;
            drawList.AddCircleFilled(centre, size * 0.6f, ImGui.GetColorU32(disc));
        }

        var icon = Service.TextureProvider.GetFromGameIcon(62100 + classJobId).GetWrapOrEmpty();
        if (icon.Handle != IntPtr.Zero)
            drawList.AddImage(icon.Handle, centre - new Vector2(size / 2), centre + new Vector2(size / 2), Vector2.Zero, Vector2.One, ImGui.GetColorU32(Vector4.One));
    }

    public void Dispose()
    {
    }
}

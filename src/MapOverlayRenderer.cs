/*
 * Draws players and lines on the area map while it is open, mapped by the map's size factor and
 * offset and the map window's position and scale.
 * Holds the drawing helpers for the map overlay, each using the foreground draw list, so they draw
 * above ImGui windows. Colors come from the plugin config, chosen per alliance, with white for any
 * other value. Arrows are triangles built from a position, a size and a rotation. Lines are
 * clipped to a rectangle by testing outcodes and moving points to the edge. An aliveness check
 * drops objects with no address, dead objects, characters at 0 HP, and objects whose read throws.
 */
using System;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Interface;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using FFXIVClientStructs.FFXIV.Component.GUI;
using OmenTools;

namespace IxtaRel;

/// <summary>
/// 地图覆盖层渲染器
/// </summary>
public class MapOverlayRenderer : IDisposable
{
    private readonly IxtaRel _plugin;

    /// <summary>
    /// 构造函数
    /// </summary>
    public MapOverlayRenderer(IxtaRel plugin)
    {
        _plugin = plugin;
    }

    /// <summary>
    /// While the area map is open, draws players' dots or arrows and the lines from you to each
    /// player in the line list, mapped from world positions into the map window.
    /// </summary>
    public unsafe void Draw()
    {
        var config = _plugin.Config;
        var players = _plugin.PlayerManager;
        if (!players.IsInPvpZone && !config.EnableOnAllMaps)
            return;

        var addon = (AtkUnitBase*)Service.GameGui.GetAddonByName("AreaMap");
        var agent = AgentMap.Instance();
        if (addon == null || !addon->IsVisible || agent == null)
            return;

        // The map's centre sits at the window's centre; a world point lies ((x, z) + offset) *
        // factor / 100 texture pixels from it, and the window's scale applies to both.
        var boundsMin = new Vector2(addon->X, addon->Y);
        var boundsMax = boundsMin + new Vector2(addon->Width, addon->Height) * addon->Scale;
        var centre = (boundsMin + boundsMax) / 2;
        var factor = agent->SelectedMapSizeFactor / 100f;
        var offset = new Vector2(agent->SelectedOffsetX, agent->SelectedOffsetY);
        Vector2 ToMap(Vector3 world) => centre + (new Vector2(world.X, world.Z) + offset) * factor * addon->Scale;
        bool Inside(Vector2 p) => ComputeOutCode(p.X, p.Y, boundsMin.X, boundsMin.Y, boundsMax.X, boundsMax.Y) == 0;

        void Mark(IGameObject obj, Vector4 color)
        {
            var pos = ToMap(obj.Position);
            if (!Inside(pos))
                return;
            color = color with { W = config.MapDotOpacity };
            if (config.MapUseArrowInsteadOfDot)
                DrawArrow(pos, config.MapDotSize, obj.Rotation, color);
            else
                DrawCircle(pos, config.MapDotSize, color);
        }

        foreach (var player in players.AllPlayers)
        {
            if (player.Object is { } obj && IsAlive(obj) && (player.IsHostile ? config.ShowEnemyMapDots : config.ShowFriendlyMapDots))
                Mark(obj, GetAllianceColor(player.阵营, _plugin));
        }

        var local = Service.ObjectTable.LocalPlayer;
        if (local == null || !IsAlive(local))
            return;

        if (config.ShowSelfMapDot)
            Mark(local, config.SelfDotColor);

        if (!config.ShowMapLines)
            return;

        var from = ToMap(local.Position);
        foreach (var line in config.Lines)
        {
            if (!players.PlayersByCID.TryGetValue(line.TargetCID, out var target) || target.Object is not { } obj || !IsAlive(obj))
                continue;

            var start = from;
            var end = ToMap(obj.Position);
            if (!ClipLineToBounds(ref start, ref end, boundsMin, boundsMax))
                continue;

            var color = (target.IsHostile ? config.EnemyMapLineColor : config.MapLineColor) with { W = config.MapLineOpacity };
            ImGui.GetForegroundDrawList().AddLine(start, end, ImGui.GetColorU32(color), config.MapLineThickness);
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {

    }

    /// <summary>
    /// 获取阵营颜色
    /// </summary>
    internal static Vector4 GetAllianceColor(阵营类型 alliance, IxtaRel plugin)
    {
        // Any 阵营类型 value other than the three listed gives Vector4.One, which is opaque white.
        return alliance switch
        {
            阵营类型.黑涡团 => plugin.Config.MaelstromColor,
            阵营类型.双蛇党 => plugin.Config.TwinAdderColor,
            阵营类型.恒辉队 => plugin.Config.ImmortalFlamesColor,
            _ => Vector4.One,
        };
    }

    /// <summary>
    /// 绘制圆形
    /// </summary>
    private static void DrawCircle(Vector2 pos, float radius, Vector4 color)
    {
        ImGui.GetForegroundDrawList().AddCircleFilled(pos, radius, ImGui.GetColorU32(color));
    }

    /// <summary>
    /// 绘制箭头指示器
    /// </summary>
    private static void DrawArrow(Vector2 pos, float dotSize, float rotation, Vector4 color)
    {
        // The direction is (sin r, cos r). The tip sits 2.5 sizes ahead of pos, the base centre 1
        // size behind, and the base corners 1.2 sizes to each side along the perpendicular. For
        // example, at rotation 0 with size 4, the tip is pos+(0,10), the base centre is pos-(0,4),
        // and the corners are at x offsets -4.8 and +4.8.
        var tipLength = dotSize * 2.5f;
        var baseLength = dotSize * 1.0f;
        var halfWidth = dotSize * 1.2f;

        var tip = pos + new Vector2(
            MathF.Sin(rotation) * tipLength,
            MathF.Cos(rotation) * tipLength
        );

        var baseCenter = pos - new Vector2(
            MathF.Sin(rotation) * baseLength,
            MathF.Cos(rotation) * baseLength
        );

        var left = baseCenter + new Vector2(
            -MathF.Cos(rotation) * halfWidth,
             MathF.Sin(rotation) * halfWidth
        );
        var right = baseCenter + new Vector2(
             MathF.Cos(rotation) * halfWidth,
            -MathF.Sin(rotation) * halfWidth
        );

        ImGui.GetForegroundDrawList().AddTriangleFilled(left, right, tip, ImGui.GetColorU32(color));
    }

    /// <summary>
    /// 将线段裁剪到边界内
    /// </summary>
    private static bool ClipLineToBounds(ref Vector2 start, ref Vector2 end, Vector2 boundsMin, Vector2 boundsMax)
    {
        var x0 = start.X;
        var y0 = start.Y;
        var x1 = end.X;
        var y1 = end.Y;

        var xMin = boundsMin.X;
        var yMin = boundsMin.Y;
        var xMax = boundsMax.X;
        var yMax = boundsMax.Y;

        var code0 = ComputeOutCode(x0, y0, xMin, yMin, xMax, yMax);
        var code1 = ComputeOutCode(x1, y1, xMin, yMin, xMax, yMax);

        // Outcode bits are 1 for left, 2 for right, 4 for y below yMin and 8 for y above yMax. The
        // loop ends and accepts the segment once both codes are 0.
        while ((code0 | code1) != 0)
        {
            // If both ends share an outside bit, the whole segment lies beyond that edge.
            // Returning false here leaves start and end unchanged.
            if ((code0 & code1) != 0)
                return false;

            float x = 0f;
            float y = 0f;
            var codeOut = code0 != 0 ? code0 : code1;

            // The divisions cannot be by zero: if x1 equals x0 and one end is past a vertical
            // edge, both ends are, and the segment was already rejected. The same holds for y. For
            // example, with bounds (0,0)-(10,10), start (-5,5) moves to (0,5).
            if ((codeOut & 1) != 0) { x = xMin; y = y0 + (y1 - y0) * (xMin - x0) / (x1 - x0); }
            else if ((codeOut & 2) != 0) { x = xMax; y = y0 + (y1 - y0) * (xMax - x0) / (x1 - x0); }
            else if ((codeOut & 4) != 0) { y = yMin; x = x0 + (x1 - x0) * (yMin - y0) / (y1 - y0); }
            else if ((codeOut & 8) != 0) { y = yMax; x = x0 + (x1 - x0) * (yMax - y0) / (y1 - y0); }

            if (codeOut == code0)
            {
                x0 = x; y0 = y;
                code0 = ComputeOutCode(x0, y0, xMin, yMin, xMax, yMax);
            }
            else
            {
                x1 = x; y1 = y;
                code1 = ComputeOutCode(x1, y1, xMin, yMin, xMax, yMax);
            }
        }

        // The ref points are written only when part of the segment lies inside the bounds.
        start = new Vector2(x0, y0);
        end = new Vector2(x1, y1);
        return true;
    }

    /// <summary>
    /// 计算边界外点码
    /// </summary>
    private static int ComputeOutCode(float x, float y, float xMin, float yMin, float xMax, float yMax)
    {
        var code = 0;
        if (x < xMin) code |= 1;
        if (x > xMax) code |= 2;
        if (y < yMin) code |= 4;
        if (y > yMax) code |= 8;
        return code;
    }

    /// <summary>
    /// 检查对象是否存活
    /// </summary>
    internal static bool IsAlive(IGameObject obj)
    {
        // An object with a zero address counts as not alive, so its fields are never read.
        if (obj.Address == IntPtr.Zero) return false;
        try
        {
            if (obj.IsDead) return false;
            // A character at 0 HP counts as not alive even if IsDead is still false.
            if (obj is ICharacter chara && chara.CurrentHp == 0) return false;
        }
        catch (Exception ex) when (ex is AccessViolationException or NullReferenceException)
        {
            return false;
        }
        return true;
    }
}

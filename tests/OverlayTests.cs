/*
 * The world overlay and the map overlay, through the plug-in's draw callback with players in the
 * stand-in game, read back from the foreground draw list.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using StandIn;
using Xunit;

namespace IxtaRel.Tests;

/// <summary>
/// Overlay output is read back from the last frame's draw commands, taking only those on the
/// foreground list.
/// </summary>
public class OverlayTests
{
    /// <summary>
    /// The local player is at the origin, the friend (job 24) is 10 units along z, the foe is 10
    /// units along x, and one line points at the foe.
    /// </summary>
    private static (Loaded Loaded, Player Foe) WithPlayers()
    {
        var loaded = new Loaded(Loaded.PvpZone);
        loaded.AddPlayer(1, "自己", team: 1, local: true);
        loaded.AddPlayer(2, "友军", team: 1, job: 24, position: new Vector3(0, 0, 10));
        var foe = loaded.AddPlayer(3, "敌人", team: 2, position: new Vector3(10, 0, 0));
        loaded.Config.Lines.Add(new 连线数据 { TargetCID = 3 });
        return (loaded, foe);
    }

    /// <summary>
    /// Keeps the last frame's foreground commands of a single kind, for example CircleFilled, Line
    /// or Image.
    /// </summary>
    private static List<DrawCommand> Foreground(string kind) => ImGui.Frame.Draws.Where(d => d.List == "foreground" && d.Kind == kind).ToList();

    /// <summary>
    /// Packs an expected colour the same way the draw calls do, with only the alpha replaced.
    /// </summary>
    private static uint Colour(Vector4 colour, float alpha) => ImGui.GetColorU32(colour with { W = alpha });

    [Fact]
    public void WorldOverlayDrawsDotsLinesAndJobIcons()
    {
        var (loaded, _) = WithPlayers();
        using var _ = loaded;
        var c = loaded.Config;
        loaded.Frame();

        var dots = Foreground("CircleFilled");
        // The local player at the origin is drawn at the screen centre, (960,540). The foe 10
        // units along x lands at (1060,540), and the friend would be at (960,640), but friendly
        // dots are off at load.
        Assert.Contains(dots, d => d.Points[0] == new Vector2(1060, 540) && d.Size == 3 && d.Color == Colour(c.TwinAdderColor, 1));
        Assert.Contains(dots, d => d.Points[0] == new Vector2(960, 540) && d.Color == Colour(c.SelfDotColor, 1));
        Assert.DoesNotContain(dots, d => d.Points[0] == new Vector2(960, 640));
        // The size-18 circle at (1060,520) sits behind the foe's job icon. That icon spans
        // (1045,505)–(1075,535), a 30-pixel square centred 20 pixels above the foe's dot.
        Assert.Contains(dots, d => d.Points[0] == new Vector2(1060, 520) && d.Size == 18 && d.Color == Colour(c.TwinAdderColor, 1));

        var line = Assert.Single(Foreground("Line"));
        // The only line runs from self to foe, with alpha 0.6 and width 2.
        Assert.Equal((new Vector2(960, 540), new Vector2(1060, 540), Colour(c.EnemyLineColor, 0.6f), 2f), (line.Points[0], line.Points[1], line.Color, line.Size));
        var icon = Assert.Single(Foreground("Image"));
        Assert.Equal((62138, new Vector2(1045, 505), new Vector2(1075, 535)), (icon.Texture, icon.Points[0], icon.Points[1]));

        // Friendly dots and friendly icons for job 24 with style 1 add the friend's dot at
        // (960,640) and a second icon, and no size-18 backing circle is drawn any more.
        c.ShowFriendlyDots = true;
        c.Show3DJobIconsFriendly = true;
        c.Enabled3DJobIds.Add(24);
        c.JobIcon3DStyle = 1;
        loaded.Frame();
        Assert.Contains(Foreground("CircleFilled"), d => d.Points[0] == new Vector2(960, 640) && d.Color == Colour(c.SelfDotColor, 1));
        Assert.Equal([62124, 62138], Foreground("Image").Select(i => (int)i.Texture).Order());
        Assert.DoesNotContain(Foreground("CircleFilled"), d => d.Size == 18);
    }

    [Fact]
    public void WorldOverlayLeavesOutWhatIsTurnedOffOrDead()
    {
        var (loaded, foe) = WithPlayers();
        using var _ = loaded;
        loaded.Config.ShowEnemyDots = false;
        loaded.Config.Show3DLines = false;
        loaded.Frame();
        Assert.DoesNotContain(Foreground("CircleFilled"), d => d.Points[0] == new Vector2(1060, 540));
        Assert.Empty(Foreground("Line"));

        // With the foe at 0 HP, no job icon is drawn. After the move to Town, no dots are drawn at
        // all.
        foe.CurrentHp = 0;
        loaded.Frame();
        Assert.Empty(Foreground("Image"));

        loaded.Host.ChangeTerritory(Loaded.Town);
        loaded.Frame();
        Assert.Empty(Foreground("CircleFilled"));
    }

    [Fact]
    public void MapOverlayDrawsArrowsDotsAndClippedLines()
    {
        var (loaded, foe) = WithPlayers();
        using var _ = loaded;
        var c = loaded.Config;
        loaded.Frame();
        // Without an open area map, no arrows are drawn.
        Assert.Empty(Foreground("TriangleFilled"));

        // With the map open, both players get an arrow. The foe faces π/2, and its tip is expected
        // 12.5 pixels beyond its map point, (340,300).
        Game.OpenAreaMap(100, 100, 200, 200, 2f, 200, 0, 0);
        foe.Rotation = MathF.PI / 2;
        loaded.Frame();
        var arrows = Foreground("TriangleFilled");
        Assert.Equal(2, arrows.Count);
        var foeArrow = arrows.Single(a => a.Color == Colour(c.TwinAdderColor, 1));
        Assert.Equal(new Vector2(340 + 12.5f, 300), foeArrow.Points[2], new Vector2Comparer());

        // The foe 10 units out sat at x=340 on the map, and the line starts at (300,300), so 100
        // units would reach x=700. The line is expected to end at x=500 instead, which is the
        // clipping the test name refers to.
        c.MapUseArrowInsteadOfDot = false;
        c.ShowMapLines = true;
        c.Show3DLines = false;
        foe.Position = new Vector3(100, 0, 0);
        loaded.Frame();
        Assert.Empty(Foreground("TriangleFilled"));
        Assert.Contains(Foreground("CircleFilled"), d => d.Points[0] == new Vector2(300, 300) && d.Size == 5);
        var line = Assert.Single(Foreground("Line"));
        Assert.Equal((new Vector2(300, 300), new Vector2(500, 300), Colour(c.EnemyMapLineColor, 0.6f)), (line.Points[0], line.Points[1], line.Color));

        // A foe flagged dead loses its map line.
        foe.IsDead = true;
        loaded.Frame();
        Assert.Empty(Foreground("Line"));
    }

    /// <summary>
    /// Treats points closer than 0.01 pixels as equal so that float rounding in the arrow tip
    /// cannot fail the check. The hash is constant, so two near-equal points never hash apart.
    /// </summary>
    private sealed class Vector2Comparer : IEqualityComparer<Vector2>
    {
        public bool Equals(Vector2 a, Vector2 b) => Vector2.Distance(a, b) < 0.01f;
        public int GetHashCode(Vector2 v) => 0;
    }
}

/*
 * The 连线列表 window.
 */
using Dalamud.Interface.Windowing;

namespace IxtaRel;

public class LineListWindow : Window
{
    private readonly IxtaRel _plugin;

    public LineListWindow(IxtaRel plugin) : base("连线列表")
    {
        _plugin = plugin;
    }

    public override void Draw()
    {
    }

    public void ResetOnTerritoryChange()
    {
    }
}

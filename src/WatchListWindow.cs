/*
 * Shows each watch list (关注列表) under a header that opens and closes with its IsOpen. An open
 * list can be renamed and recoloured (its border colour marks its members in the player grids),
 * shows its members with their server and whether they are in the zone now, and has a delete
 * button for each member (with Ctrl held when RequireCtrlToDeleteWatchMember) and one for the
 * list. A button adds a new list. Members join from the all-players window's player menu. Every
 * change is saved.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;

namespace IxtaRel;

/// <summary>
/// 关注列表窗口
/// </summary>
public class WatchListWindow : Window
{
    private readonly IxtaRel _plugin;

    public WatchListWindow(IxtaRel plugin) : base("关注列表")
    {
        _plugin = plugin;

        RespectCloseHotkey = true;

        Size = new Vector2(_plugin.Config.WatchListWindowWidth, _plugin.Config.WatchListWindowHeight);
        SizeCondition = ImGuiCond.FirstUseEver;
    }

    public override void Draw()
    {
        var collections = _plugin.Config.WatchCollections;
        for (var i = 0; i < collections.Count; i++)
        {
            ImGui.PushID(collections[i].Id);
            var deleted = DrawCollection(collections[i]);
            ImGui.PopID();

            if (deleted)
            {
                collections.RemoveAt(i);
                _plugin.SaveConfig();
                break;
            }
        }

        ImGui.Spacing();
        if (ImGui.Button("新建列表", new Vector2(-1, 0)))
        {
            collections.Add(new 关注列表());
            _plugin.SaveConfig();
        }
    }

    /// <summary>
    /// Draws one list; returns true when its delete button was pressed.
    /// </summary>
    private bool DrawCollection(关注列表 collection)
    {
        ImGui.SetNextItemOpen(collection.IsOpen);
        var open = ImGui.CollapsingHeader($"{collection.Name} ({collection.Members.Count})##header");
        if (open != collection.IsOpen)
        {
            collection.IsOpen = open;
            _plugin.SaveConfig();
        }

        if (!open)
            return false;

        var name = collection.Name;
        if (ImGui.InputText("名称", ref name, 64))
        {
            collection.Name = name;
            _plugin.SaveConfig();
        }

        var color = _plugin.TargetSelectWindow.ParseColor(collection.BorderColorHex);
        if (ImGui.ColorEdit4("边框颜色", ref color, ImGuiColorEditFlags.NoInputs | ImGuiColorEditFlags.NoAlpha))
        {
            // Same "#RRGGBB" form as MigrateLegacyWatchList writes.
            collection.BorderColorHex = $"#{(int)(color.X * 255):X2}{(int)(color.Y * 255):X2}{(int)(color.Z * 255):X2}";
            _plugin.SaveConfig();
        }

        var requireCtrl = _plugin.Config.RequireCtrlToDeleteWatchMember;
        for (var j = 0; j < collection.Members.Count; j++)
        {
            var member = collection.Members[j];
            var inZone = _plugin.PlayerManager.PlayersByCID.TryGetValue(member.CID, out var player) && player.Object != null;

            ImGui.PushID((nint)member.CID);
            ImGui.TextUnformatted($"{member.Name}@{member.ServerName}");
            ImGui.SameLine();
            ImGui.TextUnformatted(inZone ? "在场" : "不在场");
            ImGui.SameLine();
            var delete = ImGui.Button("删除");
            if (requireCtrl && ImGui.IsItemHovered())
                ImGui.SetTooltip("按住Ctrl删除");
            ImGui.PopID();

            if (delete && (!requireCtrl || ImGui.GetIO().KeyCtrl))
            {
                collection.Members.RemoveAt(j);
                _plugin.SaveConfig();
                break;
            }
        }

        return ImGui.Button("删除列表");
    }
}

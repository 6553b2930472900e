/*
 * Shows every tracked player as a cell in the target picker's grid, grouped by faction in the
 * same order and drawn with the picker's helpers (colours, name, job and battle-level icons,
 * watch-list border). On top of that it shows the line prefix and a tint in the line colour for
 * players with a line, a tint over players whose waymarks follow them, dims players out of range,
 * and puts the marker icon or the icon of the skill being cast at the bottom centre. A left click
 * targets the player; a right click opens the player menu, which offers the copy-name item and the
 * entries of ContextMenuItemsOrder that are turned on. The title bar can refresh the player list,
 * flip the 3D job icons and show two rows of sample cells.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface;
using Dalamud.Interface.Windowing;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using OmenTools.Interop.Game.ExecuteCommand.Implementations;
using OmenTools.Interop.Game.Lumina;
using LuminaAction = Lumina.Excel.Sheets.Action;

namespace IxtaRel;

/// <summary>
/// 所有玩家窗口
/// </summary>
public class AllPlayersWindow : Window
{
    /// <summary>
    /// One popup id serves every cell; it stays per-player because DrawCell opens and begins it
    /// inside the PushID of that player's CID.
    /// </summary>
    private const string PlayerMenuId = "player_menu";

    private readonly IxtaRel _plugin;
    /// <summary>
    /// Flipped by the eye title-bar button; while true, Draw puts the sample cells above the real
    /// faction groups.
    /// </summary>
    private bool _showPreview;
    /// <summary>
    /// Cached sample cells, rebuilt by GetPreviewPlayers only when their count no longer equals
    /// twice GridColumns.
    /// </summary>
    private List<PlayerInfo>? _previewPlayers;

    public AllPlayersWindow(IxtaRel plugin) : base("所有玩家")
    {
        _plugin = plugin;

        RespectCloseHotkey = true;
    }

    /// <summary>
    /// Read through the plugin on every use, so cell sizes, colours and drawing helpers always
    /// match the current target picker.
    /// </summary>
    private TargetSelectWindow Picker => _plugin.TargetSelectWindow;

    public override void PreDraw()
    {
        var config = _plugin.Config;
        // The buttons are cleared and rebuilt from the config every frame, so turning a title-bar
        // option on or off in the settings shows at once.
        TitleBarButtons.Clear();
        if (config.ShowRefreshButtonInAllPlayersWindowTitleBar)
        {
            TitleBarButtons.Add(new TitleBarButton
            {
                Icon = FontAwesomeIcon.Sync,
                Click = _ => _plugin.PlayerManager.Clear(),
                ShowTooltip = () => ImGui.SetTooltip("刷新"),
            });
        }

        if (config.Show3DJobButtonInAllPlayersWindowTitleBar)
        {
            TitleBarButtons.Add(new TitleBarButton
            {
                Icon = FontAwesomeIcon.Cube,
                Click = _ =>
                {
                    // The closure flips the flag on the config object read in this PreDraw and
                    // saves it straight away.
                    config.Show3DJobIcons = !config.Show3DJobIcons;
                    _plugin.SaveConfig();
                },
                ShowTooltip = () => ImGui.SetTooltip("3D职业图标"),
            });
        }

        if (config.ShowPreviewButtonInAllPlayersWindowTitleBar)
        {
            TitleBarButtons.Add(new TitleBarButton
            {
                Icon = FontAwesomeIcon.Eye,
                Click = _ => _showPreview = !_showPreview,
                ShowTooltip = () => ImGui.SetTooltip("预览"),
            });
        }

        base.PreDraw();
    }

    public override void Draw()
    {
        // Outside a PvP zone and outside territory 250, the window is in nearby mode: banners and
        // cells use the plain style colours and a single nearby title instead of faction colours.
        var isNearbyMode = !(_plugin.PlayerManager.IsInPvpZone || Service.ClientState.TerritoryType == 250);
        if (_showPreview)
        {
            // Sample cells are drawn non-interactive, so clicking them neither targets anyone nor
            // opens the player menu.
            DrawCells(GetPreviewPlayers(), isNearbyMode, false);
            ImGui.Spacing();
        }

        var groups = Picker.GroupPlayersByAlliance();
        if (groups.Count == 0)
        {
            // An empty grouping reads as loading while the first PvP scan is still pending, and as
            // no players otherwise.
            ImGui.TextWrapped(_plugin.PlayerManager.IsInitialPvpScanPending ? "加载中..." : "当前没有玩家。");
            return;
        }

        foreach (var (alliance, players) in groups)
        {
            DrawBanner(alliance, players.Count, isNearbyMode);
            DrawCells(players, isNearbyMode, true);
        }
    }

    /// <summary>
    /// Lays the cells out GridColumns to a row, as the target picker does.
    /// </summary>
    private void DrawCells(List<PlayerInfo> players, bool isNearbyMode, bool interactive)
    {
        // The second argument keeps the next cell on the same line unless this cell ends a row or
        // the list. With GridColumns 4 and six players, indices 3 and 5 break the line, giving
        // rows of 4 and 2.
        for (var i = 0; i < players.Count; i++)
            DrawCell(players[i], (i + 1) % _plugin.Config.GridColumns != 0 && i < players.Count - 1, isNearbyMode, interactive);
    }

    private void DrawBanner(阵营类型 alliance, int count, bool isNearbyMode)
    {
        var columns = _plugin.Config.GridColumns;
        // The banner spans exactly one row of cells: columns cell widths plus columns minus one
        // gaps. Four 100-pixel cells with 8-pixel spacing give 424.
        var size = new Vector2(columns * Picker.GetCellWidth() + (columns - 1) * ImGui.GetStyle().ItemSpacing.X, Picker.GetBannerHeight());
        var pos = ImGui.GetCursorScreenPos();
        // The faction colour at alpha 0.4 is laid over the opaque dark grey below, so the banner
        // looks the same on any window background.
        var color = isNearbyMode ? ImGui.GetStyle().Colors[(int)ImGuiCol.Header] : Picker.GetAllianceBaseColor(alliance) with { W = 0.4f };
        var drawList = ImGui.GetWindowDrawList();
        drawList.AddRectFilled(pos, pos + size, ImGui.GetColorU32(new Vector4(0.2f, 0.2f, 0.2f, 1.0f)));
        drawList.AddRectFilled(pos, pos + size, ImGui.GetColorU32(color));

        var title = $"{(isNearbyMode ? "附近玩家" : Picker.GetAllianceName(alliance))} ({count})";
        Picker.DrawOutlinedText(pos + (size - ImGui.CalcTextSize(title)) * 0.5f, Vector4.One, title);
        // Dummy reserves the banner's space, so the cells that follow start beneath it.
        ImGui.Dummy(size);
    }

    private void DrawCell(PlayerInfo player, bool placeOnSameLineAfter, bool isNearbyMode, bool interactive)
    {
        var config = _plugin.Config;
        var cellSize = new Vector2(Picker.GetCellWidth(), Picker.GetCellHeight());
        var baseColor = isNearbyMode ? ImGui.GetStyle().Colors[(int)ImGuiCol.Button] : Picker.GetAllianceBaseColor(player.阵营) with { W = 0.4f };
        // Lines are matched by target CID only; the first one found decides the tint and prefix.
        var line = config.Lines.FirstOrDefault(l => l.TargetCID == player.CID);
        var drawList = ImGui.GetWindowDrawList();
        var cellPos = ImGui.GetCursorScreenPos();

        // An opaque grey goes first so the translucent line tint and button colour look the same
        // on any background; the tint sits between them.
        drawList.AddRectFilled(cellPos, cellPos + cellSize, ImGui.GetColorU32(new Vector4(50 / 255f, 50 / 255f, 50 / 255f, 1.0f)));
        // 连线背景提示
        if (line != null && config.ShowLineBgHintInAllPlayersWindow)
        {
            var lineColor = player.IsHostile ? config.EnemyLineColor : config.LineColor;
            drawList.AddRectFilled(cellPos, cellPos + cellSize, ImGui.GetColorU32(lineColor with { W = config.LineBgHintAlpha }));
        }

        // These three pushes are undone together by PopStyleColor(3) below, so adding or removing
        // a push means changing that count.
        ImGui.PushStyleColor(ImGuiCol.Button, baseColor);
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, Picker.AdjustBrightness(baseColor, 1.1f));
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, Picker.AdjustBrightness(baseColor, 0.9f));
        ImGui.PushID((nint)player.CID);
        // The button is drawn for every cell, but a left click only targets when the cell is
        // interactive, left-click select is on and the player has a live object.
        if (ImGui.Button("##cell", cellSize) && interactive && config.EnableLeftClickSelect && player.Object != null)
            Service.TargetManager.Target = player.Object;
        if (interactive && ImGui.IsItemClicked(ImGuiMouseButton.Right))
            ImGui.OpenPopup(PlayerMenuId);

        // The button's rectangle is the frame for every overlay drawn after it.
        var min = ImGui.GetItemRectMin();
        var max = ImGui.GetItemRectMax();
        var (hasCollection, borderColorHex) = Picker.GetPlayerCollectionInfo(player.CID);
        if (hasCollection && !string.IsNullOrEmpty(borderColorHex))
        {
            var thickness = config.WatchMemberBorderThickness;
            var black = ImGui.GetColorU32(new Vector4(0, 0, 0, 1));
            // The watch border is a coloured rectangle of the set thickness between two one-pixel
            // black ones, offset by half of thickness plus one. Thickness 3 puts the black
            // outlines 2 pixels outside and inside it.
            var offset = new Vector2((thickness + 1.0f) * 0.5f);
            drawList.AddRect(min - offset, max + offset, black, 0, ImDrawFlags.None, 1.0f);
            drawList.AddRect(min, max, ImGui.GetColorU32(Picker.ParseColor(borderColorHex)), 0, ImDrawFlags.None, thickness);
            drawList.AddRect(min + offset, max - offset, black, 0, ImDrawFlags.None, 1.0f);
        }

        // No prefix without a line or with the prefix option off; otherwise the temporary or
        // permanent symbol.
        var prefix = line == null || !config.ShowLinePrefixInAllPlayersWindow ? string.Empty
                     : line.IsTemporary ? config.LineTempPrefixSymbol : config.LinePermanentPrefixSymbol;
        Picker.DrawOutlinedText(min + new Vector2(6, 2), Vector4.One, prefix + player.Name);
        Picker.DrawPlayerIcon(player, drawList, min, max - min);
        Picker.DrawBattleLevelIcon(player, drawList, min, max - min);

        // 咏唱中优先显示技能图标，否则显示标记图标
        var castIcon = GetCastIcon(player);
        // The cast icon wins only when ShowSkillIcon is on and GetCastIcon found one; otherwise
        // the marker icon is drawn if enabled.
        if (config.ShowSkillIcon && castIcon != 0)
            DrawBottomCentreIcon(drawList, castIcon, min, max - min);
        else if (config.ShowMarkerIcon)
            Picker.DrawMarkerIcon(player, drawList, min, max - min);

        // These overlays come after the icons, so they tint them too. The out-of-range dim is
        // black at alpha 1 minus OutOfRangeAlpha; a setting of 0.3 lays 0.7 black over the cell.
        if (_plugin.WaymarkTracking.IsTracked(player.CID))
            drawList.AddRectFilled(min, max, ImGui.GetColorU32(config.WaymarkTrackOverlayColor));
        if (config.EnableNearbyDisplay && player.Object == null)
            drawList.AddRectFilled(min, max, ImGui.GetColorU32(new Vector4(0, 0, 0, 1 - config.OutOfRangeAlpha)));

        // Begun inside this cell's ID scope, so it pairs with the OpenPopup above for the same
        // player.
        if (interactive && ImGui.BeginPopup(PlayerMenuId))
        {
            DrawPlayerMenu(player);
            ImGui.EndPopup();
        }

        ImGui.PopID();
        ImGui.PopStyleColor(3);

        if (placeOnSameLineAfter) ImGui.SameLine();
    }

    /// <summary>
    /// Returns 0, read by DrawCell as no icon, when there is no live object, no cast in progress,
    /// or no action row for the cast id.
    /// </summary>
    private static uint GetCastIcon(PlayerInfo player)
    {
        var obj = player.Object;
        if (obj == null || !obj.IsCasting || !LuminaGetter.TryGetRow<LuminaAction>(obj.CastActionId, out var action))
            return 0;
        return action.Icon;
    }

    private void DrawBottomCentreIcon(ImDrawListPtr drawList, uint iconId, Vector2 pos, Vector2 size)
    {
        // The icon is 18 pixels times IconScale, centred across the cell and 4 pixels above its
        // bottom; at scale 1 in a 100 by 60 cell at the origin it lands at (41, 38).
        var iconSize = 18f * _plugin.Config.IconScale;
        var icon = Service.TextureProvider.GetFromGameIcon(iconId).GetWrapOrEmpty();
        var iconPos = new Vector2(pos.X + (size.X - iconSize) * 0.5f, pos.Y + size.Y - iconSize - 4f);
        // A texture that is not ready yet has a zero handle, and nothing is drawn that frame.
        if (icon.Handle != IntPtr.Zero)
            drawList.AddImage(icon.Handle, iconPos, iconPos + new Vector2(iconSize), Vector2.Zero, Vector2.One, ImGui.ColorConvertFloat4ToU32(Vector4.One));
    }

    private unsafe void DrawPlayerMenu(PlayerInfo player)
    {
        var config = _plugin.Config;
        var cid = player.CID;
        ImGui.TextDisabled($"{player.Name}@{player.ServerName}");

        // With CopyServerName on, the copied text is name@server, the same form as the greyed
        // header above.
        if (config.ShowCopyNameMenuItem && ImGui.MenuItem("复制名字"))
            ImGui.SetClipboardText(config.CopyServerName ? $"{player.Name}@{player.ServerName}" : player.Name);

        // ContextMenuItemsOrder sets both which entries appear and their order; keys missing from
        // SettingsWindow.MenuItems, switched off in the config, or matching no case below draw
        // nothing.
        foreach (var key in config.ContextMenuItemsOrder)
        {
            if (!SettingsWindow.MenuItems.TryGetValue(key, out var item) || !item.Get(config))
                continue;

            switch (key)
            {
                case "Inspect":
                    // The item is disabled without a live object, and a disabled ImGui item never
                    // reports a click, so the dereference only runs when the object exists.
                    if (ImGui.MenuItem(item.Label, null, false, player.Object != null))
                        AgentInspect.Instance()->ExamineCharacter((uint)player.Object!.GameObjectId);
                    break;
                case "AdventurerPlate":
                    if (ImGui.MenuItem(item.Label, null, false, player.Object != null))
                        AgentCharaCard.Instance()->OpenCharaCard((uint)player.Object!.GameObjectId);
                    break;
                case "NameHistory":
                    DrawHistoryMenu(item.Label, _plugin.UsedNameIntegration.GetNameHistory(cid));
                    break;
                case "ServerTransfer":
                    DrawHistoryMenu(item.Label, _plugin.UsedNameIntegration.GetWorldHistory(cid));
                    break;
                case "AddLine":
                case "AddTempLine":
                    // Both keys share this branch; the check mark shows when a line of this kind
                    // already points at the player.
                    var temporary = key == "AddTempLine";
                    var existing = config.Lines.FirstOrDefault(l => l.TargetCID == cid && l.IsTemporary == temporary);
                    if (ImGui.MenuItem(item.Label, null, existing != null))
                        ToggleLine(player, temporary, existing);
                    break;
                case "QuickMark":
                    DrawQuickMarkMenu(item.Label, cid);
                    break;
                case "WaymarkTrack":
                    DrawWaymarkMenu(item.Label, cid);
                    break;
                case "AddWatch":
                    DrawWatchMenu(item.Label, player);
                    break;
            }
        }
    }

    private static void DrawHistoryMenu(string label, string[]? history)
    {
        if (!ImGui.BeginMenu(label))
            return;

        // A null history is shown as the integration not being loaded, which differs from an empty
        // one with no records.
        if (history == null)
            ImGui.TextDisabled("未加载 UsedName 插件");
        else if (history.Length == 0)
            ImGui.TextDisabled("无记录");
        else
            foreach (var entry in history)
                ImGui.TextUnformatted(entry);

        ImGui.EndMenu();
    }

    /// <summary>
    /// Takes the line away when one of that kind is there; otherwise replaces any other line to
    /// the player with one of this kind.
    /// </summary>
    private void ToggleLine(PlayerInfo player, bool temporary, 连线数据? existing)
    {
        var lines = _plugin.Config.Lines;
        // Every line to the player goes first, so a player keeps at most one line. With a
        // permanent line, AddTempLine passes no existing temporary line, so the permanent one is
        // swapped for a temporary one; AddLine passes the permanent line and just removes it.
        lines.RemoveAll(l => l.TargetCID == player.CID);
        if (existing == null)
            lines.Add(new 连线数据 { TargetCID = player.CID, TargetName = player.Name, ServerName = player.ServerName, IsTemporary = temporary });
        _plugin.SaveConfig();
    }

    private void DrawQuickMarkMenu(string label, ulong cid)
    {
        if (!ImGui.BeginMenu(label))
            return;

        var quick = _plugin.QuickMarker;
        // In persistent mode the check marks and clicks use the persistent mark state; otherwise
        // they queue one-off requests and show what is pending.
        var persistent = quick.IsPersistentOn(cid);
        if (ImGui.MenuItem("持续标记", null, persistent))
            quick.TogglePersistent(cid);

        foreach (var (type, markerLabel, _) in QuickMarkerService.MenuMarkers)
        {
            if (!ImGui.MenuItem(markerLabel, null, persistent ? quick.IsPersistentMark(cid, type) : quick.IsMarkPending(cid, type)))
                continue;
            if (persistent) quick.SetPersistentMark(cid, type);
            else quick.RequestMark(cid, type);
        }

        if (ImGui.MenuItem("清除标记", null, persistent ? quick.IsPersistentClear(cid) : quick.IsClearPending(cid)))
        {
            if (persistent) quick.SetPersistentClear(cid);
            else quick.RequestClear(cid);
        }

        ImGui.EndMenu();
    }

    private void DrawWaymarkMenu(string label, ulong cid)
    {
        if (!ImGui.BeginMenu(label))
            return;

        var tracking = _plugin.WaymarkTracking;
        for (var i = 0; i < WaymarkTrackingService.MarkerNames.Length; i++)
        {
            // The loop index is cast to FieldMarkerPoint, so MarkerNames must list the names in
            // that enum's order.
            var marker = (FieldMarkerPoint)i;
            if (ImGui.MenuItem(WaymarkTrackingService.MarkerNames[i], null, tracking.IsMarkerTracked(cid, marker)))
                tracking.Toggle(cid, marker);
        }

        // Stop is disabled unless the player's waymarks are being tracked.
        if (ImGui.MenuItem("停止跟随", null, false, tracking.IsTracked(cid)))
            tracking.Stop(cid);

        ImGui.EndMenu();
    }

    private void DrawWatchMenu(string label, PlayerInfo player)
    {
        if (!ImGui.BeginMenu(label))
            return;

        foreach (var collection in _plugin.Config.WatchCollections)
        {
            var member = collection.Members.FirstOrDefault(m => m.CID == player.CID);
            // The ##Id suffix keeps same-named collections apart; a click toggles membership and
            // saves at once.
            if (!ImGui.MenuItem($"{collection.Name}##{collection.Id}", null, member != null))
                continue;

            if (member != null)
                collection.Members.Remove(member);
            else
                collection.Members.Add(new 关注成员 { CID = player.CID, Name = player.Name, ServerName = player.ServerName });
            _plugin.SaveConfig();
        }

        ImGui.EndMenu();
    }

    /// <summary>
    /// Two rows of sample cells, made once and never put into the player manager.
    /// </summary>
    private List<PlayerInfo> GetPreviewPlayers()
    {
        var count = _plugin.Config.GridColumns * 2;
        if (_previewPlayers?.Count == count)
            return _previewPlayers;

        // Job, faction, Battle High level and marker cycle with the index; i % 3 + 1 yields
        // factions 1 to 3, never 未知, and i % 6 yields levels 0 to 5.
        var jobs = new uint[] { 19, 21, 24, 28, 30, 31, 38, 39 };
        var markers = Enum.GetValues<MarkerType>();
        _previewPlayers = Enumerable.Range(0, count).Select(i => new PlayerInfo
        {
            Name = $"示例玩家{i + 1}",
            阵营 = (阵营类型)(i % 3 + 1),
            ClassJobId = jobs[i % jobs.Length],
            战意等级 = (战意等级)(i % 6),
            CurrentMarker = markers[i % markers.Length],
        }).ToList();
        return _previewPlayers;
    }
}

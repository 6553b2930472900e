/*
 * Draws a picker window that regroups players by faction only when the player manager's list
 * version changes, and resizes itself only when the territory, the cell width or the list changes.
 * Show stores the marker and callback and opens the window. PreDraw then checks the version and
 * territory and sets the next window size before the frame begins. Draw reuses the same cached
 * grouping to draw a banner per faction, followed by a grid of cells. Each cell is a button with
 * the name, job, rank and marker icons painted over it on the window draw list; a click on a cell
 * or on the bottom button invokes the callback once and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;

namespace IxtaRel;
/// <summary>
/// Keeps the marker being assigned and its callback from Show until a click; if either is missing,
/// Draw closes the window at once.
/// </summary>
public class TargetSelectWindow : Window
{
    private readonly IxtaRel _plugin;
    /// <summary>
    /// Both collections are reused on every regroup, so GroupPlayersByAlliance always returns the
    /// same _groupList instance and its contents change under anyone holding it.
    /// </summary>
    private readonly Dictionary<阵营类型, List<PlayerInfo>> _groupDict = new();
    private readonly List<KeyValuePair<阵营类型, List<PlayerInfo>>> _groupList = new();
    private MarkerType? _currentMarkerType;
    private Action<MarkerType, PlayerInfo>? _onSelectCallback;
    /// <summary>
    /// Last PlayerListVersion seen; a mismatch clears _cachedGroups so the next read regroups.
    /// </summary>
    private uint _lastListVersion;
    /// <summary>
    /// Null means stale; it is filled lazily by whichever of PreDraw or Draw reads it first in a
    /// frame.
    /// </summary>
    private List<KeyValuePair<阵营类型, List<PlayerInfo>>>? _cachedGroups;
    /// <summary>
    /// Starts true so the first open gets the fixed starting size; OnClose and a territory change
    /// set it again.
    /// </summary>
    private bool _needsSizeReset = true;
    /// <summary>
    /// Cell width used for the last computed window width; a differing configured width triggers a
    /// recompute.
    /// </summary>
    private float _lastCellWidth;
    private uint _lastTerritoryId;

    public TargetSelectWindow(IxtaRel plugin)
        : base("选择目标")
    {
        _plugin = plugin;
        RespectCloseHotkey = true;
        Flags = ImGuiWindowFlags.NoScrollbar |
                ImGuiWindowFlags.AlwaysAutoResize;
    }

    public override void OnClose()
    {
        // Makes the next open start from the fixed size rather than the last computed width.
        _needsSizeReset = true;
        base.OnClose();
    }

    /// <summary>
    /// Calling Show again while the window is open replaces the marker and callback, and the
    /// earlier callback is never invoked.
    /// </summary>
    public void Show(MarkerType markerType, Action<MarkerType, PlayerInfo> onSelect)
    {
        _currentMarkerType = markerType;
        _onSelectCallback = onSelect;
        IsOpen = true;
    }

    public override void PreDraw()
    {
        // Checking the version here makes the grouping used for sizing match what Draw renders in
        // the same frame.
        var currentVersion = _plugin.PlayerManager.PlayerListVersion;
        var playerListChanged = currentVersion != _lastListVersion;
        if (playerListChanged)
        {
            _lastListVersion = currentVersion;
            _cachedGroups = null;
        }

        var currentTerritory = Service.ClientState.TerritoryType;
        if (currentTerritory != _lastTerritoryId)
        {
            _lastTerritoryId = currentTerritory;
            _needsSizeReset = true;
        }

        // When a reset happens, _lastCellWidth is left unchanged, so the next frame recomputes the
        // width only if the configured width differs from it or the list changed.
        var currentCellWidth = GetCellWidth();
        if (_needsSizeReset)
        {
            _needsSizeReset = false;
            // The fixed 240 by 105 reset size takes priority over a width recompute in the same
            // frame.
            ImGui.SetNextWindowSize(new Vector2(240, 105), ImGuiCond.Always);
        }
        else if (_lastCellWidth != currentCellWidth || playerListChanged)
        {
            _lastCellWidth = currentCellWidth;
            var groups = _cachedGroups ??= GroupPlayersByAlliance();
            var style = ImGui.GetStyle();
            float desiredContentWidth;
            if (groups.Count == 0)
            {
                // With no groups the window only has to fit the message and its dummy; e.g. a cell
                // width of 150 gives max(220, 300) = 300 plus both paddings.
                desiredContentWidth = MathF.Max(220f, currentCellWidth * 2f) + 2 * style.WindowPadding.X;
            }
            else
            {
                var columns = _plugin.Config.GridColumns;
                // Matches the banner width DrawAllianceSection computes; e.g. 4 columns of 100
                // with spacing 8 give 4*100 + 3*8 = 424, and anything under 220 is raised to 220.
                var sectionWidth = columns * currentCellWidth + (columns - 1) * style.ItemSpacing.X;
                if (sectionWidth < 220f) sectionWidth = 220f;
                desiredContentWidth = sectionWidth + 2 * style.WindowPadding.X;
            }

            // A height of 0 leaves the height to ImGui while the width is forced.
            ImGui.SetNextWindowSize(new Vector2(desiredContentWidth, 0f), ImGuiCond.Always);
        }

        base.PreDraw();
    }

    public override void Draw()
    {
        // Covers the window being opened through IsOpen without Show, since the cell and cancel
        // handlers read the marker value.
        if (!_currentMarkerType.HasValue || _onSelectCallback == null)
        {
            IsOpen = false;
            return;
        }

        // Repeated here so a version change between PreDraw and Draw still produces a fresh
        // grouping.
        var currentVersion = _plugin.PlayerManager.PlayerListVersion;
        if (currentVersion != _lastListVersion)
        {
            _lastListVersion = currentVersion;
            _cachedGroups = null;
        }

        var groups = _cachedGroups ??= GroupPlayersByAlliance();
        // The empty case shows a message and still falls through to the cancel button; the loop
        // below then does nothing.
        if (groups.Count == 0)
        {
            if (_plugin.PlayerManager.IsInitialPvpScanPending)
            {
                DrawLoadingState();
            }
            else
            {
                DrawEmptyState();
            }
        }

        foreach (var group in groups)
            DrawAllianceSection(group.Key, group.Value);

        ImGui.Spacing();
        // Cancel reports the marker with a null player, so callbacks must handle a null
        // PlayerInfo.
        if (ImGui.Button("取消", new Vector2(-1, 0)))
        {
            //选择目标取消按钮
            _onSelectCallback?.Invoke(_currentMarkerType.Value, null!);
            IsOpen = false;
        }
    }

    /// <summary>
    /// Cell sizes come straight from config; the banner is 0.6 of the cell height, so a 50-high
    /// cell gives a 30-high banner.
    /// </summary>
    internal float GetCellWidth() => _plugin.Config.GridCellWidth;
    internal float GetCellHeight() => _plugin.Config.GridCellHeight;
    internal float GetBannerHeight() => GetCellHeight() * 0.6f;

    /// <summary>
    /// Returns factions in the fixed order 黑涡团, 双蛇党, 恒辉队, then 未知 (the players near you outside
    /// PvP, drawn in nearby mode), and skips factions that have no players.
    /// </summary>
    internal List<KeyValuePair<阵营类型, List<PlayerInfo>>> GroupPlayersByAlliance()
    {
        // Clearing each old list before dropping the dictionary also empties any list that an
        // earlier caller still holds.
        foreach (var kvp in _groupDict)
            kvp.Value.Clear();
        _groupDict.Clear();
        _groupList.Clear();

        foreach (var player in _plugin.PlayerManager.AllPlayers)
        {
            if (!_groupDict.TryGetValue(player.阵营, out var list))
            {
                list = new List<PlayerInfo>();
                _groupDict[player.阵营] = list;
            }
            list.Add(player);
        }

        foreach (var alliance in new[] {阵营类型.黑涡团, 阵营类型.双蛇党, 阵营类型.恒辉队, 阵营类型.未知})
        {
            if (_groupDict.TryGetValue(alliance, out var players))
                _groupList.Add(new KeyValuePair<阵营类型, List<PlayerInfo>>(alliance, players));
        }

        return _groupList;
    }

    private void DrawAllianceSection(阵营类型 alliance, List<PlayerInfo> players)
    {
        // Outside a PVP zone and outside territory 250, every section uses neutral style colours
        // and the nearby-players title instead of a faction name.
        var isNearbyMode = !(_plugin.PlayerManager.IsInPvpZone || Service.ClientState.TerritoryType == 250);
        Vector4 headerColor = isNearbyMode
            ? ImGui.GetStyle().Colors[(int)ImGuiCol.Header]
            : GetAllianceBaseColor(alliance) with {W = 0.4f};
        var name = isNearbyMode ? "附近玩家" : GetAllianceName(alliance);

        ImGui.PushStyleColor(ImGuiCol.Button, headerColor);
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, AdjustBrightness(headerColor, 1.1f));
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, AdjustBrightness(headerColor, 0.9f));
        // The banner button's own text is made transparent; the visible title is drawn separately
        // with an outline.
        ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(0, 0, 0, 0));

        var columns = _plugin.Config.GridColumns;
        var totalWidth = columns * GetCellWidth() + (columns - 1) * ImGui.GetStyle().ItemSpacing.X;
        var headerSize = new Vector2(totalWidth, GetBannerHeight());
        var drawList = ImGui.GetWindowDrawList();
        var cursorScreenPos = ImGui.GetCursorScreenPos();

        // An opaque dark backdrop sits under the button, so a faction colour with alpha 0.4 blends
        // over a fixed grey rather than the window background.
        drawList.AddRectFilled(
            cursorScreenPos,
            cursorScreenPos + headerSize,
            ImGui.GetColorU32(new Vector4(0.2f, 0.2f, 0.2f, 1.0f)
            ));

        // All banners share the label ##banner, so the faction value is pushed as the ID to keep
        // each section's button distinct.
        ImGui.PushID((int)alliance);
        ImGui.Button("##banner", headerSize);
        ImGui.PopID();

        var headerText = $"{name} ({players.Count})";
        var textSize = ImGui.CalcTextSize(headerText);
        // Centres the title in the banner; e.g. a 400-wide banner with 100-wide text starts the
        // text 150 in from the left.
        var textPos = new Vector2(
            cursorScreenPos.X + (headerSize.X - textSize.X) * 0.5f,
            cursorScreenPos.Y + (headerSize.Y - textSize.Y) * 0.5f
        );

        DrawOutlinedText(textPos, new Vector4(1, 1, 1, 1), headerText);

        // Pops the four colours pushed above; the count must match the pushes.
        ImGui.PopStyleColor(4);

        for (var i = 0; i < players.Count; i++)
        {
            // Ends a row after every GridColumns-th cell and after the last cell; e.g. with 3
            // columns and 5 players, cells 0, 1 and 3 keep the line while cells 2 and 4 end a row.
            var placeOnSameLine = (i + 1) % _plugin.Config.GridColumns != 0 && i < players.Count - 1;
            DrawPlayerCell(players[i], placeOnSameLine, isNearbyMode);
        }
    }

    private void DrawEmptyState()
    {
        // The wording depends on whether the player is in a PVP zone or EnableOnAllMaps is on.
        ImGui.TextWrapped(_plugin.PlayerManager.IsInPvpZone || _plugin.Config.EnableOnAllMaps
                              ? "当前没有可选择的目标。"
                              : "当前不在PVP地图，没有可选择的目标。");
        // The dummy enforces the same minimum width that PreDraw assumed for the empty case.
        ImGui.Dummy(new Vector2(MathF.Max(220f, GetCellWidth() * 2f), 12f));
    }

    private void DrawLoadingState()
    {
        ImGui.TextWrapped("加载中...");
        ImGui.Dummy(new Vector2(MathF.Max(220f, GetCellWidth() * 2f), 12f));
    }

    private void DrawPlayerCell(PlayerInfo player, bool placeOnSameLineAfter, bool isNearbyMode)
    {
        var cellSize = new Vector2(GetCellWidth(), GetCellHeight());

        // The first watch collection containing this CID decides the border colour.
        var (hasCollection, borderColorHex) = GetPlayerCollectionInfo(player.CID);

        Vector4 baseColor;
        if (isNearbyMode)
        {
            baseColor = ImGui.GetStyle().Colors[(int)ImGuiCol.Button];
        }
        else
        {
            baseColor = GetAllianceBaseColor(player.阵营) with {W = 0.4f};
        }

        var drawList = ImGui.GetWindowDrawList();
        var cellPos = ImGui.GetCursorScreenPos();

        // Same opaque backdrop as the banner, so the translucent cell colour blends over a fixed
        // grey.
        drawList.AddRectFilled(
            cellPos,
            cellPos + cellSize,
            ImGui.GetColorU32(new Vector4(50 / 255f, 50 / 255f, 50 / 255f, 1.0f)
            ));

        ImGui.PushStyleColor(ImGuiCol.Button, baseColor);
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, AdjustBrightness(baseColor, 1.1f));
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, AdjustBrightness(baseColor, 0.9f));
        ImGui.PushStyleColor(ImGuiCol.Text, ImGui.GetStyle().Colors[(int)ImGuiCol.Text]);

        // The player's CID scopes the shared ##select label so each cell is its own button.
        ImGui.PushID((nint)player.CID);
        // A click reports this player and closes the window; the marker is non-null here because
        // Draw returns early otherwise.
        if (ImGui.Button("##select", cellSize))
        {
            _onSelectCallback?.Invoke(_currentMarkerType!.Value, player);
            IsOpen = false;
        }

        ImGui.PopID();

        // Draws the coloured border between two thin black outlines, one outside and one inside,
        // each offset by half of (thickness + 1); e.g. thickness 3 puts them 2 pixels out and 2
        // pixels in.
        if (hasCollection && !string.IsNullOrEmpty(borderColorHex))
        {
            var min = ImGui.GetItemRectMin();
            var max = ImGui.GetItemRectMax();
            var borderColor = ParseColor(borderColorHex);
            var borderU32 = ImGui.GetColorU32(borderColor);
            var borderThickness = _plugin.Config.WatchMemberBorderThickness;

            var blackBorder = ImGui.GetColorU32(new Vector4(0, 0, 0, 1));
            var blackOffset = (borderThickness + 1.0f) * 0.5f;
            var blackOffsetVec = new Vector2(blackOffset, blackOffset);
            drawList.AddRect(min - blackOffsetVec, max + blackOffsetVec, blackBorder, 0, ImDrawFlags.None, 1.0f);

            drawList.AddRect(min, max, borderU32, 0, ImDrawFlags.None, borderThickness);

            drawList.AddRect(min + blackOffsetVec, max - blackOffsetVec, blackBorder, 0, ImDrawFlags.None, 1.0f);
        }

        // Overlays are drawn after the button so they sit on top of it. GetItemRect still refers
        // to the button because only draw-list calls came in between.
        var windowDrawList = ImGui.GetWindowDrawList();
        var pos = ImGui.GetItemRectMin();
        var size = ImGui.GetItemRectSize();
        DrawPlayerName(player, pos, size);
        DrawPlayerIcon(player, windowDrawList, pos, size);
        DrawBattleLevelIcon(player, windowDrawList, pos, size);

        DrawMarkerIcon(player, windowDrawList, pos, size);

        // The colours are popped only after the overlays have been drawn.
        ImGui.PopStyleColor(4);

        // Whether to continue the row is decided by DrawAllianceSection.
        if (placeOnSameLineAfter) ImGui.SameLine();
    }

    /// <summary>
    /// Unknown factions fall back to dark grey; callers replace the alpha with 0.4.
    /// </summary>
    internal Vector4 GetAllianceBaseColor(阵营类型 alliance)
    {
        return alliance switch
        {
            阵营类型.双蛇党 => _plugin.Config.TwinAdderColor,
            阵营类型.恒辉队 => _plugin.Config.ImmortalFlamesColor,
            阵营类型.黑涡团 => _plugin.Config.MaelstromColor,
            _ => new Vector4(0.2f, 0.2f, 0.2f, 1f)
        };
    }

    /// <summary>
    /// Scales RGB, clamps each channel to 0..1 and keeps alpha; e.g. 0.95 * 1.1 clamps to 1.
    /// </summary>
    internal Vector4 AdjustBrightness(Vector4 color, float factor) =>
        new(Math.Clamp(color.X * factor, 0, 1),
            Math.Clamp(color.Y * factor, 0, 1),
            Math.Clamp(color.Z * factor, 0, 1),
            color.W);

    internal string GetAllianceName(阵营类型 alliance) => alliance switch
    {
        阵营类型.双蛇党 => "双蛇党",
        阵营类型.恒辉队 => "恒辉队",
        阵营类型.黑涡团 => "黑涡团",
        _ => "未知"
    };

    /// <summary>
    /// Places the name near the top-left, 6 right of and 2 below the cell corner.
    /// </summary>
    private void DrawPlayerName(PlayerInfo player, Vector2 pos, Vector2 size)
    {
        var padding = 4f;
        var namePos = new Vector2(
            pos.X + padding + 2,
            pos.Y + padding - 2
        );

        DrawOutlinedText(namePos, new Vector4(1, 1, 1, 1), player.Name);
    }

    /// <summary>
    /// The outline is four black copies shifted left, right, up and down by FontScale, with the
    /// coloured text drawn last on top; e.g. FontScale 1 gives 1-pixel shifts.
    /// </summary>
    internal void DrawOutlinedText(Vector2 position, Vector4 textColor, string text)
    {
        var drawList = ImGui.GetWindowDrawList();
        var outlineColor = ImGui.GetColorU32(new Vector4(0, 0, 0, 1));
        var textColorU32 = ImGui.GetColorU32(textColor);

        var fontScale = _plugin.Config.FontScale;
        var font = ImGui.GetFont();
        var fontSize = ImGui.GetFontSize() * fontScale;

        drawList.AddText(font, fontSize, position + new Vector2(-fontScale, 0), outlineColor, text);
        drawList.AddText(font, fontSize, position + new Vector2(fontScale, 0), outlineColor, text);
        drawList.AddText(font, fontSize, position + new Vector2(0, -fontScale), outlineColor, text);
        drawList.AddText(font, fontSize, position + new Vector2(0, fontScale), outlineColor, text);
        drawList.AddText(font, fontSize, position, textColorU32, text);
    }


    /// <summary>
    /// Scans every member of every collection for each cell and returns at the first match, so the
    /// order of WatchCollections decides which colour wins.
    /// </summary>
    internal (bool hasCollection, string? borderColorHex) GetPlayerCollectionInfo(ulong cid)
    {
        foreach (var collection in _plugin.Config.WatchCollections)
        {
            //选择玩家列表的关注框颜色
            foreach (var member in collection.Members)
            {
                if (member.CID == cid)
                {
                    return (true, collection.BorderColorHex);
                }
            }
        }

        return (false, null);
    }

    /// <summary>
    /// Reads the first six hex digits after an optional '#' as RGB with full alpha, and ignores any
    /// further digits; e.g. "#FF8000" gives (1, about 0.5, 0). Input that is too short or not hex
    /// throws into the catch and falls back to the text colour.
    /// </summary>
    internal Vector4 ParseColor(string hexColor)
    {
        if (string.IsNullOrEmpty(hexColor))
            return ImGui.GetStyle().Colors[(int) ImGuiCol.Text];

        try
        {
            if (hexColor.StartsWith("#"))
                hexColor = hexColor[1..];

            var r = byte.Parse(hexColor[..2], System.Globalization.NumberStyles.HexNumber);
            var g = byte.Parse(hexColor[2..4], System.Globalization.NumberStyles.HexNumber);
            var b = byte.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

            return new Vector4(r / 255f, g / 255f, b / 255f, 1);
        }
        catch
        {
            return ImGui.GetStyle().Colors[(int) ImGuiCol.Text];
        }
    }

    /// <summary>
    /// Draws the job icon in the bottom-left corner; nothing is drawn for ClassJobId 0, when the
    /// option is off, or when the texture handle is zero.
    /// </summary>
    internal void DrawPlayerIcon(PlayerInfo player, ImDrawListPtr drawList, Vector2 pos, Vector2 size)
    {
        if (!_plugin.Config.ShowJobIcon)
            return;

        const float padding = 4f;
        var iconSize = 18f * _plugin.Config.IconScale;

        if (player.ClassJobId > 0)
        {
            try
            {
                // The icon id is 62100 plus the job id, so job 1 asks for icon 62101.
                var iconId = 62100 + player.ClassJobId;
                var jobIconTex = Service.TextureProvider.GetFromGameIcon(iconId);
                if (jobIconTex != null && jobIconTex.GetWrapOrEmpty().Handle != IntPtr.Zero)
                {
                    var iconPos = new Vector2(
                        pos.X + padding,
                        pos.Y + size.Y - iconSize - padding
                    );
                    drawList.AddImage(jobIconTex.GetWrapOrEmpty().Handle, iconPos, iconPos + new Vector2(iconSize), Vector2.Zero,
                                      Vector2.One,
                                      ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 1)));
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Draws the rank icon in the bottom-right corner; 战意0 draws nothing.
    /// </summary>
    internal void DrawBattleLevelIcon(PlayerInfo player, ImDrawListPtr drawList, Vector2 pos, Vector2 size)
    {
        if (!_plugin.Config.ShowBattleLevelIcon)
            return;

        const float padding = 4f;
        var iconSize = 18f * _plugin.Config.IconScale;

        if (player.战意等级 != 战意等级.战意0)
        {
            try
            {
                var iconId = player.战意等级 switch
                {
                    战意等级.战意1 => 61483,
                    战意等级.战意2 => 61484,
                    战意等级.战意3 => 61485,
                    战意等级.战意4 => 61486,
                    战意等级.战意5 => 61487,
                    _ => 0,
                };

                var battleLevelIcon = Service.TextureProvider.GetFromGameIcon((uint) iconId);
                if (battleLevelIcon != null && battleLevelIcon.GetWrapOrEmpty().Handle != IntPtr.Zero)
                {
                    var iconPos = new Vector2(
                        pos.X + size.X - iconSize - padding,
                        pos.Y + size.Y - iconSize - padding
                    );

                    drawList.AddImage(battleLevelIcon.GetWrapOrEmpty().Handle, iconPos, iconPos + new Vector2(iconSize),
                                      Vector2.Zero, Vector2.One,
                                      ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 1)));
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Draws the marker icon centred along the bottom edge, between the job and rank icons; markers
    /// missing from MarkerIconIds draw nothing.
    /// </summary>
    internal void DrawMarkerIcon(PlayerInfo player, ImDrawListPtr drawList, Vector2 pos, Vector2 size)
    {
        if (!player.CurrentMarker.HasValue)
            return;

        var marker = player.CurrentMarker.Value;
        if (!MarkerIconIds.TryGetValue(marker, out var iconId))
            return;

        const float padding = 4f;
        var iconSize = 18f * _plugin.Config.IconScale;

        // As with the other icons, any failure to load leaves the icon undrawn for this frame.
        try
        {
            var iconTex = Service.TextureProvider.GetFromGameIcon(iconId);
            if (iconTex != null && iconTex.GetWrapOrEmpty().Handle != IntPtr.Zero)
            {
                var iconPos = new Vector2(
                    pos.X + (size.X - iconSize) * 0.5f,
                    pos.Y + size.Y - iconSize - padding
                );

                drawList.AddImage(iconTex.GetWrapOrEmpty().Handle, iconPos, iconPos + new Vector2(iconSize), Vector2.Zero,
                                  Vector2.One,
                                  ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 1)));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Maps each marker to the game icon id that DrawMarkerIcon requests from the texture provider.
    /// </summary>
    private static readonly IReadOnlyDictionary<MarkerType, uint> MarkerIconIds = new Dictionary<MarkerType, uint>
    {
        [MarkerType.Attack1] = 61201,
        [MarkerType.Attack2] = 61202,
        [MarkerType.Attack3] = 61203,
        [MarkerType.Attack4] = 61204,
        [MarkerType.Attack5] = 61205,
        [MarkerType.Attack6] = 61206,
        [MarkerType.Attack7] = 61207,
        [MarkerType.Attack8] = 61208,
        [MarkerType.Bind1] = 61211,
        [MarkerType.Bind2] = 61212,
        [MarkerType.Bind3] = 61213,
        [MarkerType.Ignore1] = 61221,
        [MarkerType.Ignore2] = 61222,
        [MarkerType.Square] = 61231,
        [MarkerType.Circle] = 61232,
        [MarkerType.Cross] = 61233,
        [MarkerType.Triangle] = 61234
    };

}

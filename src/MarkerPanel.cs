/*
 * Shows one row per marker type, where the user can pick a player, clear that pick, and toggle a
 * clear mode; every edit is saved through the plugin config. At construction the persisted list is
 * normalized to exactly one entry per type, in table order, and each CID is held by at most one
 * entry. A by-type dictionary is then kept over that list and rebuilt only when a hash stamp
 * changes. While active, Tick first rebuilds the guard sets and then sends marks or clears through
 * MarkerService. IsTargetManaged and IsMarkerTypeBlocked expose those sets and return false
 * whenever the panel is inactive.
 */
using Dalamud.Bindings.ImGui;

namespace IxtaRel
{
    /// <summary>
    /// PVP 标记面板窗口
    /// </summary>
    public class MarkerPanel : Dalamud.Interface.Windowing.Window
    {
        /// <summary>
        /// Fixes both the set of marker types and the row order; NormalizeMarkerConfigs rebuilds
        /// the config list in exactly this order, and the third item is the label shown on each
        /// row.
        /// </summary>
        private static readonly List<(MarkerType Type, string Name, string DisplayName)> AllMarkers = new()
        {
            (MarkerType.Attack1, "Attack1", "攻击1"),
            (MarkerType.Attack2, "Attack2", "攻击2"),
            (MarkerType.Attack3, "Attack3", "攻击3"),
            (MarkerType.Attack4, "Attack4", "攻击4"),
            (MarkerType.Attack5, "Attack5", "攻击5"),
            (MarkerType.Attack6, "Attack6", "攻击6"),
            (MarkerType.Attack7, "Attack7", "攻击7"),
            (MarkerType.Attack8, "Attack8", "攻击8"),
            (MarkerType.Bind1, "Bind1", "锁链1"),
            (MarkerType.Bind2, "Bind2", "锁链2"),
            (MarkerType.Bind3, "Bind3", "锁链3"),
            (MarkerType.Ignore1, "Ignore1", "禁止1"),
            (MarkerType.Ignore2, "Ignore2", "禁止2"),
            (MarkerType.Square, "Square", "方块"),
            (MarkerType.Circle, "Circle", "圆圈"),
            (MarkerType.Cross, "Cross", "十字"),
            (MarkerType.Triangle, "Triangle", "三角"),
        };

        private readonly IxtaRel _plugin;
        private bool _initialized;
        /// <summary>
        /// Flipped only by the panel button and by ResetOnTerritoryChange; it is not persisted, and
        /// it gates Tick and both guard queries.
        /// </summary>
        private bool _isActive;
        // 受管 CID 集合：由配置中已选的目标重建
        private readonly HashSet<ulong> _managedCids = new();
        // 守卫槽集合：非清除+已填行或清除+未填行对应的图标
        private readonly HashSet<uint> _guardedSlots = new();

        // 按标记类型聚合 + O(1) 查找缓存；列表未变时不重建。
        private readonly Dictionary<MarkerType, 标记配置> _configByType = new(Enum.GetValues<MarkerType>().Length);
        /// <summary>
        /// Starts at -1 so that the first call normally finds a different stamp and fills the
        /// dictionary.
        /// </summary>
        private int _configByTypeStamp = -1;

        public MarkerPanel(IxtaRel plugin) : base("标记面板")
        {
            _plugin = plugin;

            RespectCloseHotkey = true;

            // With FirstUseEver, the configured size applies only when ImGui has no saved size for
            // this window.
            Size = new System.Numerics.Vector2(_plugin.Config.MarkerPanelWidth, _plugin.Config.MarkerPanelHeight);
            SizeCondition = ImGuiCond.FirstUseEver;

            // Runs here rather than on first Draw so that Tick has a filled dictionary even if the
            // window is never opened.
            InitializeMarkerConfigs();
        }

        private void InitializeMarkerConfigs()
        {
            if (_initialized)
                return;
            NormalizeMarkerConfigs();
            _initialized = true;
            RebuildConfigByTypeIfNeeded();
        }

        /// <summary>
        /// For duplicate types, a later entry wins unless it has no CID and the earlier one does:
        /// [Attack1 CID 5, Attack1 null] keeps the first, while [Attack1 null, Attack1 CID 7] keeps
        /// the second. Only duplicates set dirty, so filling missing types or reordering alone does
        /// not save here.
        /// </summary>
        private void NormalizeMarkerConfigs()
        {
            var list = _plugin.Config.MarkerConfigs;
            var seenTypes = new Dictionary<MarkerType, 标记配置>();
            var dirty = false;

            foreach (var cfg in list)
            {
                if (!seenTypes.TryGetValue(cfg.标记类型, out var existing))
                {
                    seenTypes[cfg.标记类型] = cfg;
                    continue;
                }

                dirty = true;
                if (cfg.玩家CID is null && existing.玩家CID is not null)
                {
                    continue;
                }

                seenTypes[cfg.标记类型] = cfg;
            }

            // The kept entries survive the clear because seenTypes still references them; types
            // absent from AllMarkers are dropped by this rebuild.
            list.Clear();
            foreach (var (type, _, _) in AllMarkers)
            {
                if (seenTypes.TryGetValue(type, out var cfg))
                {
                    list.Add(cfg);
                }
                else
                {
                    list.Add(new 标记配置 { 标记类型 = type, 玩家名称 = string.Empty });
                }
            }

            // A CID held by two types stays with the later one in table order: if Attack1 and
            // Bind1 both hold CID 9, Attack1 loses its pick.
            var seenCids = new Dictionary<ulong, 标记配置>();
            foreach (var cfg in list)
            {
                if (cfg.玩家CID is not { } cid)
                    continue;

                if (seenCids.TryGetValue(cid, out var existing))
                {
                    DropSelection(existing);
                    dirty = true;
                }

                seenCids[cid] = cfg;
            }

            if (dirty)
            {
                _plugin.SaveConfig();
            }
        }

        /// <summary>
        /// Unlike the row's clear button, this also resets 清除模式.
        /// </summary>
        private static void DropSelection(标记配置 c)
        {
            c.玩家CID = null;
            c.玩家名称 = string.Empty;
            c.服务器名称 = string.Empty;
            c.清除模式 = false;
        }

        /// <summary>
        /// The stamp folds the count and each element's hash with wrapping arithmetic. For two
        /// entries it is (2*397+h1)*397+h2, so added, removed, replaced or reordered entries
        /// trigger a rebuild. Field edits need no rebuild, because the dictionary holds the same
        /// objects as the list.
        /// </summary>
        private void RebuildConfigByTypeIfNeeded()
        {
            var list = _plugin.Config.MarkerConfigs;
            var stamp = list.Count;
            foreach (var c in list)
                stamp = unchecked(stamp * 397 + c.GetHashCode());

            if (stamp == _configByTypeStamp)
                return;

            _configByType.Clear();
            foreach (var c in list)
                _configByType[c.标记类型] = c;
            _configByTypeStamp = stamp;
        }

        public override void Draw()
        {
            InitializeMarkerConfigs();

            RebuildConfigByTypeIfNeeded();

            if (ImGui.Button(_isActive ? "停止" : "启用目标标记/清除目标标记", new System.Numerics.Vector2(-1, 30)))
            {
                // Stopping only halts Tick's work; markers already placed are left as they are.
                _isActive = !_isActive;
            }

            ImGui.Spacing();

            ImGui.BeginChild("MarkersList", new System.Numerics.Vector2(-1, -1), true);

            // Skips any type missing from the dictionary, though after normalization every type is
            // present.
            foreach (var (markerType, name, displayName) in AllMarkers)
            {
                if (_configByType.TryGetValue(markerType, out var config))
                {
                    DrawMarkerRow(config, displayName);
                }
            }

            ImGui.EndChild();
        }

        /// <summary>
        /// The label column has the same width on every row, the player name takes the leftover
        /// width, and the checkbox with its text is pinned to the right edge.
        /// </summary>
        private void DrawMarkerRow(标记配置 config, string displayName)
        {
            var style = ImGui.GetStyle();
            var rowStartX = ImGui.GetCursorPosX();
            var rowEndX = rowStartX + ImGui.GetContentRegionAvail().X;

            var labelW = GetMarkerLabelColumnWidth();
            var btn1W = GetAdaptiveButtonWidth("选择目标", 60f);
            var btn2W = GetAdaptiveButtonWidth("清除目标", 60f);
            var checkboxW = ImGui.GetFrameHeight();
            var clearTextW = ImGui.CalcTextSize("清除目标标记").X;
            var checkboxAndText = checkboxW + style.ItemInnerSpacing.X + clearTextW;

            ImGui.TextUnformatted(displayName);

            ImGui.SameLine();
            ImGui.SetCursorPosX(rowStartX + labelW);

            // The ## suffix keeps each row's button ID unique while the visible label stays the
            // same.
            if (ImGui.Button($"选择目标##select_{config.标记类型}", new System.Numerics.Vector2(btn1W, 0)))
            {
                // The pick arrives later through OnTargetSelected, not as a return value.
                _plugin.TargetSelectWindow.Show(config.标记类型, OnTargetSelected);
            }

            ImGui.SameLine();
            // This keeps 清除模式, so a row in clear mode becomes clear and unfilled and starts
            // guarding its icon.
            if (ImGui.Button($"清除目标##clear_target_{config.标记类型}", new System.Numerics.Vector2(btn2W, 0)))
            {
                config.玩家CID = null;
                config.玩家名称 = string.Empty;
                config.服务器名称 = string.Empty;
                _plugin.SaveConfig();
            }

            ImGui.SameLine();
            var nameStart = ImGui.GetCursorPosX();
            // Clamped to nameStart so that a narrow window never moves the checkbox left of the
            // name.
            var rightEdge = Math.Max(rowEndX - checkboxAndText, nameStart);
            var nameWidth = Math.Max(0f, rightEdge - nameStart - style.ItemSpacing.X);
            DrawClippedText(config.玩家名称, nameWidth);

            ImGui.SameLine(0, style.ItemSpacing.X);
            ImGui.SetCursorPosX(rightEdge);

            var clearMode = config.清除模式;
            if (ImGui.Checkbox($"##clear_{config.标记类型}", ref clearMode))
            {
                config.清除模式 = clearMode;
                _plugin.SaveConfig();
            }

            ImGui.SameLine(0, style.ItemInnerSpacing.X);
            ImGui.TextUnformatted("清除目标标记");

            ImGui.Spacing();
        }

        private float GetMarkerLabelColumnWidth()
        {
            var maxTextWidth = 0f;
            foreach (var (_, _, displayName) in AllMarkers)
            {
                var textWidth = ImGui.CalcTextSize(displayName).X;
                if (textWidth > maxTextWidth)
                    maxTextWidth = textWidth;
            }

            // The widest label plus two item spacings, so every row's buttons start at the same x.
            return maxTextWidth + ImGui.GetStyle().ItemSpacing.X * 2f;
        }

        private float GetAdaptiveButtonWidth(string label, float minWidth)
        {
            var style = ImGui.GetStyle();
            var textWidth = ImGui.CalcTextSize(label).X;
            // For example, text 40 wide with frame padding 4 gives 48, so the 60 minimum is used.
            return Math.Max(minWidth, textWidth + style.FramePadding.X * 2f);
        }

        private void DrawClippedText(string text, float width)
        {
            var lineHeight = ImGui.GetTextLineHeight();
            // A very narrow width still reserves one line of height so the row keeps its layout.
            if (width <= 1f)
            {
                ImGui.Dummy(new System.Numerics.Vector2(0f, lineHeight));
                return;
            }

            var clipped = ClipTextToWidth(text, width);
            var drawList = ImGui.GetWindowDrawList();
            var start = ImGui.GetCursorScreenPos();
            var color = ImGui.GetColorU32(ImGui.GetStyle().Colors[(int)ImGuiCol.Text]);
            // AddText does not move the layout cursor, so the Dummy below claims the space
            // instead.
            drawList.AddText(start, color, clipped);
            ImGui.Dummy(new System.Numerics.Vector2(width, lineHeight));
        }

        /// <summary>
        /// Removes one character at a time until text plus "..." fits, calling CalcTextSize on each
        /// try; it returns empty when not even the ellipsis fits.
        /// </summary>
        private string ClipTextToWidth(string text, float maxWidth)
        {
            if (string.IsNullOrEmpty(text) || ImGui.CalcTextSize(text).X <= maxWidth)
                return text;

            const string ellipsis = "...";
            var ellipsisWidth = ImGui.CalcTextSize(ellipsis).X;
            if (ellipsisWidth > maxWidth)
                return string.Empty;

            for (int length = text.Length - 1; length > 0; length--)
            {
                var candidate = text[..length] + ellipsis;
                if (ImGui.CalcTextSize(candidate).X <= maxWidth)
                    return candidate;
            }

            return string.Empty;
        }

        /// <summary>
        /// Assigning a player moves them away from any other type that held their CID, which keeps
        /// the one-type-per-CID rule; the other row keeps its 清除模式. A null player clears this row.
        /// </summary>
        private void OnTargetSelected(MarkerType markerType, PlayerInfo? player)
        {
            if (!_configByType.TryGetValue(markerType, out var currentConfig))
                return;

            if (player is not null)
            {
                标记配置? existingConfig = null;
                // Stops at the first match, since at most one other entry can hold this CID.
                foreach (var (existingType, cfg) in _configByType)
                {
                    if (existingType != markerType && cfg.玩家CID == player.CID)
                    {
                        existingConfig = cfg;
                        break;
                    }
                }

                if (existingConfig is not null)
                {
                    existingConfig.玩家CID = null;
                    existingConfig.玩家名称 = string.Empty;
                    existingConfig.服务器名称 = string.Empty;
                }

                currentConfig.玩家CID = player.CID;
                currentConfig.玩家名称 = player.Name;
                currentConfig.服务器名称 = player.ServerName;
            }
            else
            {
                currentConfig.玩家CID = null;
                currentConfig.玩家名称 = string.Empty;
                currentConfig.服务器名称 = string.Empty;
            }

            _plugin.SaveConfig();
        }

        /// <summary>
        /// 本面板处于非启用态时不做任何事；
        /// 否则重建守卫快照并下发标记。
        /// </summary>
        public void Tick()
        {
            if (!_isActive)
                return;
            RebuildGuardSnapshot();
            ApplyMarkers();
        }

        public bool IsActive => _isActive;

        /// <summary>判断某 CID 是否在本插件的受管列表里。</summary>
        public bool IsTargetManaged(ulong cid)
        {
            return _isActive && _managedCids.Contains(cid);
        }

        /// <summary>判断指定标记类型对应的游戏槽位是否被本插件守卫。</summary>
        public bool IsMarkerTypeBlocked(MarkerType type)
        {
            return _isActive && _guardedSlots.Contains(MarkerCommands.GetSlot(type));
        }

        /// <summary>
        /// 从当前配置重建两个守卫结构：
        ///   - _managedCids：受管的目标 CID
        ///   - _guardedSlots：受守卫的图标槽位
        /// 规则：
        ///   清除+未填  → 保护图标
        ///   清除+已填  → 保护目标
        ///   非清除+已填 → 保护图标和目标
        /// </summary>
        private void RebuildGuardSnapshot()
        {
            // The sets are rebuilt from scratch on every tick, so removed picks or mode changes
            // drop out at once.
            _managedCids.Clear();
            _guardedSlots.Clear();

            foreach (var config in _configByType.Values)
            {
                var slot = MarkerCommands.GetSlot(config.标记类型);
                if (config.清除模式)
                {
                    if (config.玩家CID is { } cid)
                        _managedCids.Add(cid);
                    else
                        _guardedSlots.Add(slot);          // 清除+未填：保护图标
                }
                else
                {
                    if (config.玩家CID is { } cid)
                    {
                        _managedCids.Add(cid);
                        _guardedSlots.Add(slot);
                    }
                    // 非清除+未填：无保护
                }
            }
        }

        /// <summary>
        /// For each row: clear mode with a player present removes all markers from that player;
        /// clear mode with no pick clears that marker type; normal mode with a player present marks
        /// them. A picked player missing from PlayersByCID is skipped and tried again on the next
        /// Tick.
        /// </summary>
        private void ApplyMarkers()
        {
            var playersByCID = _plugin.PlayerManager.PlayersByCID;

            foreach (var config in _configByType.Values)
            {
                if (config.清除模式)
                {
                    if (config.玩家CID is { } cid && playersByCID.TryGetValue(cid, out var player))
                    {
                        _plugin.MarkerService.ClearAllMarkersOnPlayer(player);
                    }
                    else if (config.玩家CID is null)
                    {
                        _plugin.MarkerService.ClearMarkerType(config.标记类型);
                    }
                }
                else
                {
                    if (config.玩家CID is { } cid && playersByCID.TryGetValue(cid, out var player))
                    {
                        _plugin.MarkerService.MarkPlayer(player, config.标记类型);
                    }
                }
            }
        }

        /// <summary>切换区域时：清空启用状态与配置。</summary>
        public void ResetOnTerritoryChange()
        {
            // The guard sets are emptied at once as well as deactivated, so no stale CID or slot
            // stays in them.
            _isActive = false;
            _managedCids.Clear();
            _guardedSlots.Clear();

            // Every pick and every clear-mode flag is wiped and saved, so the panel starts empty
            // in the new area.
            foreach (var config in _configByType.Values)
            {
                config.玩家CID = null;
                config.玩家名称 = string.Empty;
                config.服务器名称 = string.Empty;
                config.清除模式 = false;
            }
            _plugin.SaveConfig();
        }
    }
}

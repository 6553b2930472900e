/*
 * Holds the plugin's saved settings as a Dalamud IPluginConfiguration serialized with
 * Newtonsoft.Json, along with the small record types kept in its lists. Initialize repairs a
 * freshly loaded instance in a fixed order. It replaces null collections, clamps numeric ranges
 * and drops temporary lines. It then upgrades Version 1 window flags, reconciles the icon toggles
 * and normalizes the context-menu order. Last, it calls MigrateLegacyWatchList to turn WatchList
 * and WatchListColor into a first 关注列表. Only the removal of temporary lines raises
 * ConfigNeedsSaveAfterInit; the other repairs change in-memory values without flagging them.
 */
using System;
using Dalamud.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;

namespace IxtaRel
{
    [Serializable]
    public class 关注列表
    {
        /// <summary>
        /// Each new instance gets a distinct id: a new GUID in "N" format, which is 32 hex digits
        /// with no hyphens. A value read from JSON replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "新列表";
        /// <summary>
        /// A "#RRGGBB" string, the same form MigrateLegacyWatchList builds from the Vector4
        /// WatchListColor.
        /// </summary>
        public string BorderColorHex { get; set; } = "#FFFF00";
        public bool IsOpen { get; set; } = true;
        public List<关注成员> Members { get; set; } = new();
    }

    [Serializable]
    public class 关注成员
    {
        public ulong CID { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Read only by MigrateLegacyWatchList, which copies CID and Name into a 关注成员 and does not
    /// carry CustomColor over.
    /// </summary>
    [Serializable]
    [Obsolete("仅用于旧数据迁移，迁移完成后可删除")]
    public class 关注玩家
    {
        public ulong CID { get; set; }
        public string Name { get; set; } = string.Empty;
        public string CustomColor { get; set; } = "#FF0000";
    }

    [Serializable]
    public class 连线数据
    {
        public ulong TargetCID { get; set; }
        public string TargetName { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        /// <summary>
        /// Initialize removes every entry with this set, so temporary entries never outlive a load.
        /// </summary>
        public bool IsTemporary { get; set; }
    }

    [Serializable]
    public class 标记配置
    {
        public MarkerType 标记类型 { get; set; }
        /// <summary>
        /// Nullable, so a 标记配置 can exist without any CID.
        /// </summary>
        public ulong? 玩家CID { get; set; }
        public bool 清除模式 { get; set; }
        public string 玩家名称 { get; set; } = string.Empty;
        public string 服务器名称 { get; set; } = string.Empty;
    }

    [Serializable]
    public class PluginConfig : IPluginConfiguration
    {
        /// <summary>
        /// Required by IPluginConfiguration. New instances start at 2, so the Version &lt; 2
        /// upgrade in Initialize runs only for data saved with a lower number.
        /// </summary>
        public int Version { get; set; } = 2;

        public bool AutoOpenMainWindowOnPvp { get; set; } = true;
        public bool AutoOpenAllPlayersWindowOnPvp { get; set; } = true;
        public bool AutoOpenMarkerPanelOnPvp { get; set; } = true;

        public float DotSize { get; set; } = 3.0f;
        public float DotOpacity { get; set; } = 1.0f;
        public bool ShowEnemyDots { get; set; } = true;
        public bool ShowFriendlyDots { get; set; } = false;
        public bool FriendlyDotsUseSelfColor { get; set; } = true;
        public bool ShowSelfDot { get; set; } = true;
        public Vector4 SelfDotColor { get; set; } = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);

        public bool Show3DLines { get; set; } = true;
        public bool Show3DJobIcons { get; set; } = true;
        public HashSet<uint> Enabled3DJobIds { get; set; } = new HashSet<uint> { 38 };
        public float JobIcon3DSize { get; set; } = 30.0f;
        public float JobIcon3DOffset { get; set; } = 20.0f;
        /// <summary>
        /// Initialize accepts only 1, 2 or 3 here and resets any other stored value to 2.
        /// </summary>
        public int JobIcon3DStyle { get; set; } = 3;
        public bool Show3DJobIconsFriendly { get; set; } = false;
        public bool Show3DJobIconsEnemy { get; set; } = true;

        public float MapDotSize { get; set; } = 5.0f;
        public float MapDotOpacity { get; set; } = 1.0f;
        public bool ShowEnemyMapDots { get; set; } = true;
        public bool ShowFriendlyMapDots { get; set; } = false;
        public bool ShowSelfMapDot { get; set; } = true;
        public bool MapUseArrowInsteadOfDot { get; set; } = true;

        public float MapLineOpacity { get; set; } = 0.6f;
        public float MapLineThickness { get; set; } = 2.0f;
        public bool ShowMapLines { get; set; } = false;
        /// <summary>
        /// Colours are written as byte values over 255, so every component lies between 0 and 1.
        /// Here green is 1.0, red is 0 and blue is about 0.443.
        /// </summary>
        public Vector4 MapLineColor { get; set; } = new Vector4(0/255f, 255/255f, 113/255f, 1.0f);
        public Vector4 EnemyMapLineColor { get; set; } = new Vector4(255/255f, 0/255f, 113/255f, 1.0f);

        /// <summary>
        /// WatchList and WatchListColor have no initializer, so they are null unless the loaded
        /// JSON holds them. MigrateLegacyWatchList reads both and then sets both to null.
        /// </summary>
        [Obsolete("仅用于旧数据迁移，迁移完成后可删除")]
        public List<关注玩家> WatchList { get; set; }
        [Obsolete("仅用于旧数据迁移，迁移完成后可删除")]
        public Vector4? WatchListColor { get; set; }

        public float LineThickness { get; set; } = 2.0f;
        public float LineOpacity { get; set; } = 0.6f;
        public Vector4 LineColor { get; set; } = new Vector4(0/255f, 255/255f, 113/255f, 1.0f);
        public Vector4 EnemyLineColor { get; set; } = new Vector4(255/255f, 0/255f, 113/255f, 1.0f);
        public Vector4 MaelstromColor { get; set; } = new Vector4(1.0f, 0.2f, 0.2f, 1.0f);
        public Vector4 TwinAdderColor { get; set; } = new Vector4(1.0f, 1.0f, 0.0f, 1.0f);
        public Vector4 ImmortalFlamesColor { get; set; } = new Vector4(0.2f, 0.6f, 1.0f, 1.0f);

        public float GridCellWidth { get; set; } = 90f;
        public float GridCellHeight { get; set; } = 50f;
        public int GridColumns { get; set; } = 8;
        public bool EnableLeftClickSelect { get; set; } = true;
        public bool ShowPreviewButtonInAllPlayersWindowTitleBar { get; set; } = true;
        public bool ShowRefreshButtonInAllPlayersWindowTitleBar { get; set; } = true;
        public bool Show3DJobButtonInAllPlayersWindowTitleBar { get; set; } = true;
        public bool EnableOnAllMaps { get; set; }
        public bool SaveWindowStates { get; set; } = false;

        public float WatchMemberBorderThickness { get; set; } = 2.0f;
        public float PlayerAutoCleanupIntervalMinutes { get; set; } = 3.0f;

        public float MainWindowButtonHeight { get; set; } = 30.0f;
        public bool ShowMarkerIcon { get; set; } = true;

        public bool AutoMarkerSkillPriority { get; set; } = false;
        public bool SavedMarkerIconBeforeAuto { get; set; } = false;

        public bool ShowSettingsButtonInMainWindowTitleBar { get; set; } = true;
        public bool ShowLockButtonInMainWindowTitleBar { get; set; } = true;
        public bool AllowMainWindowMoveAndResize { get; set; } = true;

        /// <summary>
        /// Initialize copies AllowMainWindowMoveAndResize into this flag and AllowMainWindowResize
        /// on every load. For a Version &lt; 2 config it first combines the two with OR.
        /// </summary>
        [Obsolete("仅用于旧数据迁移，迁移完成后可删除")]
        public bool AllowMainWindowMovement { get; set; } = true;
        [Obsolete("仅用于旧数据迁移，迁移完成后可删除")]
        public bool AllowMainWindowResize { get; set; } = true;

        public float MainWindowWidth { get; set; } = 250.0f;
        public float MainWindowHeight { get; set; } = 150.0f;
        public float SettingsWindowWidth { get; set; } = 430.0f;
        public float SettingsWindowHeight { get; set; } = 450.0f;
        public float WatchListWindowWidth { get; set; } = 300.0f;
        public float WatchListWindowHeight { get; set; } = 200.0f;
        public float LineListWindowWidth { get; set; } = 300.0f;
        public float LineListWindowHeight { get; set; } = 200.0f;
        public float MarkerPanelWidth { get; set; } = 400.0f;
        public float MarkerPanelHeight { get; set; } = 600.0f;

        public bool ShowWatchListInMain { get; set; } = true;
        public bool ShowLineListInMain { get; set; } = true;

        public bool AutoResetLineListOnTerritoryChange { get; set; } = false;
        public bool AutoResetMarkerPanelOnTerritoryChange { get; set; } = true;

        /// <summary>
        /// A null in the saved JSON overrides these initializers; Initialize swaps any such null
        /// for an empty collection.
        /// </summary>
        public List<关注列表> WatchCollections { get; set; } = new List<关注列表>();
        public List<连线数据> Lines { get; set; } = new List<连线数据>();
        public List<标记配置> MarkerConfigs { get; set; } = new List<标记配置>();

        public float IconScale { get; set; } = 1.38f;
        public float FontScale { get; set; } = 1.0f;

        public bool ShowLinePrefixInAllPlayersWindow { get; set; } = true;
        public bool ShowLineBgHintInAllPlayersWindow { get; set; } = true;
        public float LineBgHintAlpha { get; set; } = 0.3f;

        public bool EnableNearbyDisplay { get; set; } = true;
        public float OutOfRangeAlpha { get; set; } = 0.3f;

        public string LinePermanentPrefixSymbol { get; set; } = "◆";
        public string LineTempPrefixSymbol { get; set; } = "◇";

        public bool ShowJobIcon { get; set; } = true;
        public bool ShowSkillIcon { get; set; } = true;
        public bool ShowBattleLevelIcon { get; set; } = true;

        public bool SavedSkillIconBeforeAuto { get; set; } = true;

        /// <summary>
        /// Initialize rewrites this list so it holds exactly these nine keys, each once, keeping
        /// any saved order of known keys.
        /// </summary>
        public List<string> ContextMenuItemsOrder { get; set; } = new List<string>
        {
            "Inspect", "AdventurerPlate", "NameHistory", "ServerTransfer", "AddLine", "AddTempLine",
            "QuickMark", "WaymarkTrack", "AddWatch"
        };
        public bool ShowInspectMenuItem { get; set; } = true;
        public bool ShowAdventurerPlateMenuItem { get; set; } = true;
        public bool ShowCopyNameMenuItem { get; set; } = true;
        public bool CopyServerName { get; set; } = true;
        public bool ShowNameHistoryMenuItem { get; set; } = true;
        public bool ShowServerTransferMenuItem { get; set; } = true;
        public bool ShowAddLineMenuItem { get; set; } = true;
        public bool ShowAddTempLineMenuItem { get; set; } = true;
        public bool ShowAddWatchMenuItem { get; set; } = true;
        public bool ShowWaymarkTrackMenuItem { get; set; } = true;
        public bool ShowQuickMarkMenuItem { get; set; } = true;

        public bool WaymarkTrackUseLocalMarker { get; set; } = true;
        public Vector4 WaymarkTrackOverlayColor { get; set; } = new Vector4(1.0f, 1.0f, 0.4f, 0.25f);
        public float WaymarkTrackIntervalSeconds { get; set; } = 1.0f;
        public bool AutoConfirmYesNo { get; set; } = true;

        public bool ShowPlayerNameInTargetInfo { get; set; } = true;
        public bool ShowPlayerNameInFocusTargetInfo { get; set; } = true;

        public bool RequireCtrlToDeleteWatchMember { get; set; } = true;

        public bool MainWindowIsOpen { get; set; } = true;
        public bool AllPlayersWindowIsOpen { get; set; } = true;
        public bool MarkerPanelIsOpen { get; set; } = false;
        public bool TargetSelectWindowIsOpen { get; set; } = false;
        public bool SettingsWindowIsOpen { get; set; } = false;
        public bool LineListWindowIsOpen { get; set; } = false;
        public bool WatchListWindowIsOpen { get; set; } = false;

        /// <summary>
        /// JsonIgnore keeps this flag out of the saved file, so it is false on every fresh
        /// instance. Only Initialize sets it, and only after dropping temporary lines.
        /// </summary>
        [JsonIgnore]
        public bool ConfigNeedsSaveAfterInit { get; private set; }

        /// <summary>
        /// Null repair comes first because the line filter, the menu normalization and the
        /// migration all dereference collections. The watch-list migration runs last, after
        /// WatchCollections is known to be non-null.
        /// </summary>
        public void Initialize()
        {
            if (WatchCollections == null)
            {
                WatchCollections = new List<关注列表>();
            }

            if (Lines == null)
            {
                Lines = new List<连线数据>();
            }

            if (MarkerConfigs == null)
            {
                MarkerConfigs = new List<标记配置>();
            }

            // A null set is replaced by an empty one, not by the initializer's default contents.
            if (Enabled3DJobIds == null)
            {
                Enabled3DJobIds = new HashSet<uint>();
            }

            // Out-of-range values snap to the nearest bound; for example, a stored size of 500
            // becomes 200 and an offset of -150 becomes -100.
            JobIcon3DSize = Math.Clamp(JobIcon3DSize, 1.0f, 200.0f);
            JobIcon3DOffset = Math.Clamp(JobIcon3DOffset, -100.0f, 200.0f);
            if (JobIcon3DStyle is not (1 or 2 or 3))
            {
                JobIcon3DStyle = 2;
            }

            // All three share the range 0.5 to 10, so a stored 0 becomes 0.5 and 25 becomes 10.
            WatchMemberBorderThickness = Math.Clamp(WatchMemberBorderThickness, 0.5f, 10.0f);
            PlayerAutoCleanupIntervalMinutes = Math.Clamp(PlayerAutoCleanupIntervalMinutes, 0.5f, 10.0f);
            WaymarkTrackIntervalSeconds = Math.Clamp(WaymarkTrackIntervalSeconds, 0.5f, 10.0f);

            // Example: three saved lines, one of them temporary, leave two permanent lines and set
            // the save flag.
            if (Lines.Count > 0)
            {
                var sanitizedLines = new List<连线数据>(Lines.Count);
                bool hadTemporary = false;
                foreach (var l in Lines)
                {
                    if (l.IsTemporary)
                    {
                        hadTemporary = true;
                        continue;
                    }

                    sanitizedLines.Add(l);
                }

                // The list is replaced only when something was dropped. A config without temporary
                // lines keeps its original list instance and does not ask for a save.
                if (hadTemporary)
                {
                    Lines = sanitizedLines;
                    ConfigNeedsSaveAfterInit = true;
                }
            }

            if (Version < 2)
            {
                // Either old flag being true enables the merged one; movement false with resize
                // true gives true.
                AllowMainWindowMoveAndResize = AllowMainWindowMovement || AllowMainWindowResize;
                Version = 2;
            }

            // Mirroring the merged flag back keeps the two legacy properties consistent with it
            // whenever the config is written out.
            AllowMainWindowMovement = AllowMainWindowMoveAndResize;
            AllowMainWindowResize = AllowMainWindowMoveAndResize;

            // Auto priority forces both icons on. Without it, skill and marker icons are never
            // both on after Initialize, because the marker icon is turned off when both are set.
            if (AutoMarkerSkillPriority)
            {
                ShowSkillIcon = true;
                ShowMarkerIcon = true;
            }
            else if (ShowSkillIcon && ShowMarkerIcon)
            {
                ShowMarkerIcon = false;
            }

            var expectedDefaultOrder = new[] { "Inspect", "AdventurerPlate", "NameHistory",
                "ServerTransfer", "AddLine", "AddTempLine", "QuickMark", "WaymarkTrack",
                "AddWatch" };
            var normalizedContextMenuOrder = new List<string>();
            // First pass keeps only known keys, in their saved order, and skips duplicates and
            // unknown strings.
            foreach (var key in ContextMenuItemsOrder)
            {
                if (expectedDefaultOrder.Contains(key) && !normalizedContextMenuOrder.Contains(key))
                {
                    normalizedContextMenuOrder.Add(key);
                }
            }

            // Second pass appends any missing keys in default order. For example, a saved
            // ["AddWatch","Foo","Inspect","AddWatch"] becomes AddWatch, Inspect, then the other
            // seven keys in the order of expectedDefaultOrder.
            foreach (var key in expectedDefaultOrder)
            {
                if (!normalizedContextMenuOrder.Contains(key))
                {
                    normalizedContextMenuOrder.Add(key);
                }
            }
            ContextMenuItemsOrder = normalizedContextMenuOrder;

            // Both sequences below contain all nine keys exactly once, so the normalization above
            // leaves them unchanged and they can be matched exactly here.
            var previousDefaultOrder = new List<string>
            {
                "Inspect", "AdventurerPlate", "NameHistory",
                "ServerTransfer", "AddLine", "AddTempLine",
                "AddWatch", "QuickMark", "WaymarkTrack"
            };
            var previousDefaultOrderV2 = new List<string>
            {
                "Inspect", "AdventurerPlate", "NameHistory",
                "ServerTransfer", "AddLine", "AddTempLine",
                "WaymarkTrack", "AddWatch", "QuickMark"
            };
            // Only an exact match of the whole order is replaced with expectedDefaultOrder; any
            // other arrangement, even one differing by a single swap, is kept.
            if (ContextMenuItemsOrder.SequenceEqual(previousDefaultOrder) ||
                ContextMenuItemsOrder.SequenceEqual(previousDefaultOrderV2))
            {
                ContextMenuItemsOrder = new List<string>(expectedDefaultOrder);
            }

            MigrateLegacyWatchList();
        }

        /// <summary>
        /// A shallow copy that holds the given lines, so a save can leave lines out of the file
        /// without replacing Lines on the config that the plugin keeps using.
        /// </summary>
        internal PluginConfig WithLines(List<连线数据> lines)
        {
            var copy = (PluginConfig)MemberwiseClone();
            copy.Lines = lines;
            return copy;
        }

        private void MigrateLegacyWatchList()
        {
            // Runs only when there are no collections. Any config that arrives here with an empty
            // WatchCollections, including one where every list was removed, leaves with one new
            // default collection.
            if (WatchCollections.Count > 0)
            {
                return;
            }

#pragma warning disable CS0618
            var legacyColor = "#FFFF00";
            if (WatchListColor.HasValue)
            {
                // Each component is scaled by 255, truncated and printed as two hex digits, and
                // alpha is dropped. For example, X=1, Y=0.5, Z=0 gives 255, 127 and 0, which
                // becomes "#FF7F00".
                legacyColor = $"#{(int)(WatchListColor.Value.X * 255):X2}{(int)(WatchListColor.Value.Y * 255):X2}{(int)(WatchListColor.Value.Z * 255):X2}";
            }

            var defaultCollection = new 关注列表
            {
                Name = "默认列表",
                BorderColorHex = legacyColor,
                Members = new List<关注成员>()
            };

            // Migrated members get CID and Name only; ServerName keeps its empty default.
            if (WatchList != null && WatchList.Count > 0)
            {
                foreach (var oldMember in WatchList)
                {
                    defaultCollection.Members.Add(new 关注成员
                    {
                        CID = oldMember.CID,
                        Name = oldMember.Name
                    });
                }
            }

            // Both legacy properties are nulled after copying. A later save therefore writes them
            // as null, and the next load finds WatchCollections non-empty and returns early.
            WatchCollections.Add(defaultCollection);
            WatchList = null;
            WatchListColor = null;
#pragma warning restore CS0618
        }
    }
}

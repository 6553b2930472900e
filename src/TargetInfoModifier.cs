/*
 * Adds the targeted player's name to the name text in the target and focus target windows, but
 * only inside a fixed set of territories. The constructor registers three PreUpdate listeners.
 * Each one finds a text node at a fixed index in its window, reads the text and passes it to
 * TryAppendPlayerName together with the current target or focus target. That method rewrites the
 * text only when the target is a player, the name is not already at the end, and the text in
 * brackets equals the male or female name of the target's class job row. Those job names are read
 * from the data sheet once and kept in a static cache. Dispose removes the listeners and empties
 * the cache.
 */
using System;
using System.Collections.Generic;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Memory;
using FFXIVClientStructs.FFXIV.Component.GUI;
using OmenTools;
using OmenTools.Interop.Game.Lumina;
using Lumina.Excel.Sheets;

namespace IxtaRel;

/// <summary>
/// 目标信息修改器
/// </summary>
public class TargetInfoModifier : IDisposable
{
    /// <summary>
    /// Shortest node list the main and focus windows must have before TryGetTargetNameNode indexes
    /// into it; it covers both index 8 and index 10.
    /// </summary>
    private const int MinTargetInfoNodeCount = 13;
    private const int MainTargetNameNodeIndex = 8;
    private const int FocusTargetNameNodeIndex = 10;
    /// <summary>
    /// Name text node in the _TargetInfo window; OnTargetInfoPreUpdate checks for its own minimum
    /// of 40 nodes instead of MinTargetInfoNodeCount.
    /// </summary>
    private const int MergedTargetNameNodeIndex = 39;

    private readonly IxtaRel _plugin;

    /// <summary>允许启用的地图ID</summary>
    internal static readonly HashSet<uint> EnabledTerritoryIds = [431, 554, 729, 791, 888, 1273, 1313];

    /// <summary>职业名称缓存</summary>
    private static readonly Dictionary<uint, (string Name, string NameFemale)> JobNameCache = [];

    /// <summary>
    /// 构造函数
    /// </summary>
    public TargetInfoModifier(IxtaRel plugin)
    {
        _plugin = plugin;

        // PreUpdate runs before the window's own update on every frame, so the text is checked and
        // edited again each frame; Dispose must unregister these same three handlers.
        DService.Instance().AddonLifecycle.RegisterListener(AddonEvent.PreUpdate, "_TargetInfo", OnTargetInfoPreUpdate);
        DService.Instance().AddonLifecycle.RegisterListener(AddonEvent.PreUpdate, "_TargetInfoMainTarget", OnTargetInfoMainTargetPreUpdate);
        DService.Instance().AddonLifecycle.RegisterListener(AddonEvent.PreUpdate, "_FocusTargetInfo", OnFocusTargetPreUpdate);
    }

    /// <summary>
    /// 更新 _TargetInfo 插件窗口
    /// </summary>
    private unsafe void OnTargetInfoPreUpdate(AddonEvent type, AddonArgs args)
    {
        if (!_plugin.Config.ShowPlayerNameInTargetInfo || !IsEnabledTerritory())
            return;

        var addon = (AtkUnitBase*)args.Addon.Address;

        if (addon == null || !addon->IsVisible)
            return;

        var uldManager = addon->UldManager;
        // Index 39 needs at least 40 entries, so any shorter list is skipped rather than read out
        // of range.
        if (uldManager.NodeListCount < MergedTargetNameNodeIndex + 1)
            return;

        var mergedNameNode = (AtkResNode*)uldManager.NodeList[MergedTargetNameNodeIndex];
        if (mergedNameNode == null)
            return;

        var mergedNameTextNode = mergedNameNode->GetAsAtkTextNode();
        if (mergedNameTextNode == null)
            return;

        var displayedText = MemoryHelper.ReadStringNullTerminated((nint)mergedNameTextNode->GetText().Value);
        if (string.IsNullOrWhiteSpace(displayedText))
            return;

        // The merged window shows the hard target, not the focus target, so it uses the same
        // target as the main target window.
        TryAppendPlayerName(mergedNameTextNode, displayedText, Service.TargetManager.Target);
    }

    /// <summary>
    /// 更新 _TargetInfoMainTarget 插件窗口
    /// </summary>
    private unsafe void OnTargetInfoMainTargetPreUpdate(AddonEvent type, AddonArgs args)
    {
        if (!_plugin.Config.ShowPlayerNameInTargetInfo || !IsEnabledTerritory())
            return;

        if (!TryGetTargetNameNode(args, MainTargetNameNodeIndex, out var targetNameNode, out var displayedText))
            return;

        TryAppendPlayerName(targetNameNode, displayedText, Service.TargetManager.Target);
    }

    /// <summary>
    /// 更新 _FocusTargetInfo 插件窗口
    /// </summary>
    private unsafe void OnFocusTargetPreUpdate(AddonEvent type, AddonArgs args)
    {
        if (!_plugin.Config.ShowPlayerNameInFocusTargetInfo || !IsEnabledTerritory())
            return;

        if (!TryGetTargetNameNode(args, FocusTargetNameNodeIndex, out var targetNameNode, out var displayedText))
            return;

        TryAppendPlayerName(targetNameNode, displayedText, Service.TargetManager.FocusTarget);
    }

    /// <summary>
    /// 获取目标信息节点
    /// </summary>
    private static unsafe bool TryGetTargetNameNode(AddonArgs args, int nameNodeIndex, out AtkTextNode* targetNameNode, out string displayedText)
    {
        targetNameNode = null;
        displayedText = string.Empty;

        var addon = (AtkUnitBase*)args.Addon.Address;

        if (addon == null || !addon->IsVisible)
            return false;

        var uldManager = addon->UldManager;
        if (uldManager.NodeListCount < MinTargetInfoNodeCount)
            return false;

        var nameNode = (AtkResNode*)uldManager.NodeList[nameNodeIndex];
        if (nameNode == null)
            return false;

        targetNameNode = nameNode->GetAsAtkTextNode();
        if (targetNameNode == null)
            return false;

        displayedText = MemoryHelper.ReadStringNullTerminated((nint)targetNameNode->GetText().Value);
        if (string.IsNullOrWhiteSpace(displayedText))
            return false;

        return true;
    }

    /// <summary>
    /// 尝试附加玩家信息到目标详情
    /// </summary>
    private static unsafe void TryAppendPlayerName(AtkTextNode* targetNameNode, string displayedText, IGameObject? target)
    {
        // Only player characters are changed; a null target, an NPC or any other object kind
        // leaves the text as the game set it.
        if (target == null || target.ObjectKind != ObjectKind.Player)
            return;

        var playerName = target.Name.TextValue;
        if (string.IsNullOrWhiteSpace(playerName))
            return;

        // Since the handlers run every frame, text that already ends with a space and the name
        // counts as done; this stops the name from being added twice.
        if (displayedText.EndsWith($" {playerName}", StringComparison.Ordinal))
            return;

        var classJobId = GetClassJobId(target);

        // GetClassJobId returns 0 when the object is not found, is not a character, has an invalid
        // job or throws, so 0 means no job to compare against.
        if (classJobId == 0)
            return;

        if (!TryExtractBracketedText(displayedText, out var jobText))
            return;

        if (!IsClassJobName(classJobId, jobText))
            return;

        // Appends a space and the name, e.g. "Name [Job]" becomes "Name [Job] Player".
        targetNameNode->SetText($"{displayedText} {playerName}");
    }

    /// <summary>
    /// 获取玩家职业ID
    /// </summary>
    private static uint GetClassJobId(IGameObject target)
    {
        try
        {
            // The object is looked up again by its id in the OmenTools object table, because the
            // ClassJob reference is read from that table's character type.
            if (DService.Instance().ObjectTable.SearchByID(target.GameObjectId) is OmenTools.Dalamud.Services.Game.Object.Abstractions.ObjectKinds.ICharacter character)
            {
                if (character.ClassJob.IsValid)
                    return character.ClassJob.RowId;
            }
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// 提取玩家职业名称
    /// </summary>
    private static bool TryExtractBracketedText(string text, out string result)
    {
        result = string.Empty;

        var openBracket = text.IndexOf('[');
        // Both indexes are first occurrences. For "Name [Job]", openBracket is 5 and closeBracket
        // is 9, so the substring starts at 6 with length 3 and gives "Job". A ']' before the '['
        // returns false.
        var closeBracket = text.IndexOf(']');
        if (openBracket < 0 || closeBracket < 0 || closeBracket <= openBracket)
            return false;

        result = text.Substring(openBracket + 1, closeBracket - openBracket - 1);
        return true;
    }

    /// <summary>
    /// 比较提取的玩家职业名称
    /// </summary>
    private static bool IsClassJobName(uint classJobId, string bracketedText)
    {
        try
        {
            if (!JobNameCache.TryGetValue(classJobId, out var jobName))
            {
                // A failed row lookup is not cached, so the sheet is asked again on the next call
                // for that id.
                if (LuminaGetter.TryGetRow<ClassJob>(classJobId, out var job))
                {
                    jobName = (job.Name.ToString(), job.NameFemale.ToString());
                    JobNameCache[classJobId] = jobName;
                }
                else
                {
                    return false;
                }
            }

            // The comparison is ordinal and exact, so case or spacing differences fail, and an
            // empty NameFemale only matches empty bracket text.
            if (bracketedText.Equals(jobName.Name, StringComparison.Ordinal) || bracketedText.Equals(jobName.NameFemale, StringComparison.Ordinal))
                return true;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// 是否为指定区域
    /// </summary>
    private static bool IsEnabledTerritory() => EnabledTerritoryIds.Contains(Service.ClientState.TerritoryType);

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        DService.Instance().AddonLifecycle.UnregisterListener(OnTargetInfoPreUpdate);
        DService.Instance().AddonLifecycle.UnregisterListener(OnTargetInfoMainTargetPreUpdate);
        DService.Instance().AddonLifecycle.UnregisterListener(OnFocusTargetPreUpdate);
        // Because the cache is static, clearing it here also empties it for any other instance.
        JobNameCache.Clear();
    }
}

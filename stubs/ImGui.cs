/*
 * Stand-in for Dalamud.Bindings.ImGui, the Dear ImGui bindings. Nothing is rendered. Each frame
 * keeps what was drawn in ImGui.Frame: the windows begun, the texts, the widgets by their ID path
 * (window, pushed IDs and label) with their rectangles, and the draw-list primitives with their
 * points and colours. A caller queues left or right clicks on a widget by its label or the end of
 * its ID path, typed values for input widgets, window closes and held keys; they take effect in
 * the next frame, and buttons, checkboxes, selectables, menu items, menus, popups, tabs and
 * headers then answer as Dear ImGui does. Layout is a plain cursor, and text is 7 pixels a
 * character (13 for wide characters) and 13 high.
 */
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

public enum ImGuiCol { Text, TextDisabled, WindowBg, ChildBg, Border, FrameBg, Button, ButtonHovered, ButtonActive, Header, HeaderHovered, HeaderActive, Separator, COUNT }

[Flags]
public enum ImGuiWindowFlags { None = 0, NoTitleBar = 1, NoResize = 2, NoMove = 4, NoScrollbar = 8, NoCollapse = 32, AlwaysAutoResize = 64 }

public enum ImGuiCond { None = 0, Always = 1, Once = 2, FirstUseEver = 4, Appearing = 8 }

[Flags]
public enum ImDrawFlags { None = 0 }

[Flags]
public enum ImGuiColorEditFlags { None = 0, NoInputs = 32, NoAlpha = 2 }

[Flags]
public enum ImGuiSelectableFlags { None = 0, DontClosePopups = 1 }

public enum ImGuiMouseButton { Left, Right, Middle }

public enum ImGuiKey { None, LeftCtrl, RightCtrl, LeftShift, RightShift, Escape }

public sealed class ImGuiStylePtr
{
    public Vector2 WindowPadding = new(8, 8);
    public Vector2 FramePadding = new(4, 3);
    public Vector2 ItemSpacing = new(8, 4);
    public Vector2 ItemInnerSpacing = new(4, 4);
    public Vector4[] Colors = Enumerable.Range(0, (int)ImGuiCol.COUNT).Select(_ => new Vector4(1, 1, 1, 1)).ToArray();
}

public sealed class ImGuiIOPtr
{
    public bool KeyCtrl => ImGui.HeldKeys.Contains(ImGuiKey.LeftCtrl) || ImGui.HeldKeys.Contains(ImGuiKey.RightCtrl);
    public Vector2 DisplaySize = new(1920, 1080);
}

public sealed class ImFontPtr
{
}

/// <summary>One draw-list primitive: its list (a window name or "foreground"), kind, points, colour, size (thickness, radius or font size), text and texture.</summary>
public sealed record DrawCommand(string List, string Kind, Vector2[] Points, uint Color, float Size = 1, string? Text = null, nint Texture = 0);

/// <summary>One widget: its ID path, visible label, kind, rectangle and, for checks, its state.</summary>
public sealed record ImGuiItem(string Path, string Label, string Kind, Vector2 Min, Vector2 Max, bool? Checked = null);

/// <summary>What one frame drew.</summary>
public sealed class ImGuiFrame
{
    public List<string> Windows { get; } = new();
    public List<string> Texts { get; } = new();
    public List<ImGuiItem> Items { get; } = new();
    public List<DrawCommand> Draws { get; } = new();

    public ImGuiItem? Item(string target) => Items.LastOrDefault(i => ImGui.Matches(i.Path, target));
}

public sealed class ImDrawListPtr
{
    private readonly string _name;

    internal ImDrawListPtr(string name) => _name = name;

    private void Add(string kind, uint col, float size, string? text, nint texture, params Vector2[] points) =>
        ImGui.Frame.Draws.Add(new DrawCommand(_name, kind, points, col, size, text, texture));

    public void AddText(Vector2 pos, uint col, string text)
    {
        Add("Text", col, ImGui.GetFontSize(), text, 0, pos);
        ImGui.Frame.Texts.Add(text);
    }

    public void AddText(ImFontPtr font, float fontSize, Vector2 pos, uint col, string text)
    {
        Add("Text", col, fontSize, text, 0, pos);
        ImGui.Frame.Texts.Add(text);
    }

    public void AddLine(Vector2 p1, Vector2 p2, uint col, float thickness = 1) => Add("Line", col, thickness, null, 0, p1, p2);
    public void AddRect(Vector2 min, Vector2 max, uint col, float rounding = 0, ImDrawFlags flags = ImDrawFlags.None, float thickness = 1) => Add("Rect", col, thickness, null, 0, min, max);
    public void AddRectFilled(Vector2 min, Vector2 max, uint col, float rounding = 0, ImDrawFlags flags = ImDrawFlags.None) => Add("RectFilled", col, 0, null, 0, min, max);
    public void AddCircleFilled(Vector2 center, float radius, uint col, int segments = 0) => Add("CircleFilled", col, radius, null, 0, center);
    public void AddTriangleFilled(Vector2 p1, Vector2 p2, Vector2 p3, uint col) => Add("TriangleFilled", col, 0, null, 0, p1, p2, p3);
    public void AddImage(nint texture, Vector2 min, Vector2 max, Vector2 uv0, Vector2 uv1, uint col) => Add("Image", col, 0, null, texture, min, max);
}

public static class ImGui
{
    private sealed class WindowState
    {
        public Vector2 Pos;
        public Vector2 Size = new(400, 300);
    }

    private static readonly List<(string Target, ImGuiMouseButton Button)> QueuedClicks = new();
    private static readonly List<(string Target, ImGuiMouseButton Button)> Clicks = new();
    private static readonly Dictionary<string, object> QueuedInputs = new();
    private static readonly Dictionary<string, object> Inputs = new();
    private static readonly HashSet<string> QueuedCloses = new();
    private static readonly HashSet<string> Closes = new();
    private static readonly Dictionary<string, WindowState> WindowStates = new();
    private static readonly HashSet<string> OpenPopups = new();
    private static readonly HashSet<string> SubmittedPopups = new();
    private static readonly HashSet<string> OpenMenus = new();
    private static readonly Dictionary<string, string> SelectedTabs = new();
    private static readonly Dictionary<string, bool> TreeOpen = new();
    private static readonly List<string> IdStack = new();
    private static readonly Stack<int> IdMarks = new();
    private static readonly Stack<string> PopupStack = new();
    private static readonly Stack<(ImGuiCol, Vector4)> ColorStack = new();
    private static readonly ImGuiStylePtr Style = new();
    private static readonly ImGuiIOPtr IO = new();
    private static readonly ImFontPtr Font = new();

    private static string _window = "";
    private static Vector2 _cursor, _lineStart, _lastMin, _lastMax;
    private static float _lineHeight, _prevLineHeight;
    private static ImGuiMouseButton? _lastClicked;
    private static (Vector2 Size, ImGuiCond Cond)? _nextSize;
    private static (bool Open, ImGuiCond Cond)? _nextOpen;
    private static string? _tabBar;

    /// <summary>The frame being drawn, or the last one drawn.</summary>
    public static ImGuiFrame Frame { get; private set; } = new();

    public static HashSet<ImGuiKey> HeldKeys { get; } = new();

    public static string Clipboard { get; private set; } = string.Empty;

    /// <summary>Queues a click, for the next frame, on the widget whose ID path ends with target.</summary>
    public static void QueueClick(string target, ImGuiMouseButton button = ImGuiMouseButton.Left) => QueuedClicks.Add((target, button));

    /// <summary>Queues a typed value (string, float, int or Vector4) for the next frame's input widget at target.</summary>
    public static void QueueInput(string target, object value) => QueuedInputs[target] = value;

    /// <summary>Queues a click on a window's close button for the next frame.</summary>
    public static void QueueClose(string window) => QueuedCloses.Add(window);

    /// <summary>Starts a frame: the queued input becomes this frame's, and what the last frame left unused is dropped.</summary>
    public static void NewFrame()
    {
        Frame = new ImGuiFrame();
        Move(QueuedClicks, Clicks);
        Inputs.Clear();
        foreach (var (k, v) in QueuedInputs) Inputs[k] = v;
        QueuedInputs.Clear();
        Closes.Clear();
        Closes.UnionWith(QueuedCloses);
        QueuedCloses.Clear();
        OpenPopups.IntersectWith(SubmittedPopups);
        SubmittedPopups.Clear();
        OpenMenus.RemoveWhere(m => !OpenPopups.Any(p => m.StartsWith(p + "/", StringComparison.Ordinal)));
    }

    /// <summary>Forgets all state kept between frames.</summary>
    public static void Reset()
    {
        foreach (var set in new[] { QueuedCloses, Closes, OpenPopups, SubmittedPopups, OpenMenus }) set.Clear();
        QueuedClicks.Clear();
        QueuedInputs.Clear();
        WindowStates.Clear();
        SelectedTabs.Clear();
        TreeOpen.Clear();
        HeldKeys.Clear();
        Clipboard = string.Empty;
        Frame = new ImGuiFrame();
    }

    private static void Move<T>(List<T> from, List<T> to)
    {
        to.Clear();
        to.AddRange(from);
        from.Clear();
    }

    internal static bool Matches(string path, string target) =>
        path == target || path.EndsWith("/" + target, StringComparison.Ordinal);

    private static string PathOf(string label) => string.Join("/", IdStack.Append(label));

    private static string Visible(string label)
    {
        var i = label.IndexOf("##", StringComparison.Ordinal);
        return i < 0 ? label : label[..i];
    }

    // ---- windows ----

    public static void SetNextWindowSize(Vector2 size, ImGuiCond cond = ImGuiCond.None) => _nextSize = (size, cond);

    public static bool Begin(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        var open = true;
        return Begin(name, ref open, flags);
    }

    public static bool Begin(string name, ref bool open, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        var isNew = !WindowStates.TryGetValue(name, out var state);
        state ??= WindowStates[name] = new WindowState();
        if (_nextSize is { } next && (next.Cond is ImGuiCond.None or ImGuiCond.Always || isNew))
            state.Size = new Vector2(next.Size.X > 0 ? next.Size.X : state.Size.X, next.Size.Y > 0 ? next.Size.Y : state.Size.Y);
        _nextSize = null;
        if (Closes.Remove(name)) open = false;
        _window = name;
        Frame.Windows.Add(name);
        IdStack.Clear();
        IdStack.Add(name);
        _lineStart = _cursor = state.Pos + Style.WindowPadding + new Vector2(0, GetFrameHeight());
        _lineHeight = 0;
        return true;
    }

    public static void End()
    {
        IdStack.Clear();
        _window = "";
    }

    public static Vector2 GetWindowPos() => WindowStates.TryGetValue(_window, out var s) ? s.Pos : Vector2.Zero;
    public static Vector2 GetWindowSize() => WindowStates.TryGetValue(_window, out var s) ? s.Size : Vector2.Zero;

    public static bool BeginChild(string id, Vector2 size = default, bool border = false, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        PushID(id);
        return true;
    }

    public static void EndChild() => PopID();

    // ---- IDs, colours, style ----

    public static void PushID(string id) => IdStack.Add(id);
    public static void PushID(int id) => IdStack.Add(id.ToString());
    public static void PushID(nint id) => IdStack.Add(((ulong)id).ToString());
    public static void PopID() => IdStack.RemoveAt(IdStack.Count - 1);

    public static void PushStyleColor(ImGuiCol idx, Vector4 col)
    {
        ColorStack.Push((idx, Style.Colors[(int)idx]));
        Style.Colors[(int)idx] = col;
    }

    public static void PopStyleColor(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            var (idx, col) = ColorStack.Pop();
            Style.Colors[(int)idx] = col;
        }
    }

    public static ImGuiStylePtr GetStyle() => Style;
    public static ImGuiIOPtr GetIO() => IO;
    public static ImFontPtr GetFont() => Font;
    public static float GetFontSize() => 13f;
    public static float GetTextLineHeight() => 13f;
    public static float GetFrameHeight() => 13f + Style.FramePadding.Y * 2;

    public static uint GetColorU32(Vector4 col) => ColorConvertFloat4ToU32(col);
    public static uint GetColorU32(ImGuiCol idx) => ColorConvertFloat4ToU32(Style.Colors[(int)idx]);

    public static uint ColorConvertFloat4ToU32(Vector4 col)
    {
        static uint C(float f) => (uint)(Math.Clamp(f, 0f, 1f) * 255f + 0.5f);
        return C(col.X) | (C(col.Y) << 8) | (C(col.Z) << 16) | (C(col.W) << 24);
    }

    public static Vector2 CalcTextSize(string text) => new(text.Sum(c => c >= 0x2E80 ? 13f : 7f), 13f);

    public static void SetClipboardText(string text) => Clipboard = text;

    public static ImDrawListPtr GetWindowDrawList() => new(_window);
    public static ImDrawListPtr GetForegroundDrawList() => new("foreground");

    // ---- layout ----

    public static Vector2 GetCursorScreenPos() => _cursor;
    public static float GetCursorPosX() => _cursor.X - GetWindowPos().X;
    public static void SetCursorPosX(float x) => _cursor.X = GetWindowPos().X + x;

    public static Vector2 GetContentRegionAvail() =>
        Vector2.Max(Vector2.Zero, GetWindowPos() + GetWindowSize() - Style.WindowPadding - _cursor);

    public static Vector2 GetItemRectMin() => _lastMin;
    public static Vector2 GetItemRectMax() => _lastMax;
    public static Vector2 GetItemRectSize() => _lastMax - _lastMin;

    public static void SameLine(float offsetFromStartX = 0, float spacing = -1)
    {
        _cursor = offsetFromStartX > 0
            ? new Vector2(GetWindowPos().X + offsetFromStartX, _lastMin.Y)
            : new Vector2(_lastMax.X + (spacing < 0 ? Style.ItemSpacing.X : spacing), _lastMin.Y);
        _lineHeight = _prevLineHeight;
    }

    public static void Spacing() => Dummy(new Vector2(0, Style.ItemSpacing.Y));
    public static void Dummy(Vector2 size) => Advance(size);

    private static void Advance(Vector2 size)
    {
        _lastMin = _cursor;
        _lastMax = _cursor + size;
        _prevLineHeight = _lineHeight = Math.Max(_lineHeight, size.Y);
        _cursor = new Vector2(_lineStart.X, _lastMin.Y + _lineHeight + Style.ItemSpacing.Y);
        _lineHeight = 0;
    }

    private static Vector2 ItemSize(string label, Vector2 size)
    {
        var text = CalcTextSize(Visible(label));
        var avail = GetContentRegionAvail();
        float Axis(float want, float natural, float room) => want > 0 ? want : want < 0 ? Math.Max(1, room + want + 1) : natural;
        return new Vector2(Axis(size.X, text.X + Style.FramePadding.X * 2, avail.X), Axis(size.Y, GetFrameHeight(), avail.Y));
    }

    // ---- widgets ----

    /// <summary>Adds a widget and takes the first queued click aimed at it; true for a left click.</summary>
    private static bool Item(string label, string kind, Vector2 size, bool? check = null)
    {
        var path = PathOf(label);
        Advance(size);
        Frame.Items.Add(new ImGuiItem(path, Visible(label), kind, _lastMin, _lastMax, check));
        if (Visible(label).Length > 0) Frame.Texts.Add(Visible(label));
        _lastClicked = null;
        var i = Clicks.FindIndex(c => Matches(path, c.Target));
        if (i < 0) return false;
        _lastClicked = Clicks[i].Button;
        Clicks.RemoveAt(i);
        return _lastClicked == ImGuiMouseButton.Left;
    }

    private static bool TakeInput<T>(string label, ref T value)
    {
        var path = PathOf(label);
        var key = Inputs.Keys.FirstOrDefault(k => Matches(path, k));
        if (key == null || Inputs[key] is not T typed) return false;
        Inputs.Remove(key);
        value = typed;
        return true;
    }

    public static bool IsItemClicked(ImGuiMouseButton button = ImGuiMouseButton.Left) => _lastClicked == button;
    public static bool IsItemHovered() => _lastClicked != null;

    public static void TextWrapped(string text) => TextUnformatted(text);
    public static void TextDisabled(string text) => TextUnformatted(text);

    public static void TextUnformatted(string text)
    {
        Frame.Texts.Add(text);
        Advance(CalcTextSize(text));
    }

    public static void SetTooltip(string text) => Frame.Texts.Add(text);

    public static bool Button(string label, Vector2 size = default) => Item(label, "Button", ItemSize(label, size));

    public static bool Checkbox(string label, ref bool v)
    {
        var clicked = Item(label, "Checkbox", ItemSize(label, default) + new Vector2(GetFrameHeight(), 0), v);
        if (clicked) v = !v;
        return clicked;
    }

    public static bool Selectable(string label, bool selected = false, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None, Vector2 size = default)
    {
        var clicked = Item(label, "Selectable", ItemSize(label, size), selected);
        if (clicked && PopupStack.Count > 0 && !flags.HasFlag(ImGuiSelectableFlags.DontClosePopups)) CloseCurrentPopup();
        return clicked;
    }

    public static bool MenuItem(string label, string? shortcut = null, bool selected = false, bool enabled = true)
    {
        var clicked = Item(label, "MenuItem", ItemSize(label, default), selected) && enabled;
        if (clicked && PopupStack.Count > 0) CloseCurrentPopup();
        return clicked;
    }

    public static bool BeginMenu(string label, bool enabled = true)
    {
        var path = PathOf(label);
        if (Item(label, "Menu", ItemSize(label, default)) && enabled) OpenMenus.Add(path);
        if (!OpenMenus.Contains(path)) return false;
        PushID(label);
        return true;
    }

    public static void EndMenu() => PopID();

    public static void OpenPopup(string id) => OpenPopups.Add(PathOf(id));

    public static bool BeginPopup(string id)
    {
        var path = PathOf(id);
        if (!OpenPopups.Contains(path)) return false;
        SubmittedPopups.Add(path);
        PopupStack.Push(path);
        PushID(id);
        return true;
    }

    public static void EndPopup()
    {
        PopupStack.Pop();
        PopID();
    }

    public static void CloseCurrentPopup()
    {
        if (PopupStack.TryPeek(out var path)) OpenPopups.Remove(path);
    }

    public static bool BeginTabBar(string id)
    {
        PushID(id);
        _tabBar = PathOf("");
        return true;
    }

    public static void EndTabBar() => PopID();

    public static bool BeginTabItem(string label)
    {
        var bar = _tabBar!;
        if (Item(label, "Tab", ItemSize(label, default)) || !SelectedTabs.ContainsKey(bar)) SelectedTabs[bar] = label;
        if (SelectedTabs[bar] != label) return false;
        PushID(label);
        return true;
    }

    public static void EndTabItem() => PopID();

    public static void SetNextItemOpen(bool open, ImGuiCond cond = ImGuiCond.None) => _nextOpen = (open, cond);

    public static bool CollapsingHeader(string label)
    {
        var path = PathOf(label);
        var open = TreeOpen.GetValueOrDefault(path);
        if (_nextOpen is { } next && (next.Cond is ImGuiCond.None or ImGuiCond.Always || !TreeOpen.ContainsKey(path))) open = next.Open;
        _nextOpen = null;
        if (Item(label, "Header", ItemSize(label, new Vector2(-1, 0)), open)) open = !open;
        TreeOpen[path] = open;
        return open;
    }

    public static bool InputText(string label, ref string value, uint maxLength = 256)
    {
        Item(label, "Input", ItemSize(label, default));
        return TakeInput(label, ref value);
    }

    public static bool ColorEdit4(string label, ref Vector4 col, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None)
    {
        Item(label, "Color", ItemSize(label, default));
        return TakeInput(label, ref col);
    }

    public static bool SliderFloat(string label, ref float v, float min, float max, string format = "%.3f")
    {
        Item(label, "Slider", ItemSize(label, default));
        if (!TakeInput(label, ref v)) return false;
        v = Math.Clamp(v, min, max);
        return true;
    }

    public static bool SliderInt(string label, ref int v, int min, int max)
    {
        Item(label, "Slider", ItemSize(label, default));
        if (!TakeInput(label, ref v)) return false;
        v = Math.Clamp(v, min, max);
        return true;
    }
}

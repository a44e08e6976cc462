/*
 * Describes one extra shell menu entry: label, click action, enabled state, separator, placement.
 */
using System;

namespace GUI_App.Core.Shell;

/// <summary>
/// Unless set, an entry is enabled, has no separator and sits at the bottom.
/// </summary>
public sealed record ShellMenuExtra(
    string Text,
    Action Invoke,
    bool Enabled = true,
    bool SeparatorBefore = false,
    ShellMenuPlacement Placement = ShellMenuPlacement.Bottom    // 표시 위치 선택
);

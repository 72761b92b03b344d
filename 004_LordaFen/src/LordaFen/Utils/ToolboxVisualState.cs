/*
 * Toolbox visual states: normal, translucent drag, collapsed and collapsed drag.
 */
namespace LordaFen.Utils;

public enum ToolboxVisualState
{
    Normal,
    DragTranslucent,
    Collapsed,
    CollapsedDrag
}

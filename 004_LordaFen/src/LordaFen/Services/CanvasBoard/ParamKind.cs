/*
 * Parameter kinds: text, slider, choice and bool.
 */
namespace LordaFen.Services.CanvasBoard;

public enum ParamKind
{
    Text,
    Slider,
    Choice,
    Bool
}

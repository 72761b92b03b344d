/*
 * Rail views: common operations or object info.
 */
namespace LordaFen.Services.CanvasBoard;

public enum RailView
{
    CommonOps,
    ObjectInfo
}

/*
 * Erase constants: the local module name plus the local and cloud titles in Chinese.
 */
namespace LordaFen.Services;

public static class EraseLocalPolicy
{
    public const string LocalModuleName = "EraseLocal";
    public const string LocalTitle = "本地擦除";
    public const string CloudTitle = "智能擦除";
}

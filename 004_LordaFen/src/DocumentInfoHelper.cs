/*
 * Reads the active CDR document's path or name through CdrServiceLocator.Current, turning a
 * missing service, missing document info or any exception into null.
 */
using System.IO;
using LordaFen.Common;
using DrareriaInterface.Cdr.Models;

/// <summary>
/// 当前 CDR 文档信息读取工具类
/// </summary>
internal static class DocumentInfoHelper
{
    /// <summary>
    /// 获取当前文档完整路径，失败返回 null
    /// </summary>
    public static string GetDocumentFullPath()
    {
        try
        {
            CdrDocumentInfo info = CdrServiceLocator.Current?.GetDocumentInfo();
            if (info != null)
                return info.FullPath;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// 获取当前文档名（不含扩展名），失败返回 null
    /// </summary>
    public static string GetDocumentName()
    {
        try
        {
            CdrDocumentInfo info = CdrServiceLocator.Current?.GetDocumentInfo();
            if (info == null)
                return null;

            // FileName is preferred and Path is used only when FileName is empty; either way the
            // extension is stripped, so "D:\a\logo.cdr" yields "logo".
            if (!string.IsNullOrEmpty(info.FileName))
                return Path.GetFileNameWithoutExtension(info.FileName);

            if (!string.IsNullOrEmpty(info.Path))
                return Path.GetFileNameWithoutExtension(info.Path);
        }
        catch { }
        return null;
    }
}

using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Utils
{
    /// <summary>
    /// Windows 资源管理器相关工具方法
    /// </summary>
    public static class ExplorerUtil
    {
        #region Windows Shell API 原生定义

        // SHParseDisplayName：将文件系统路径转换为 Windows Shell 的 PIDL（Windows 内部的文件/文件夹唯一标识），相当于把路径翻译成 Explorer 能理解的格式
        // pp2：输出参数，成功时指向分配好的 PIDL 指针（绝对 PIDL，相对桌面）
        // psfgao：要查询的属性标志（这里没用到，传 0）
        // 用 uint 是因为 C++ 里是 HRESULT（32 位整数型），成功时等于 0，失败时返回错误码。C# 里只能用 ==  0 来间接判断
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint SHParseDisplayName(
            string pszName,          // 文件或文件夹的绝对路径，如 "C:\Users\xxx\file.txt"
            IntPtr pbc,              // 绑定上下文，传 IntPtr.Zero 表示不需要额外参数
            out IntPtr pp2,          // 输出：成功时指向分配好的 PIDL 指针（绝对 PIDL，相对桌面）
            uint psfgao,             // 过滤标志，返回的属性集包含哪些信息
            out uint pfInOut);       // 输出：查询到的属性标志（这里未使用）

        // SHOpenFolderAndSelectItems 是 Windows Shell（资源管理器）的一个 API
        // 作用：打开某个文件夹，并选中其中指定的文件（效果类似于资源管理器里点击文件时高亮显示）
        //
        // 参数说明：
        //   folder    — 要打开的文件夹或要选中的项目的 PIDL（Pointer to Identifier List，Windows 内部的文件/文件夹唯一标识）
        //               cidl 为 0 且其为文件时，打开其父目录并选中该文件
        //   cidl      — items 数组中的文件个数，传 0 表示无附加项目
        //   items     — 要选中的文件 PIDL 数组，cidl 为 0 时传 IntPtr.Zero
        //   dwFlags   — 行为标志，传 0 表示使用默认行为
        //
        // 调用前需要用 SHParseDisplayName 将文件路径转换为 PIDL
        [DllImport("shell32.dll")]
        private static extern void SHOpenFolderAndSelectItems(
            IntPtr folder,           // 文件夹或项目的 PIDL
            uint cidl,               // items 数组中项目数量
            IntPtr items,            // 要选中的文件 PIDL 数组（可为 NULL）
            uint dwFlags);           // 行为标志

        #endregion

        /// <summary>
        /// 在 Windows 资源管理器中定位并高亮选中指定文件
        /// 若目标文件不存在，则尝试打开其父目录
        /// </summary>
        public static void RevealInExplorer(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                IntPtr pidl;
                uint attr;
                // 转换路径 → PIDL
                uint hr = SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out attr);
                // Only S_OK (0) counts as success. Every other HRESULT takes the fallback below.
                if (hr == 0)
                {
                    try
                    {
                        // 直接定位并选中文件
                        SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0);
                    }
                    finally
                    {
                        // The shell allocates the PIDL with the COM task allocator. It must be
                        // freed here, even if opening the folder throws.
                        Marshal.FreeCoTaskMem(pidl);
                    }
                    return;
                }

                LocalLogger.Warn("ExplorerUtil.RevealInExplorer",
                    "SHParseDisplayName failed for path: " + path);

                // 兜底：打开父目录（文件不存在时或 API 调用失败）
                string targetDir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                OpenFolder(targetDir);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ExplorerUtil.RevealInExplorer", "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// 打开指定文件夹（使用 explorer.exe 启动，显示完整 Windows 资源管理器）
        /// </summary>
        public static void OpenFolder(string dirPath)
        {
            if (string.IsNullOrWhiteSpace(dirPath))
                return;

            try
            {
                // The quotes keep a path with spaces as a single argument.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + dirPath + "\"",
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ExplorerUtil.OpenFolder", "Error: " + ex.Message);
            }
        }
    }
}

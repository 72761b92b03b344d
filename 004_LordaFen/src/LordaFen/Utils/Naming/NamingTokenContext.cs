/*
 * Carries the inputs for evaluating naming variables: a size in millimetres, the position within a
 * numbered run, flags that say whether size and sequence are available, a preview flag, and
 * per-run values looked up by key.
 */
using System;
using System.Collections.Generic;

namespace LordaFen.Utils.Naming
{
    /// <summary>
    /// 变量求值上下文：尺寸、序号、预览模式与每次运行的预留变量值。
    /// </summary>
    public sealed class NamingTokenContext
    {
        public NamingTokenContext()
        {
            Index = 1;
            // Keys compare ordinally, so lookups are case-sensitive.
            PerRunValues = new Dictionary<string, string>(StringComparer.Ordinal);
            PreviewMode = false;
            SizeKnown = true;
            SequenceKnown = true;
        }

        /// <summary>尺寸宽（mm）。</summary>
        public double SizeWidthMm { get; set; }
        /// <summary>尺寸高（mm）。</summary>
        public double SizeHeightMm { get; set; }

        /// <summary>当前序号（从 1 起）。</summary>
        public int Index { get; set; }
        /// <summary>总数（预览示例为 1）。</summary>
        public int Total { get; set; }

        /// <summary>预览模式。</summary>
        public bool PreviewMode { get; set; }
        /// <summary>尺寸可用。</summary>
        public bool SizeKnown { get; set; }
        /// <summary>序号可用。</summary>
        public bool SequenceKnown { get; set; }
        /// <summary>每次输出/渲染运行中的预留变量值。</summary>
        public IDictionary<string, string> PerRunValues { get; set; }

        /// <summary>预览用样例上下文：尺寸 600×400、序号 1。</summary>
        public static NamingTokenContext PreviewSample()
        {
            // A single item numbered 1 of 1 with a 600 by 400 mm size; PerRunValues stays the
            // constructor's empty dictionary.
            return new NamingTokenContext
            {
                SizeWidthMm = 600, SizeHeightMm = 400,
                Index = 1, Total = 1,
                PreviewMode = true, SizeKnown = true, SequenceKnown = true
            };
        }
    }
}

using SilverUtil.Models;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// The list filters, in the order of FilterItemList: all files, then by conversion state
    /// (index 4, the current batch, is isCvtedfilter), then the checked files.
    /// </summary>
    internal sealed partial class CdrConverterViewModel
    {
        private bool MatchFilter0(CdrFileViewModel c) => true;

        private bool MatchFilter1(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.Ready;

        private bool MatchFilter2(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.WorkingProgress;

        private bool MatchFilter3(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.Success;

        private bool MatchFilter5(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.Error;

        private bool MatchFilter6(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.FileError;

        private bool MatchFilter7(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.DataExceedingLimit;

        private bool MatchFilter8(CdrFileViewModel c) => c.IsChecked;
    }
}

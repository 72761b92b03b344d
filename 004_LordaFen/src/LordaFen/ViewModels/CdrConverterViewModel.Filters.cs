using SilverUtil.Models;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// The list filters, in the order of FilterItemList: all files, then by conversion state
    /// (index 4, the current batch, is isCvtedfilter), then the checked files.
    /// </summary>
    internal sealed partial class CdrConverterViewModel
    {
        private bool MatchAll(CdrFileViewModel c) => true;

        private bool MatchReady(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.Ready;

        private bool MatchWorking(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.WorkingProgress;

        private bool MatchSuccess(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.Success;

        private bool MatchError(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.Error;

        private bool MatchFileError(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.FileError;

        private bool MatchDataExceedingLimit(CdrFileViewModel c) => c.CdrFileCvtState == CvtState.DataExceedingLimit;

        private bool MatchChecked(CdrFileViewModel c) => c.IsChecked;
    }
}

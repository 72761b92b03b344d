/*
 * Two flags: whether a notice was accepted and whether it was shown.
 */
namespace LordaFen.Common.Models {
    internal class NoticeStateModel {
        public bool Accepted;
        public bool ShownOnce;
    }
}

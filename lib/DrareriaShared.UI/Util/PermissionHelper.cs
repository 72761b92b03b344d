using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Util
{
    public static class PermissionHelper
    {
        public const string VoidRefund = SelroNexPermission.SubmissionVoidPayment;
    }
}

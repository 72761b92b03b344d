namespace DrareriaInterface.Cdr.Models
{
    /// <summary>
    /// Result of exporting one item: it worked, this item failed (the batch goes on), or the batch
    /// must stop (Abort).
    /// </summary>
    public class ExportItemOutcome
    {
        public const string StatusSuccess = "success";

        public const string StatusFail = "fail";

        public const string StatusAbort = "abort";

        public string Status { get; set; }

        public string Message { get; set; }

        public bool IsSuccess
        {
            get { return Status == StatusSuccess; }
        }

        public bool IsAbort
        {
            get { return Status == StatusAbort; }
        }

        public static ExportItemOutcome Success()
        {
            return new ExportItemOutcome { Status = StatusSuccess };
        }

        public static ExportItemOutcome Fail(string message)
        {
            return new ExportItemOutcome { Status = StatusFail, Message = message };
        }

        public static ExportItemOutcome Abort(string message)
        {
            return new ExportItemOutcome { Status = StatusAbort, Message = message };
        }
    }
}

/// <summary>How a confirm dialog was closed; a dialog closed any other way stays Cancelled.</summary>
internal enum DialogOutcome
{
    Cancelled,
    Confirmed
}

/// <summary>
/// The object CorelDRAW's automation ProgID creates, seen as its application.
/// </summary>
internal interface CorelAutomationObject : IComNamedItem
{
}

/// <summary>
/// CorelDRAW's main window as automation hands it out: brought to the front, and its handle.
/// </summary>
internal interface IComHandle
{
    void Activate();

    int Handle { get; }
}

namespace DrareriaInterface
{
    /// <summary>
    /// What the CorelDRAW add-in ("Hold") drives on the plug-in it loaded: show, hide or toggle
    /// the toolbox, and release it when the host shuts down.
    /// </summary>
    public interface ICallHoldInterface
    {
        void ShowMain();

        void HideMain();

        void SwitchShow();

        void ReleaseHoldResources();
    }
}

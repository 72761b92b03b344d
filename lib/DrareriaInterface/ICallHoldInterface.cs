namespace DrareriaInterface
{
    /// <summary>
    /// What the CorelDRAW add-in ("Hold") drives on the plug-in it loaded: start it with the host
    /// application, show, hide or toggle the toolbox, and release it when the host shuts down.
    /// </summary>
    public interface ICallHoldInterface
    {
        void Init(Corel.Interop.VGCore.Application cdrApplication, string bridgeVersion);

        void ShowMain();

        void HideMain();

        void SwitchShow();

        void ReleaseHoldResources();
    }
}

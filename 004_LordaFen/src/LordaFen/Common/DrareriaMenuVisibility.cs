using LordaFen.Views;

namespace LordaFen.Common
{
    /// <summary>
    /// The toolbox menu's display settings: the message token under which the "show menu button
    /// names" choice is sent, and the window that nudges the toolbox up or down.
    /// </summary>
    public static class DrareriaMenuVisibility
    {
        /// <summary>The token MainViewModel registers the menu button name choice under.</summary>
        public static readonly string ShowMenuBtnNameToken = StringTable.GetString(-533154312);

        /// <summary>
        /// Opens the position window; each ▲/▼ moves the toolbox by the nudge (30 units).
        /// </summary>
        public static void OpenWindow()
        {
            var window = new IndicatorPositionWindow();
            window.OnNudge = offset =>
            {
                var toolbox = CoraToolBoxView.Current;
                if (toolbox != null)
                {
                    toolbox.Top += offset;
                }
            };
            window.Show();
            window.FadeIn();
        }
    }
}

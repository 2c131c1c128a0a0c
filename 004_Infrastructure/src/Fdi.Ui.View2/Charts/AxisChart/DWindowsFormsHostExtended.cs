using System.Windows;
using System.Windows.Forms.Integration;

namespace Fdi.Ui.View.Charts.AxisChart
{
    /// <summary>
    /// Hosts the WinForms chart viewer of a chart view; repaints it when the host's size changes.
    /// </summary>
    public class DWindowsFormsHostExtended : WindowsFormsHost
    {
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Child?.Invalidate();
        }
    }
}

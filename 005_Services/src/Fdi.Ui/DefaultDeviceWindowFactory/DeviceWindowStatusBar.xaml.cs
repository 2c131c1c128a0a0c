using System.Windows;
using System.Windows.Controls;

namespace Fdi.Ui.DefaultDeviceWindowFactory
{
    /// <summary>
    /// Interaction logic for DeviceWindowStatusBar.xaml
    /// </summary>
    internal partial class DeviceWindowStatusBar : System.Windows.Controls.Primitives.StatusBar
    {
        public DeviceWindowStatusBar()
        {
            // Set before InitializeComponent so the XAML bindings resolve against this control's
            // own properties.
            this.DataContext = this;

            InitializeComponent();
        }

        // Visibility of the progress bar (no visibility if percentage is 0% and indeterminate is false)
        public Visibility ProgressBarVisibility
        {
            get
            {
                if ((ProgressBar.Value == 0) && (ProgressBar.IsIndeterminate == false))
                {
                    // Hidden rather than Collapsed keeps the bar's layout space, so the status bar
                    // does not shift when progress appears.
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }


    }

}

namespace AIR20H.Ui
{
    using System.Windows;
    using System.Windows.Forms.Integration;

    /// <summary>
    /// Class:DtmUIElementHost hosts the device UI element inside a Windows Forms host.
    /// </summary>
    public class DtmUIElementHost : ElementHost
    {
        /// <summary>
        /// Function: Releases the hosted element and detaches its size change handler.
        /// </summary>
        /// <param name="disposing">boolean value</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A null or non-FrameworkElement child has no handler to detach.
                var internalElement = this.Child as FrameworkElement;
                if (internalElement != null)
                {
                    // The handler is rebuilt by name on this host; removal matches only a delegate
                    // with the same target and method, and an unknown name makes CreateDelegate
                    // throw.
                    internalElement.SizeChanged -= (SizeChangedEventHandler)System.Delegate.CreateDelegate(typeof(SizeChangedEventHandler), this, "childFrameworkElement_SizeChanged");
                }
            }

            base.Dispose(disposing);
        }
    }
}

// Stand-in for the FDI UIP host program (uFdi.UipHost.MSIL.exe, and uFdi.UipHost.x86.exe for x86 UIPs) that Fdi.Ui's
// RunningUip starts from Fdi.Ui.dll's folder with the UIP service's URI and the application user model id: it connects
// to that service and hosts the UIP's window in a WinForms window until the UIP manager closes it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Fdi.Ui.DefaultUipManager;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace uFdi.UipHost
{
    /// <summary>
    /// Answers the UIP manager's callbacks: creates, shows, activates and closes the UIP's window.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal sealed class UipHost : IUipServiceCallbackContract
    {
        private readonly SynchronizationContext _WindowThread;
        private IUipServiceContract _UipService;
        private Form _Window;
        private TraceEventTypes _TraceLevel;

        private UipHost(SynchronizationContext windowThread)
        {
            this._WindowThread = windowThread;
        }

        /// <summary>
        /// Arguments: the UIP service's URI, then the application user model id (none when it is empty).
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length > 1)
            {
                SetCurrentProcessExplicitAppUserModelID(args[1]);
            }

            var windowThread = new WindowsFormsSynchronizationContext();
            var host = new UipHost(windowThread);
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                OpenTimeout = TimeSpan.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                CloseTimeout = TimeSpan.MaxValue,
                SendTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue
            };
            var channelFactory = new DuplexChannelFactory<IUipServiceContract>(new InstanceContext(host), binding, new EndpointAddress(args[0]));
            host._UipService = channelFactory.CreateChannel();

            // The callbacks wait for this thread: they run once its message loop runs.
            host._UipService.Connect();
            Application.Run();
        }

        public IAsyncResult BeginCreateUipHostWindow(string assemblyPath, string title, bool isModal, string currentCountry, string currentCulture, AsyncCallback callback, object asyncState)
            => this.Begin(() => this.CreateWindow(assemblyPath, title), callback, asyncState);

        public IntPtr EndCreateUipHostWindow(IAsyncResult asyncResult) => End<IntPtr>(asyncResult);

        public IAsyncResult BeginShowUip(string systemLabel, Context context, TraceEventTypes traceLevel, AsyncCallback callback, object asyncState)
            => this.Begin(
                () =>
                {
                    this._TraceLevel = traceLevel;
                    this._Window.Show();
                    return true;
                },
                callback,
                asyncState);

        public void EndShowUip(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginActivate(AsyncCallback callback, object asyncState)
            => this.Begin(
                () =>
                {
                    this._Window.Activate();
                    return true;
                },
                callback,
                asyncState);

        public void EndActivate(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginSetTraceLevel(TraceEventTypes traceLevel, AsyncCallback callback, object asyncState)
            => this.Begin(() => this._TraceLevel = traceLevel, callback, asyncState);

        public void EndSetTraceLevel(IAsyncResult asyncResult) => End<TraceEventTypes>(asyncResult);

        /// <summary>
        /// Agrees; the window closes once the answer is sent, and its closing disconnects.
        /// </summary>
        public IAsyncResult BeginRequestClose(AsyncCallback callback, object asyncState)
        {
            OperationContext.Current.OperationCompleted += (sender, e) => this._WindowThread.Post(state => this._Window.Close(), null);
            return this.Begin(() => true, callback, asyncState);
        }

        public bool EndRequestClose(IAsyncResult asyncResult) => End<bool>(asyncResult);

        /// <summary>
        /// Disconnects and ends the process once the answer is sent.
        /// </summary>
        public IAsyncResult BeginShutdown(AsyncCallback callback, object asyncState)
        {
            OperationContext.Current.OperationCompleted += (sender, e) => this._WindowThread.Post(state => this.Disconnect(), null);
            return this.Begin(() => true, callback, asyncState);
        }

        public void EndShutdown(IAsyncResult asyncResult) => End<bool>(asyncResult);

        private IntPtr CreateWindow(string assemblyPath, string title)
        {
            if (!File.Exists(assemblyPath))
            {
                throw new FileNotFoundException("The UIP assembly was not found.", assemblyPath);
            }

            this._Window = new Form { Text = title };
            this._Window.Controls.Add(new Label { Text = assemblyPath, Dock = DockStyle.Fill });
            this._Window.FormClosed += (sender, e) => this.Disconnect();
            return this._Window.Handle;
        }

        private void Disconnect()
        {
            try
            {
                this._UipService.Disconnect();
                ((ICommunicationObject)this._UipService).Close();
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Runs the work on the window's thread, off the caller's thread; End returns its result or throws its exception.
        /// </summary>
        private IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object asyncState)
        {
            Func<T> onWindowThread = () =>
            {
                T result = default(T);
                this._WindowThread.Send(state => result = work(), null);
                return result;
            };
            return onWindowThread.BeginInvoke(callback, asyncState);
        }

        private static T End<T>(IAsyncResult asyncResult) => ((Func<T>)((AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    }
}

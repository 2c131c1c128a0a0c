using System;
using System.Windows.Threading;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Delay Message Request" UID.
    /// </summary>
    /// <remarks>
    /// This view model automatically implements its own timer to request the parent view model submit the response (by
    /// calling <see cref="PendingActionViewModel.NextCommand"/>) once the time specified by the request elapses.
    /// </remarks>
    public class DelayRequestViewModel : ActionRequestViewModel
    {
        #region Fields

        /// <summary>
        /// Reference to the owning pending action view model.
        /// </summary>
        private readonly PendingActionViewModel _pendingActionViewModel;

        /// <summary>
        /// A <see cref="DispatcherTimer"/> instance used for counting down the wait cycle of the current request.
        /// </summary>
        private readonly DispatcherTimer _timer;

        /// <summary>
        /// The number of milliseconds to wait before indicating to the client controller that we want to send the
        /// delay response.
        /// </summary>
        private readonly ulong _millisecondsToWait;

        /// <summary>
        /// The number of milliseconds still remaining before indicating to the client controller that we want to send
        /// the delay response.
        /// </summary>
        private ulong _remainingMilliseconds;

        /// <summary>
        /// The tick length of the timer, in milliseconds.
        /// </summary>
        private const uint TickInMilliseconds = 100;
        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this instance.
        /// </param>
        /// <param name="delayMessageRequest">
        /// Request details of the delay message request.
        /// </param>
        internal DelayRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            DelayMessageRequestT delayMessageRequest)
            : base(pendingActionViewModel.RendererState)
        {
            this._pendingActionViewModel = pendingActionViewModel;
            this.Prompt = delayMessageRequest.Message;

            // Seconds become milliseconds, so 5 s gives 5000 ms, counted down as 50 ticks of 100
            // ms. Any whole number of seconds is a multiple of the 100 ms tick, so the countdown
            // lands exactly on zero.
            ulong millisecondsToWait = 1000UL * delayMessageRequest.SecondsToWait;
            this._remainingMilliseconds = this._millisecondsToWait = millisecondsToWait;

            // With no wait, no timer is created. Next is queued on the owner thread rather than
            // run here, so it runs only after the constructor has returned.
            if (this._remainingMilliseconds == 0)
            {
                pendingActionViewModel.OwnerThread.BeginInvoke(
                    new System.Action(() => { this._pendingActionViewModel.NextCommand.Execute(null); }));
            }
            else
            {
                // This constructor starts the timer straight away. Ticks run on the owner thread,
                // the same thread the zero-wait Next is queued to.
                this._timer = new DispatcherTimer(TimeSpan.FromMilliseconds(TickInMilliseconds), DispatcherPriority.Normal, TimerTick, pendingActionViewModel.OwnerThread);
            }

            this.Buttons = new[] { new ButtonViewModel(pendingActionViewModel.AbortText, pendingActionViewModel.AbortCommand) };
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Releases the unmanaged resources used by this invoker and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // stop the timer and indicate now that we're no longer valid
            if (this._timer != null)
            {
                // The timer is null when the wait was zero.
                this._timer.IsEnabled = false;
            }

            // Zeroing the count makes any tick still queued return at the guard in TimerTick, so
            // Next is not run after disposal. The field is set directly, so no change notification
            // is raised.
            if (this._remainingMilliseconds > 0)
            {
                this._remainingMilliseconds = 0;
            }

            // and break!
            base.Dispose(disposing);
        } // Dispose
        #endregion

        #region Callbacks

        /// <summary>
        /// Counts down the remaining wait time on each timer tick and invokes the 'Next' command once it has elapsed.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// Payload that describes the event. 
        /// </param>
        private void TimerTick(object sender, EventArgs e)
        {
            // Once the count is zero, further ticks do nothing. This keeps Next from running twice
            // and stops the unsigned subtraction below from wrapping round.
            if (this._remainingMilliseconds == 0)
            {
                return;
            }

            // This goes through the property so bindings see each 100 ms step.
            this.RemainingMilliseconds -= TickInMilliseconds;
            if (this.RemainingMilliseconds == 0)
            {
                this._pendingActionViewModel.NextCommand.Execute(null);
            }
        } // TimerTick
        #endregion

        #region Properties

        /// <summary>
        /// Gets the number of milliseconds to wait before indicating to the client controller that we want to send the
        /// "Delay Message Response" UID.
        /// </summary>
        public ulong MillisecondsToWait
        {
            get { return this._millisecondsToWait; }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds still remaining before indicating to the client controller that we
        /// want to send the "Delay Message Response" UID.
        /// </summary>
        public ulong RemainingMilliseconds
        {
            get
            {
                return this._remainingMilliseconds;
            }

            set
            {
                // An unchanged value raises no PropertyChanged.
                if (this._remainingMilliseconds == value)
                {
                    return;
                }

                this._remainingMilliseconds = value;
                this.OnPropertyChanged("RemainingMilliseconds");
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Creates the response unique id xml.
        /// </summary>
        /// <returns>
        /// The response uid xml.
        /// </returns>
        internal override string CreateResponseUidXml()
        {
            // The delay response carries an empty ResponseT body.
            return CreateResponseUidXmlHelper(ActionResponseType.DelayMessageResponse, new ResponseT());
        }
        #endregion
    }
}

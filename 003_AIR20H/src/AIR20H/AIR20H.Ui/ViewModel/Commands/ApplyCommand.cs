/*
 * Bindable command that commits the pending edits of whichever edit context the EditContextManager
 * reports as active. The constructor subscribes to the manager's ActiveEditContextChanged event.
 * On each switch, the Changed subscription moves to the new context and CanExecuteChanged is
 * raised on the dispatcher thread, so bound controls re-query CanExecute. CanExecute is true only
 * while the active context has changes. Execute shows the host's progress view, starts an
 * asynchronous commit, and hides the view when the commit callback finishes or when starting the
 * commit throws. Dispose detaches both subscriptions.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using uDTM.Common;
using uFdiDtm.DeviceUI.Model;

namespace AIR20H.Ui.ViewModel.Commands
{
    internal class ApplyCommand : ICommand, IDisposable
    {
        #region Private Fields

        private EditContextManager editContextManager;
        private Dispatcher dispatcher;
        /// <summary>
        /// Context last reported as active. It is null before the manager's first event and after
        /// Dispose, and either case keeps CanExecute false.
        /// </summary>
        private EditContext _activeEditContext;
        private ILogger _Log;

        #endregion Private Fields


        #region ICommand

        public event EventHandler CanExecuteChanged;
        #endregion ICommand

        public ApplyCommand(Dispatcher dispatcher, EditContextManager editContextManager, ILogger log)
        {
            // The manager must not be null, because it is dereferenced at once to subscribe. Until
            // it raises its first event, no context is active and the command stays disabled.
            this.editContextManager = editContextManager;
            this.editContextManager.ActiveEditContextChanged += ActiveEditContextChanged;
            this.dispatcher = dispatcher;
            this._Log = log;
        }

        /// <summary>
        /// Active Edit Context changed callback
        /// </summary>
        /// <param name="oldContext">Old Context</param>
        /// <param name="newContext">New Context</param>
        private void ActiveEditContextChanged(EditContext oldContext, EditContext newContext)
        {
            _Log.Info("ApplyCommand (+) ActiveEditContextChanged");
            // Moving the Changed handler from the old context to the new one means only the active
            // context's edits re-trigger CanExecute. A null new context leaves nothing subscribed.
            if (oldContext != null)
            {
                oldContext.Changed -= EditContextChanged;
            }
            if (newContext != null)
            {
                newContext.Changed += EditContextChanged;
            }
            _activeEditContext = newContext;
            RaiseCanExecuteChanged();
            _Log.Info("ApplyCommand (+) CanExecute");
        }

        /// <summary>
        /// Check if command can be executed or not
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            // Example: no active context, or a context whose HasChanges is false, gives false.
            return _activeEditContext != null && _activeEditContext.HasChanges;
        }

        /// <summary>
        /// Edit context change callback
        /// </summary>
        private void EditContextChanged()
        {
            RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Raise can execute change evenet in dispatcher thread
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            // The outer check skips the dispatcher call when nobody listens. The inner check runs
            // again on the dispatcher thread because handlers may have been removed in between.
            // Invoke is synchronous, so the raising thread waits for all handlers.
            if (CanExecuteChanged != null)
            {
                dispatcher.Invoke((Action)(() =>
                {
                    if (CanExecuteChanged != null)
                    {
                        CanExecuteChanged(this, new EventArgs());
                    }
                }));
            }
        }

        /// <summary>
        /// Execute method when command is executed
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            _Log.Info("ApplyCommand (+) Execute");
            // With no active context there is nothing to commit, and the progress view is never
            // shown.
            if (_activeEditContext == null)
            {
                _Log.Error("ApplyCommand::Execute:not able to load editContext manager.EditContextManager is null");
                return;
            }
            _activeEditContext.DeviceUiHostViewModel.IsShowProgressView = true;
            // Copied to a local so the completion callback ends and cleans up the same context the
            // commit began on, even if the active context is replaced, or cleared by Dispose,
            // before the callback runs.
            EditContext editContext = _activeEditContext;
            try
            {
                // Begin/End pair: the callback receives the IAsyncResult that EndCommit needs. The
                // state argument is null.
                _activeEditContext.BeginCommit(delegate (IAsyncResult asyncResult)
                {
                    try
                    {
                        editContext.EndCommit(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        // A failed commit is logged and not rethrown, so the callback always
                        // reaches its finally block.
                        _Log.Exception("ApplyCommand::Execute:not able to load editContext manager.EditContextManager is null {ex.Message}", ex);

                    }
                    finally
                    {
                        // Running in finally, this hides the progress view whether EndCommit
                        // succeeds or throws.
                        editContext.DeviceUiHostViewModel.IsShowProgressView = false;
                    }
                }, null);
            }
            catch (Exception ex)
            {
                // Reached when starting the commit throws synchronously. No callback will then
                // clear the progress view, so it is hidden here.
                _Log.Error(String.Format("ApplyCommand::Execute:EditContext's BeginCommit is failed \n {0}", ex.ToString()));
                _activeEditContext.DeviceUiHostViewModel.IsShowProgressView = false;
            }
            _Log.Info("ApplyCommand (-)  Execute");
        }
        /// <summary>
        /// Release managed and unmanaged resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Release managed and unmanaged resources
        /// </summary>
        /// <param name="isDisposable">Least isDisposable value should be TRUE for releasing resources.So in all cases we have to make isDisposable TRUE.
        /// Below code is written by assigning true for isDisposable.</param>
        private void Dispose(bool isDisposable)
        {

            // Only the true path releases anything, and the public Dispose always passes true. A
            // second call finds both fields null and does nothing.
            if (isDisposable)
            {
                if (editContextManager != null)
                {
                    editContextManager.ActiveEditContextChanged -= ActiveEditContextChanged;
                    editContextManager = null;
                }
                if (_activeEditContext != null)
                {
                    _activeEditContext.Changed -= EditContextChanged;
                    _activeEditContext = null;
                }
            }
        }
    }
}

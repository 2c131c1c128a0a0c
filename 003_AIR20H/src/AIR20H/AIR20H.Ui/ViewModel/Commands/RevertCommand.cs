/*
 * Bindable command that discards the pending edits of the context the EditContextManager currently
 * marks as active. Construction subscribes to ActiveEditContextChanged, and each switch rewires
 * the Changed handler to the new context. After a switch or an edit, CanExecuteChanged is raised
 * synchronously on the dispatcher thread, so bound controls re-evaluate CanExecute. CanExecute
 * holds only while the active context has changes. Execute displays the host's progress view,
 * begins an asynchronous revert, and hides the view once the revert callback completes or the
 * start fails. Dispose removes both subscriptions.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using uDTM.Common;
using uFdiDtm.DeviceUI.Model;

namespace AIR20H.Ui.ViewModel.Commands
{
    internal class RevertCommand : ICommand, IDisposable
    {
        #region Private Fields
        private EditContextManager editContextManager;
        private Dispatcher dispatcher;
        /// <summary>
        /// Null until the manager first reports a context and again after Dispose; in both cases
        /// the command is disabled.
        /// </summary>
        private EditContext _activeEditContext;
        private ILogger _Log;
        #endregion Private Fields

        #region ICommand
        public event EventHandler CanExecuteChanged;
        #endregion ICommand

        public RevertCommand(Dispatcher dispatcher, EditContextManager editContextManager, ILogger log)
        {
            // Subscribing dereferences the manager immediately, so it must be non-null. Until its
            // first event, CanExecute returns false.
            this.editContextManager = editContextManager;
            this.editContextManager.ActiveEditContextChanged += ActiveEditContextChanged;
            this.dispatcher = dispatcher;
            this._Log = log;
        }

        /// <summary>
        /// On active edit context changed function 
        /// </summary>
        /// <param name="oldContext">old context</param>
        /// <param name="newContext">new context</param>
        private void ActiveEditContextChanged(EditContext oldContext, EditContext newContext)
        {
            _Log.Info("RevertCommand (+) ActiveEditContextChanged");
            // Detaching from the old context before attaching to the new one keeps exactly one
            // context feeding CanExecuteChanged. A null new context leaves the command disabled.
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
            _Log.Info("RevertCommand (-) ActiveEditContextChanged");
        }

        /// <summary>
        /// Edit conetx changed function
        /// </summary>
        private void EditContextChanged()
        {
            RaiseCanExecuteChanged();
        }

        /// <summary>
        ///Raise can exceute cahnge
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            // Skips the dispatcher call when there are no subscribers. The check is repeated on
            // the dispatcher thread because the handler list may change before the queued delegate
            // runs. Invoke blocks the caller until the handlers finish.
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
        /// To check wheather command can be executed
        /// </summary>
        /// <param name="parameter">Parameter</param>
        /// <returns>Status. Returns TRUE if command can be executed else returns FALSE</returns>
        public bool CanExecute(object parameter)
        {
            // Example: an active context with HasChanges false gives false, just as no context
            // does.
            return (_activeEditContext != null && _activeEditContext.HasChanges);
        }

        /// <summary>
        /// To execute command
        /// </summary>
        /// <param name="parameter">Parameter</param>
        public void Execute(object parameter)
        {
            _Log.Info("RevertCommand (+) Execute");
            // Nothing to revert without an active context, so the method returns before showing
            // the progress view.
            if (_activeEditContext == null)
            {
                _Log.Error("RevertCommand::Execute:not able to load editContext manager.EditContextManager is null");
                return;
            }
            _activeEditContext.DeviceUiHostViewModel.IsShowProgressView = true;
            // The local copy lets the callback finish the revert on the context it started on,
            // even if the active field changes or is nulled by Dispose before completion.
            EditContext editContext = _activeEditContext;
            try
            {
                // The callback is handed the IAsyncResult that EndRevert requires. No state object
                // is passed.
                _activeEditContext.BeginRevert(delegate (IAsyncResult asyncResult)
                {
                    try
                    {
                        editContext.EndRevert(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        // Errors from EndRevert are only logged, so the finally block below still
                        // runs.
                        _Log.Exception("RevertCommand::Execute:not able to load editContext manager.EditContextManager is null {ex.Message}", ex);

                    }
                    finally
                    {
                        // In finally, so the progress view is cleared on both success and failure
                        // of EndRevert.
                        editContext.DeviceUiHostViewModel.IsShowProgressView = false;
                    }
                }, null);
            }
            catch (Exception ex)
            {
                // BeginRevert threw before any callback was scheduled, so the progress view must
                // be hidden here instead.
                _Log.Error(String.Format("RevertCommand::Execute:EditContext's BeginRevert is failed \n {0}", ex.ToString()));
                _activeEditContext.DeviceUiHostViewModel.IsShowProgressView = false;
            }
            _Log.Info("RevertCommand (-) Execute");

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

            // Passing true is the only path that releases anything, and the public Dispose always
            // does so. Repeat calls see null fields and skip the unsubscription.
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

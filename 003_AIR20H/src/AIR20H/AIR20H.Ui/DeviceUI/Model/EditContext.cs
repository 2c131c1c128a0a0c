namespace uFdiDtm.DeviceUI.Model
{
    using System;
    using System.Linq;
    using uFDI.Infrastructure;
    using uFDI.Infrastructure.DeviceAccess;
    using uFDI.Infrastructure.Frame;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DeviceUI.ViewModel;

    /// <summary>
    /// Class:EditContext is an edit context of the Fdi.Ui engine holding an edit context of the server of its own:
    /// the writes made through its device model are kept until they are committed or reverted.
    /// </summary>
    public class EditContext : IEditContext, IDisposable
    {
        /// <summary>
        /// Field to store the device model of the edit context
        /// </summary>
        private UiDmsHandler _UiDmsHandler;

        /// <summary>
        /// Field to store whether the edit context holds changes
        /// </summary>
        private bool _HasChanges;

        /// <summary>
        /// Initializes a new instance of the EditContext class: creates its edit context on the server under the parent one.
        /// </summary>
        /// <param name="uiDmsHandler">The device model of the package instance.</param>
        /// <param name="parentEditContext">The edit context the changes are committed to.</param>
        public EditContext(UiDmsHandler uiDmsHandler, EditContextReference parentEditContext)
        {
            EditContextReference editContextReference = uiDmsHandler.EndCreateEditContext(uiDmsHandler.BeginCreateEditContext(parentEditContext, null, null));
            this._UiDmsHandler = uiDmsHandler.GetDeviceModel(editContextReference);
            this._UiDmsHandler.ParametersWritten += this.OnParametersWritten;
            this._UiDmsHandler.ActionInProgressChanged += this.OnActionInProgressChanged;
        }

        /// <summary>
        /// Raised when the edit context gets or loses its changes.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Raised with whether Apply and Revert are possible.
        /// </summary>
        public event ActionButtonDelegate ActionEnabled;

        /// <summary>
        /// Gets the device model whose requests run in this edit context.
        /// </summary>
        public IDeviceModel DeviceModel => this._UiDmsHandler;

        /// <summary>
        /// Gets or sets the view model of the device UI host that shows this edit context.
        /// </summary>
        public DeviceUiHostViewModelBase DeviceUiHostViewModel { get; set; }

        /// <summary>
        /// Gets or sets the edit context this one is nested in (a window's with OK/Apply/Cancel): a good commit leaves the changes there.
        /// </summary>
        public EditContext ParentEditContext { get; set; }

        /// <summary>
        /// Gets a value indicating whether the edit context holds changes.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return this._HasChanges;
            }

            private set
            {
                if (this._HasChanges == value)
                {
                    return;
                }

                this._HasChanges = value;
                this.Changed?.Invoke();
                this.ActionEnabled?.Invoke(value);
            }
        }

        /// <summary>
        /// Function: Begins to apply the changes to the parent edit context.
        /// </summary>
        /// <param name="callback">Called when the commit is done.</param>
        /// <param name="asyncState">The caller's state.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginCommit(AsyncCallback callback, object asyncState)
        {
            return this._UiDmsHandler.BeginCommitEditContext(true, callback, asyncState);
        }

        /// <summary>
        /// Function: Ends the commit; a failed commit keeps the changes that failed and reports their parameters.
        /// </summary>
        /// <param name="asyncResult">The result of BeginCommit.</param>
        public void EndCommit(IAsyncResult asyncResult)
        {
            CommitResult commitResult = this._UiDmsHandler.EndCommitEditContext(asyncResult);
            if (commitResult != null && commitResult.ResultCode != StatusCode.Good)
            {
                throw new FdiException("Commit failed for " + string.Join(", ", commitResult.FailedParameters.Select(p => string.Format("{0} ({1}): {2}", p.Label, p.Name, p.ErrorMessage))));
            }

            if (this.HasChanges && this.ParentEditContext != null)
            {
                this.ParentEditContext.HasChanges = true;
            }

            this.HasChanges = false;
        }

        /// <summary>
        /// Function: Begins to discard the changes.
        /// </summary>
        /// <param name="callback">Called when the changes are discarded.</param>
        /// <param name="asyncState">The caller's state.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginRevert(AsyncCallback callback, object asyncState)
        {
            return this._UiDmsHandler.BeginCommitEditContext(false, callback, asyncState);
        }

        /// <summary>
        /// Function: Ends the revert.
        /// </summary>
        /// <param name="asyncResult">The result of BeginRevert.</param>
        public void EndRevert(IAsyncResult asyncResult)
        {
            this._UiDmsHandler.EndCommitEditContext(asyncResult);
            this.HasChanges = false;
        }

        /// <summary>
        /// Closes the edit context on the server; its changes are discarded.
        /// </summary>
        public void Dispose()
        {
            if (this._UiDmsHandler == null)
            {
                return;
            }

            this._UiDmsHandler.ParametersWritten -= this.OnParametersWritten;
            this._UiDmsHandler.ActionInProgressChanged -= this.OnActionInProgressChanged;
            this._UiDmsHandler.BeginCloseEditContext(null, null);
            this._UiDmsHandler = null;
        }

        /// <summary>
        /// A write through the device model was good: the edit context holds changes.
        /// </summary>
        private void OnParametersWritten()
        {
            this.HasChanges = true;
        }

        /// <summary>
        /// An action of this edit context starts or ends: the host that runs it stays out of the observer mode the Business Object announces to every UI.
        /// </summary>
        /// <param name="inProgress">true while the action runs</param>
        private void OnActionInProgressChanged(bool inProgress)
        {
            if (this.DeviceUiHostViewModel != null)
            {
                this.DeviceUiHostViewModel.IsActionInProgress = inProgress;
            }
        }
    }
}

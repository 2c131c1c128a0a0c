/*
 * Caches the latest value and status code that the server pushed for one node path and forwards
 * each update to handlers of DataUpdated. A handler added after at least one update is replayed
 * the cached value at once, so it does not wait for the next server change.
 */
using System;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;

namespace Fdi.Ui.DataModel
{
    internal sealed class DataItem
    {
        private event EventHandler<DataUpdateEventArgs> _dataUpdatedEventHandler;

        private          DataValue _serverValue;
        private          StatusCode _serverStatusCode;
        private          bool _dataUpdateRecevied;

        internal DataItem(string nodePath)
        {
            NodePath         = nodePath;
            // The status stays UncertainInitialValue until ValueUpdatedByServer or the StatusCode
            // setter replaces it.
            _serverStatusCode = StatusCode.UncertainInitialValue;
            RefCount         = 1;
        }

        internal string NodePath { get; private set; }
        /// <summary>
        /// Starts at 1 for the creator; this class never changes it.
        /// </summary>
        internal int RefCount { get; set; }
        internal event EventHandler<DataUpdateEventArgs> DataUpdated
        {
            add
            {
                _dataUpdatedEventHandler += value;
                // The replay goes only to the handler being added, not to the handlers already
                // attached, and only if the server has delivered a value.
                if (_dataUpdateRecevied)
                {
                    value(this, new DataUpdateEventArgs(NodePath, _serverValue, _serverStatusCode));
                }
            }

            remove
            {
                if (_dataUpdatedEventHandler != null)
                {
                    _dataUpdatedEventHandler -= value;
                }
            }
        }

        internal void ValueUpdatedByServer(DataValue value, uFDI.Infrastructure.DeviceAccess.StatusCode statusCode)
        {
            // Set before the event is raised, so a handler added from inside that event also gets
            // the cached value.
            _dataUpdateRecevied = true;

            _serverStatusCode = statusCode;
            _serverValue     = value;

            _dataUpdatedEventHandler?.Invoke(this,
                                             new DataUpdateEventArgs(NodePath, _serverValue, statusCode));
        }

        internal StatusCode StatusCode
        {
            get { return _serverStatusCode; }
            // Changes only the cached status: it raises no event and does not count as a received
            // update, so it is not replayed to new handlers.
            set { _serverStatusCode = value; }
        }
    }
}

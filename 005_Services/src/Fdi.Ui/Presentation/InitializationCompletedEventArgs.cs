/*
 * Carries the outcome of a renderer's initialization: a null Exception means success, and a
 * non-null one holds the failure.
 */
using System;

namespace Fdi.Ui.Presentation {
    class InitializationCompletedEventArgs : EventArgs {
        internal Exception Exception { get; private set; }

        internal InitializationCompletedEventArgs(Exception exception) {
            Exception = exception;
        }
    }
}

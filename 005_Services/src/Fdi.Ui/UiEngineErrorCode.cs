/*
 * Wraps an integer UI engine error code in a value type with a fixed range and a readable message.
 * The constants 1 to 49 are the distinct codes, while a second group reuses those same numbers
 * under other names, so two names can denote one code and one message. Plain ints convert
 * implicitly, with the constructor enforcing the range, and ToString maps each code to a fixed
 * English sentence that UiEngineException uses as its message.
 */
using System;

namespace Fdi.Ui
{
	/// <summary>
	/// A default-constructed instance holds 0, which has no named constant but still passes the
	/// constructor's range check.
	/// </summary>
	public struct UiEngineErrorCode
	{
		/// <summary>
		/// Primary codes: each value from 1 to 49 appears exactly once in this block, and these are
		/// the names ToString matches on.
		/// </summary>
		public const int UidRendererDoomed = 1;
		public const int InvalidPluginIdentifier = 2;
		public const int GetUipStartupInfoFailed = 3;
		public const int FailedToLoadUipAssembly = 4;
		public const int UipObjectNotFoundInAssembly = 5;
		public const int FailedToCreateUipObject = 6;
		public const int FailedToInitializeUipObject = 7;
		public const int FailedToShowUip = 8;
		public const int UnhandledExceptionWhileClosingModalUip = 9;
		public const int CannotOpenUipBeforePreviousInstanceIsClosed = 10;
		public const int CannotOpenModalUipIfSameUipIsAlreadyOpen = 11;
		public const int FailedToSubscribeForLayouts = 12;
		public const int InvalidSubscribeResults = 13;
		public const int FailedUnsubscribeForLayouts = 14;
		public const int InvalidUnubscribeResults = 15;
		public const int InvalidNodePath = 16;
		public const int FailedToSubscribeForParameters = 17;
		public const int FailedToUnsubscribeForParameters = 18;
		public const int FailedToWriteValuesToServer = 19;
		public const int FailedToCancelWrite = 20;
		public const int InvalidWriteResults = 21;
		public const int InvalidSubscriptionIdReceived = 22;
		public const int FailedToCreateSubscriptionChannel = 23;
		public const int InvalidLayoutInformation = 24;
		public const int ActionExecutionFailed = 25;
		public const int ActionCancellationRequested = 26;
		public const int PendingActionWindowAlreadyClosed = 27;
		public const int PendingActionWindowInInvalidState = 28;
		public const int InvalidActionRequest = 29;
		public const int PreEditActionFailed = 30;
		public const int PostEditActionFailed = 31;
		public const int FailedToWriteParameterToEditContext = 32;
		public const int FailedToDeleteSubscriptionChannel = 33;
		public const int ActionExecutionFailedDueToInnerActionFailure = 34;
		public const int AbortingPendingAction = 35;
		public const int FailedToCloseUip = 36;
		public const int UipRefusesToClose = 37;
		public const int RefuseToAbortActionExecution = 38;
		public const int FailedToCreateRootMenuView = 39;
		public const int FailedToHostUipService = 40;
		public const int FailedToLaunchUipHostProcess = 41;
		public const int UipHostProcessStartupTimeout = 42;
		public const int UipInUnexpectedStateException = 43;
		public const int UipDoomed = 44;
		public const int UipOpeningAborted = 45;
		public const int UipServiceCallbackOperationInvocationNotAllowed = 46;
		public const int UipHostProcessCrashed = 47;
		public const int FailedToCreateUipHostWindow = 48;
		public const int UnknownUipServiceError = 49;

		// Names the engine uses for the codes above.
		public const int NoViewsFactoryMenuFound = FailedToCreateRootMenuView;
		/// <summary>
		/// Each alias compares equal to its target: for instance InitializationFailed and
		/// InternalError are both 12, the same as FailedToSubscribeForLayouts, and all three yield
		/// "Failed to subscribe for layout updates".
		/// </summary>
		public const int DisplayChangeFailed = InvalidLayoutInformation;
		public const int InitializationFailed = FailedToSubscribeForLayouts;
		public const int InternalError = FailedToSubscribeForLayouts;
		public const int ErrorCreateLayoutSubscription = FailedToCreateSubscriptionChannel;
		public const int ErrorInvalidSubscriptionId = InvalidSubscriptionIdReceived;
		public const int FailedToHandleActionRequest = InvalidActionRequest;
		public const int ActionReturnedError = ActionExecutionFailed;
		public const int OtherUidParsingError = InvalidLayoutInformation;
		public const int UidRendererFailure = UidRendererDoomed;
		/// <summary>
		/// InvalidState and InvalidInternalState are both 43, so a handler cannot tell them apart
		/// by the code alone.
		/// </summary>
		public const int InvalidState = UipInUnexpectedStateException;
		public const int InvalidInternalState = UipInUnexpectedStateException;
		public const int UIPConstructionError = GetUipStartupInfoFailed;
		public const int UipNotFound = FailedToLoadUipAssembly;
		public const int HostUipServiceError = FailedToHostUipService;
		public const int HostProcessStartError = FailedToLaunchUipHostProcess;
		public const int HostProcessInitializeTimeoutError = UipHostProcessStartupTimeout;
		public const int UipReportedExceptionWhileWaitingForUipOpening = FailedToShowUip;
		public const int UipClosedBeforeCompletingOpen = UipOpeningAborted;
		public const int UnexpectedExceptionWhileClosingUip = FailedToCloseUip;
		public const int UipRejectedCloseRequest = UipRefusesToClose;
		public const int UipCrashedUnexpectedly = UipHostProcessCrashed;

		/// <summary>
		/// Exclusive upper bound for the constructor's check; a new code at 50 or above needs this
		/// raised first, or constructing it throws.
		/// </summary>
		private const int NextErrorCode = 50;

		/// <summary>
		/// Set once in the constructor, so equality and hashing stay stable when instances are used
		/// as dictionary keys.
		/// </summary>
		private readonly int _errorCode;

		public UiEngineErrorCode(int errorCode)
		{
			// Accepts 0 through 49 inclusive: 49 passes, while 50 or -1 throws ArgumentException
			// naming the value.
			if (errorCode < 0 || errorCode >= NextErrorCode)
			{
				throw new ArgumentException("Illegal UIEngine error code " + errorCode);
			}
			_errorCode = errorCode;
		}

		/// <summary>
		/// Lets a constant such as FailedToShowUip be passed wherever the struct is expected; the
		/// range check still runs, so an out-of-range int throws at the conversion.
		/// </summary>
		public static implicit operator UiEngineErrorCode(int errorCode)
		{
			return new UiEngineErrorCode(errorCode);
		}

		/// <summary>
		/// Matches against a raw int directly, so code == UiEngineErrorCode.UipDoomed needs no
		/// conversion and the int is not range-checked.
		/// </summary>
		public static bool operator ==(UiEngineErrorCode x, int y)
		{
			return x._errorCode == y;
		}

		public static bool operator !=(UiEngineErrorCode x, int y)
		{
			return x._errorCode != y;
		}

		/// <summary>
		/// Value equality on the raw code, so aliases such as UipNotFound and
		/// FailedToLoadUipAssembly (both 4) are equal.
		/// </summary>
		public bool Equals(UiEngineErrorCode other)
		{
			return _errorCode == other._errorCode;
		}

		/// <summary>
		/// Null or a boxed int returns false; only a boxed UiEngineErrorCode reaches the value
		/// comparison.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is UiEngineErrorCode))
			{
				return false;
			}

			return Equals((UiEngineErrorCode)obj);
		}

		/// <summary>
		/// The raw code is its own hash, consistent with Equals comparing values.
		/// </summary>
		public override int GetHashCode()
		{
			return _errorCode;
		}

		/// <summary>
		/// Switches on the primary constants only, since aliases share their values and could not
		/// form separate case labels; an alias therefore gets its target's sentence, e.g.
		/// UipCrashedUnexpectedly (47) yields "The UIP host process is crashed."
		/// </summary>
		public override string ToString()
		{
			switch (_errorCode)
			{
				case UidRendererDoomed:
					return "Uid Renderer is in doomed state - all further calls to it will cause this exception";

				case InvalidPluginIdentifier:
					return "The device description contains an invalid plugin identifier.";

				case GetUipStartupInfoFailed:
					return "Host failed to deliver UipStartupInfo";

				case FailedToLoadUipAssembly:
					return "Failed to load UipAssembly";

				case UipObjectNotFoundInAssembly:
					return "Uip object not found in assembly";

				case FailedToCreateUipObject:
					return "Failed to create UIP object";

				case FailedToInitializeUipObject:
					return "Failed to initialize UIP object";

				case FailedToShowUip:
					return "Failed to show UIP";

				case UnhandledExceptionWhileClosingModalUip:
					return "Unhandled exception while closing modal UIP";

				case CannotOpenModalUipIfSameUipIsAlreadyOpen:
					return "Cannot open modal UIP if same UIP is already opened";

				case CannotOpenUipBeforePreviousInstanceIsClosed:
					return "Cannot open UIP before previous instance is closed";

				case FailedToCreateSubscriptionChannel:
					return "Failed to create subscription channel";

				case InvalidSubscriptionIdReceived:
					return "Invalid subscription id received";

				case FailedToSubscribeForLayouts:
					return "Failed to subscribe for layout updates";

				case InvalidSubscribeResults:
					return "Invalid subscribe results received";

				case FailedUnsubscribeForLayouts:
					return "Failed to unsubscribe for layout updates";

				case InvalidUnubscribeResults:
					return "Invalid unsubscribe results received";

				case InvalidNodePath:
					return "Invalid nodepath identified";

				case FailedToSubscribeForParameters:
					return "Failed to subscribe for data updates";

				case FailedToUnsubscribeForParameters:
					return "Failed to unsubscribe for data updates";

				case FailedToWriteValuesToServer:
					return "Failed to write values to server";

				case FailedToCancelWrite:
					return "Failed to cancel the write operation";

				case InvalidWriteResults:
					return "Invalid write results received";

				case InvalidLayoutInformation:
					return "Invalid layout information received";

				case ActionExecutionFailed:
					return "Failed to execute action";

				case ActionCancellationRequested:
					return "The action has been cancelled or cancellation is in progress";

				case PendingActionWindowAlreadyClosed:
					return "The pending action window has already been closed.";

				case PendingActionWindowInInvalidState:
					return "The pending action window in in an invalid state.";

				case InvalidActionRequest:
					return "An invalid action request was made to the pending action window.";

				case PreEditActionFailed:
					return "The invocatoin of a pre-edit action failed.";

				case PostEditActionFailed:
					return "The invocatoin of a post-edit action failed.";

				case FailedToWriteParameterToEditContext:
					return "Failed to write parameter to edit context";

				case FailedToDeleteSubscriptionChannel:
					return "Failed to delete subscription channel.";

				case ActionExecutionFailedDueToInnerActionFailure:
					return "Action execution failed due to inner action exeuction failure.";

				case AbortingPendingAction:
					return "Action exection is aborting.";

				case FailedToCloseUip:
					return "Failed to close uip properly.";

				case UipRefusesToClose:
					return "Uip refuses to close";

				case RefuseToAbortActionExecution:
					return "Action execution engine refuse to abort action.";

				case FailedToCreateRootMenuView:
					return "Failed to create root menu view.";

				case FailedToHostUipService:
					return "Failed to host UIP Manager service.";

				case FailedToLaunchUipHostProcess:
					return "Failed to launch UIP host process";

				case UipHostProcessStartupTimeout:
					return "Failed to start up within the specified timeout";

				case UipInUnexpectedStateException:
					return "The UIP is in an unexpected state. The host process should be closed.";

				case UipDoomed:
					return "The UIP is doomed and the host UIP process should be closed";

				case UipOpeningAborted:
					return "The UIP was closed and the host UIP process should be closed, too.";

				case UipServiceCallbackOperationInvocationNotAllowed:
					return "The UIP service callback operation invocation not allowed in its current state.";

				case UipHostProcessCrashed:
					return "The UIP host process is crashed.";

				case FailedToCreateUipHostWindow:
					return "Failed to create UIP host window.";

				case UnknownUipServiceError:
					return "An unknown error occured occured during communication between host and UIP host process.";

				// Every value from 1 to 49 has a case above, so within the allowed range only 0
				// lands here, giving "Unknown error code 0".
				default:
					return "Unknown error code " + _errorCode;
			}
		}
	}
}

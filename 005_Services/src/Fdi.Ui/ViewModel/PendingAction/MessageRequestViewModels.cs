using System;
using Fdi.Ui.Common;
using Fdi.Ui.DataModel;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Info Request" UID: shows the message until the user goes on.
    /// </summary>
    public class InfoRequestViewModel : ActionRequestViewModel
    {
        internal InfoRequestViewModel(PendingActionViewModel pendingActionViewModel, InfoRequestT infoRequest)
            : base(pendingActionViewModel.RendererState)
        {
            Prompt = infoRequest.Message;
            Buttons = new[] { new ButtonViewModel(pendingActionViewModel.OkText, pendingActionViewModel.NextCommand) };
        }

        internal override string CreateResponseUidXml()
        {
            return CreateResponseUidXmlHelper(ActionResponseType.InfoResponse, new ResponseT());
        }
    }

    /// <summary>
    /// Shows an error of the pending action; OK runs the given continuation.
    /// </summary>
    public class ErrorRequestViewModel : ActionRequestViewModel
    {
        internal ErrorRequestViewModel(PendingActionViewModel pendingActionViewModel, string errorMessage, Action okPressed)
            : base(pendingActionViewModel.RendererState)
        {
            Prompt = errorMessage;
            Buttons = new[] { new ButtonViewModel(pendingActionViewModel.OkText, new DelegateCommand(parameter => okPressed())) };
        }

        /// <summary>
        /// An error ends the action: its response is the abort response.
        /// </summary>
        internal override string CreateResponseUidXml()
        {
            return CreateResponseUidXmlHelper(ActionResponseType.AbortResponse, new ResponseT());
        }
    }
}

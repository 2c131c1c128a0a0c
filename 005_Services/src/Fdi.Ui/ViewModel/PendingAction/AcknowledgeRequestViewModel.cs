using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Acknowledgement Request" UID.
    /// </summary>
    public class AcknowledgeRequestViewModel : ActionRequestViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AcknowledgeRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this instance.
        /// </param>
        /// <param name="acknowledgementRequest">
        /// The parameters of the acknowledgement request.
        /// </param>
        internal AcknowledgeRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            AcknowledgementRequestT acknowledgementRequest)
            : base(pendingActionViewModel.RendererState)
        {
            this.Prompt = acknowledgementRequest.Message;

            // Abort is placed before Next, and the view receives the buttons in this array order.
            this.Buttons = new[]
            {
                new ButtonViewModel(pendingActionViewModel.AbortText, pendingActionViewModel.AbortCommand),
                new ButtonViewModel(pendingActionViewModel.NextText, pendingActionViewModel.NextCommand)
            };
        }

        /// <summary>
        /// Creates the response unique id xml.
        /// </summary>
        /// <returns>
        /// The response uid xml.
        /// </returns>
        /// <remarks> The Acknowledge Response is an empty response as per FDI Method Protocol (specification)
        /// Part VII, Table 10 </remarks>
        internal override string CreateResponseUidXml()
        {
            // The content is an empty ResponseT, as for abort; only the AcknowledgementResponse
            // element name tells the client which response this is.
            return CreateResponseUidXmlHelper(ActionResponseType.AcknowledgementResponse, new ResponseT());
        }
    }
}

using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Abort Request" UID.
    /// </summary>
    public class AbortRequestViewModel : ActionRequestViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AbortRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this instance.
        /// </param>
        /// <param name="abortRequest">
        /// The parameters of the abort request.
        /// </param>
        internal AbortRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            AbortRequestT abortRequest)
            : base(pendingActionViewModel.RendererState)
        {
            this.Prompt = abortRequest.Message;

            // The only button is OK, wired to the Next command, so the user can do nothing but
            // proceed past an abort.
            this.Buttons = new[] { new ButtonViewModel(pendingActionViewModel.OkText, pendingActionViewModel.NextCommand) };
        }

        /// <summary>
        /// Creates the response unique id xml.
        /// </summary>
        /// <returns>
        /// The response uid xml.
        /// </returns>
        /// <remarks> The Abort Response is an empty response as per FDI Method Protocol (specification)
        /// Part VII, Table 9 </remarks>
        internal override string CreateResponseUidXml()
        {
            // An empty ResponseT is sent because the abort response has no content; only the
            // AbortResponse element name marks what kind of response it is.
            return CreateResponseUidXmlHelper(ActionResponseType.AbortResponse, new ResponseT());
        }
    }
}

/*
 * WCF service running as one shared instance that accepts concurrent calls without using a
 * synchronization context; it only supplies the duplex callback channel to its base.
 */
using System.ServiceModel;

namespace Fdi.Ui.DefaultUipManager
{
    [
    ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        UseSynchronizationContext = false)
    ]
    public class UipService : UipServiceBase
    {
        public UipService(IUipInfo uipInfo)
            : base(uipInfo)
        {
        }

        /// <summary>
        /// Returns the client's callback proxy from the operation context of the current call.
        /// </summary>
        protected override IUipServiceCallbackContract GetCallbackChannel(OperationContext operationContext)
        {
            return operationContext.GetCallbackChannel<IUipServiceCallbackContract>();
        }
    }
}

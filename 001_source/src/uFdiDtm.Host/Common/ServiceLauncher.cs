using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using uFdiDtm.Host.Logging;

namespace uFdiDtm.Host.Common
{
    public enum BindingType
    {
        NetPipe = 0,
        Tcp = 1,
        Http = 2
    }

    /// <summary>
    /// Hosts WCF services on net.tcp endpoints and opens them with a few retries.
    /// </summary>
    public class ServiceLauncher
    {
        #region Public Methods

        /// <summary>
        /// A null serviceHost gets a new host built and assigned. A non-null one is only reopened.
        /// The host is assigned before it is opened, so a later call with the same variable takes
        /// the reopen branch even if this open threw.
        /// </summary>
        public static void LaunchService(string hostAddress, string portNumber, string serviceName, Type serviceClassType, Type serviceContractType, ref ServiceHost serviceHost)
        {
            Logger.LogInfo("uFdiDtm.Host.ServiceDispatcher", "(+) LaunchService(string hostAddress, string portNumber, string serviceName, Type serviceClassType, Type serviceContractType, ref ServiceHost serviceHost)");
            // If the service has been launced, the serviceHost variable has been set.
            // We don't need to launch the service again, but open the existing serviceHost object
            if (serviceHost != null)
            {
                try
                {
                    // A failed reopen is only logged. A failed first open propagates to the
                    // caller.
                    OpenServiceHost(serviceHost);
                }
                catch (Exception exception)
                {                    
                    Logger.LogError("uFdiDtm.Host.ServiceDispatcher.ServiceLauncher.LaunchService", exception.Message);
                }
            }
            else
            {
                string serviceAddress = WcfConfigHelper.GetEndPointAddress(BindingType.Tcp, hostAddress, portNumber, serviceName);

                //GetNetTcpBinding is an utility method to get a suitable binding.
                NetTcpBinding binding;
                WcfConfigHelper.GetNetTcpBinding(out binding);

                //GetServiceThrottlingBehavior is an utility method to provide throttling behavior for WCF service                
                ServiceThrottlingBehavior serviceBehavior;
                WcfConfigHelper.GetServiceThrottlingBehavior(out serviceBehavior);

                //create a ServiceHost instance
                serviceHost = new ServiceHost(serviceClassType, new Uri(serviceAddress));
                //add service throttling behavior
                serviceHost.Description.Behaviors.Add(serviceBehavior);

                //add a service endpoint
                serviceHost.AddServiceEndpoint(serviceContractType, binding, serviceAddress);

                //open the host and plan to make it accessible for client connections                
                OpenServiceHost(serviceHost);                
            }
            Logger.LogDebug("uFdiDtm.Host.ServiceDispatcher", string.Format("Launch Service: Host [{0}] - Service Name [{1}]", hostAddress, serviceName));
            Logger.LogInfo("uFdiDtm.Host.ServiceDispatcher", "(-) LaunchService(string hostAddress, string portNumber, string serviceName, Type serviceClassType, Type serviceContractType, ref ServiceHost serviceHost)");
        }

        /// <summary>
        /// Tries Open up to 3 times. A retry only makes sense while the host is still Created. Once
        /// Open has moved it to another state (for example Faulted), the exception is rethrown at
        /// once.
        /// </summary>
        private static void OpenServiceHost(ServiceHost serviceHost)
        {
            if (serviceHost == null)
                return;
            bool result = false;
            int numberOfRetry = 3;
            while (!result && numberOfRetry > 0)
            {
                try
                {
                    serviceHost.Open();
                    result = true;
                }
                catch (Exception exception)
                {
                    Logger.LogError("uFdiDtm.Host.ServiceDispatcher.ServiceLauncher.OpenServiceHost", exception.Message);
                    numberOfRetry--;
                    // The third failure, or any failure that left the host out of Created, goes to
                    // the caller.
                    if (serviceHost.State != CommunicationState.Created || numberOfRetry == 0)
                        throw;
                }
            }
        } 
        #endregion
    }
}

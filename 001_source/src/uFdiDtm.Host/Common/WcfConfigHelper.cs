/*
 * Builds WCF settings for net.tcp hosting: a binding with security off and its timeouts, quotas
 * and message size at their maximums, a throttling behavior with no practical cap, and an endpoint
 * address from a literal IP, port and service name. It also keeps a lock-guarded, process-wide map
 * from endpoint address to channel factory objects.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace uFdiDtm.Host.Common
{
    public class WcfConfigHelper
    {
        #region Public Methods
        private static Dictionary<string, object> _ListChannelFactory = new Dictionary<string, object>();
        public static void GetNetTcpBinding(out NetTcpBinding netTcpBinding)
        {
            netTcpBinding = new NetTcpBinding();
            netTcpBinding.Security.Mode = SecurityMode.None;
            netTcpBinding.ReceiveTimeout = TimeSpan.MaxValue;
            netTcpBinding.OpenTimeout = TimeSpan.MaxValue;
            if (netTcpBinding.ReliableSession != null)
            {
                netTcpBinding.ReliableSession.InactivityTimeout = TimeSpan.MaxValue;
            }
            netTcpBinding.SendTimeout = TimeSpan.FromMilliseconds(int.MaxValue);
            netTcpBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            netTcpBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            netTcpBinding.MaxReceivedMessageSize = int.MaxValue; 
        }
        public static void GetServiceThrottlingBehavior(out ServiceThrottlingBehavior serviceThrottlingBehavior)
        {
            serviceThrottlingBehavior = new ServiceThrottlingBehavior();
            // Both caps are int.MaxValue, so throttling never limits sessions or calls in
            // practice.
            serviceThrottlingBehavior.MaxConcurrentSessions = int.MaxValue;
            serviceThrottlingBehavior.MaxConcurrentCalls = int.MaxValue;
        }

        public static string GetEndPointAddress(BindingType bindingType, string hostAddress, string portNumber, string serviceName)
        {
            // Only BindingType.Tcp sets a scheme; NetPipe and Http leave it empty, giving an
            // address that starts with "://".
            string schemeName = "";
            if (bindingType == BindingType.Tcp)
            {
                schemeName = "net.tcp";
            }

            string finalHostAddress = GetAddress(hostAddress);

            return string.Format("{0}://{1}:{2}/{3}",
                                                schemeName,
                                                finalHostAddress,
                                                portNumber,
                                                serviceName);
        }

        /// <summary>
        /// Accepts only literal IP addresses; host names such as "localhost" fail TryParse and fall
        /// through to an empty string.
        /// </summary>
        private static string GetAddress(string hostAddress)
        {
            IPAddress hostAdress;
            if (IPAddress.TryParse(hostAddress, out hostAdress))
            {
                switch (hostAdress.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        return hostAddress;
                    case AddressFamily.InterNetworkV6:
                        // IPv6 literals are bracketed so their colons are not read as the port
                        // separator, e.g. "::1" becomes "[::1]".
                        return "[" + hostAddress + "]";
                }
            }
            return string.Empty;
        }

        public static void RegisterChannelFactory(string endPointAddress, object channelFactory)
        {
            lock(_ListChannelFactory)
            {
                // Dictionary.Add throws on a duplicate or null address, so each endpoint can be
                // registered only once.
                _ListChannelFactory.Add(endPointAddress, channelFactory);
            }            
        }

        public static object GetChannelFactory(string endPointAddress)
        {
            object channelFactory;

            lock (_ListChannelFactory)
            {
                // TryGetValue leaves channelFactory null for an unregistered address, so callers
                // get null rather than an exception.
                _ListChannelFactory.TryGetValue(endPointAddress, out channelFactory);
            }

            return channelFactory;
        }

        #endregion
    }
    
}

/*
 * Hosts a UipService on a WCF named-pipe endpoint whose address is unique within the process.
 * UipServiceHostBase is a ServiceHost around one service instance that publishes its endpoint
 * address through UipServiceContractUri. UipServiceHost numbers each new host from a static
 * counter, builds the address from that number and adds a single IUipServiceContract endpoint with
 * an open-ended binding.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.ServiceModel;

namespace Fdi.Ui.DefaultUipManager
{
    /// <summary>
    ///     Hosts the <see cref="UipService" /> instance.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    internal class UipServiceHost : UipServiceHostBase
    {
        #region static fields and consts

        /// <summary>
        /// {0} receives the per-host counter value.
        /// </summary>
        private const string ServiceUriFormat = "net.pipe://localhost/fieldcomm.org/fdi.ui.uipmanager/{0}/v.1.1";
        /// <summary>
        /// Shared by every host in the process; the first host gets id 1 and the next 2, so each
        /// one gets its own pipe address.
        /// </summary>
        private static int _nextId = 1;

        #endregion static fields and consts

        #region Instance fields and consts

        private readonly Uri _serviceUri;

        #endregion Instance fields and consts

        #region Constructors and destructor

        public UipServiceHost(UipService hostingService)
            : base(hostingService)
        {
            int id = _nextId++;

            _serviceUri = new Uri(string.Format(CultureInfo.InvariantCulture, ServiceUriFormat, id));

            // No transport security, unlimited timeouts and messages up to int.MaxValue bytes, so
            // the binding doesn't cut off long UIP calls or large messages.
            var uipServiceBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                OpenTimeout = TimeSpan.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                CloseTimeout = TimeSpan.MaxValue,
                SendTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue
            };

            Type contractType = typeof(IUipServiceContract);

            AddServiceEndpoint(contractType, uipServiceBinding, _serviceUri);
        }

        #endregion Constructors and destructor

        #region Properties

        public override Uri UipServiceContractUri => _serviceUri;

        #endregion Properties
    }

    /// <summary>
    /// Base for hosts built around one existing service instance; callers read
    /// UipServiceContractUri to learn where to connect.
    /// </summary>
    public abstract class UipServiceHostBase : ServiceHost
    {
        #region Constructors and destructor

        protected UipServiceHostBase(object serviceInstance)
            : base(serviceInstance)
        { }

        #endregion Constructors and destructor

        #region Properties

        public abstract Uri UipServiceContractUri { get; }

        #endregion Properties
    }
}

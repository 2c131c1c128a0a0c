/*
 * Resource information that also carries the session's client callback.
 */
using uFdiDtm.DataContracts;
using uFdiDtm.Interfaces;

namespace uFdiDtm.Host.Common
{
    public class ClientResourceInfo : ResourceInfo
    {
        public ISessionServicesCallback ServiceCallback { get; set; }
    }
}

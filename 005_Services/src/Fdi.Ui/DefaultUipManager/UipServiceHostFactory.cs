/*
 * Process-wide singleton that, for each UIP info, wraps it in a new UipService and returns a new
 * UipServiceHost for it; the host is returned unopened.
 */
using uFDI.Infrastructure;
using uFDI.Infrastructure.Dtm.Ui;

namespace Fdi.Ui.DefaultUipManager
{
    internal class UipServiceHostFactory : IUipServiceHostFactory
    {
        private static readonly UipServiceHostFactory _instance;

        /// <summary>
        /// Runs once, so Instance is ready on first use of the type and the private constructor
        /// blocks other instances.
        /// </summary>
        static UipServiceHostFactory()
        {
            _instance = new UipServiceHostFactory();
        }

        private UipServiceHostFactory() { }

        public static UipServiceHostFactory Instance => _instance;

        UipServiceHostBase IUipServiceHostFactory.CreateServiceHost(IUipInfo uipInfo)
        {
            return new UipServiceHost(new UipService(uipInfo));
        }
    }
}

/*
 * Holds the settings used to host a UIP: a map from processor architecture to host executable
 * name, the factory for service hosts, optional account credentials, a process timeout and an
 * application user model id. The constructor substitutes a default for each omitted table or
 * factory, checks the password, and assigns every property once; the private setters keep the
 * values fixed afterwards.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Security;

namespace Fdi.Ui.DefaultUipManager
{
    public class UipHostingSettings
    {
        /// <summary>
        /// Built once by the static constructor, so every instance created without its own table
        /// exposes this same dictionary object through UipHostApplications.
        /// </summary>
        private static readonly IDictionary<ProcessorArchitecture, string> _defaultUipHostApplications;

        static UipHostingSettings()
        {
            // Default host executable per architecture; an architecture other than MSIL, Amd64 or
            // X86 has no entry here.
            _defaultUipHostApplications = new Dictionary<ProcessorArchitecture, string>
                                              {
                                                  {
                                                      ProcessorArchitecture.MSIL,
                                                      "uFdi.UipHost.MSIL.exe"
                                                      },
                                                  {
                                                      ProcessorArchitecture.Amd64,
                                                      "uFdi.UipHost.x64.exe"
                                                      },
                                                  {
                                                      ProcessorArchitecture.X86,
                                                      "uFdi.UipHost.X86.exe"
                                                      }
                                              };
        }

        public UipHostingSettings(
            IDictionary<ProcessorArchitecture, string> uipHostApplications = null,
            IUipServiceHostFactory uipServiceHostFactory = null,
            string domain = null,
            string userName = null,
            SecureString password = null,
            uint uipHostProcessConnectTimeoutInMs = 45000,
            string uipHostApplicationUserModelId = "")
        {
            UipHostApplications = uipHostApplications ?? _defaultUipHostApplications;
            // Falls back to the shared singleton factory when none is supplied.
            UipServiceHostFactory = uipServiceHostFactory ?? Fdi.Ui.DefaultUipManager.UipServiceHostFactory.Instance;
            Domain = domain;
            UserName = userName;
            // A null password is accepted, but a non-null one must already be made read-only by
            // the caller, otherwise construction fails with ArgumentException.
            if (password != null && !password.IsReadOnly())
            {
                throw new System.ArgumentException("Argument 'password' must be null or a read-only SecureString.");
            }
            Password = password;
            // The constructor's connect-timeout argument, 45000 ms (45 s) by default, is stored
            // under the initialize-timeout name.
            UipHostProcessInitializeTimeoutInMs = uipHostProcessConnectTimeoutInMs;
            UipHostApplicationUserModelId = uipHostApplicationUserModelId;
        }

        public IDictionary<ProcessorArchitecture, string> UipHostApplications { get; private set; }

        public IUipServiceHostFactory UipServiceHostFactory { get; private set; }

        public string Domain { get; private set; }

        public string UserName { get; private set; }

        public SecureString Password { get; private set; }

        public string UipHostApplicationUserModelId { get; private set; }

        public uint UipHostProcessInitializeTimeoutInMs { get; private set; }
    }
}

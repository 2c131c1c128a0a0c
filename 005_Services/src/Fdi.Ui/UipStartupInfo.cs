using System;
using System.Linq;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui
{
	/// <summary>
	/// Provides information that a host should supply when starting a UIP.
	/// </summary>
	public sealed class UipStartupInfo
	{
		/// <summary>
		/// The property name for local client data path in host properties.
		/// </summary>
		internal const string LocalClientDataPathKey = "LocalClientDataPath";

		/// <summary>
		/// Creates a new UipStartupInfo object.
		/// </summary>
		/// <param name="assemblyPath">The path to the UIP assembly</param>
		/// <param name="title">The title for the UIP</param>
		/// <param name="requiresModalUi">Specifies if the UIP requires a modal window</param>
		/// <param name="systemLabel">The label given to the FDT based system in EDD xml</param>
		/// <param name="deviceAccess">An object that provides access to device services such as seriallizer, config and monitoring</param>
		/// <param name="userSettings">An object that provides information about user configured parameters</param>
		/// <param name="hostProperties">The list of properties defined by host application</param>
		/// <param name="cpuInformation">the string formated information gathered for cpu</param>
		public UipStartupInfo(string assemblyPath, string title, bool requiresModalUi, string systemLabel, IDeviceAccess deviceAccess, IUserSettings userSettings, uDTMList<HostProperty> hostProperties, string cpuInformation)
		{
			if (assemblyPath == null)
			{
				throw new ArgumentNullException("assemblyPath");
			}

			if (deviceAccess == null)
			{
				throw new ArgumentNullException("deviceAccess");
			}

			if (userSettings == null)
			{
				throw new ArgumentNullException("userSettings");
			}

			// DeviceModel and AccessControl must also be present. The exception names the member
			// rather than a parameter.
			if (deviceAccess.DeviceModel == null)
			{
				throw new ArgumentNullException("DeviceModel");
			}

			if (deviceAccess.AccessControl == null)
			{
				throw new ArgumentNullException("AccessControl");
			}

			if (hostProperties == null)
			{
				throw new ArgumentNullException("hostProperties");
			}

			// This runs after the null check, so AreHostPropertiesValid never receives null.
			// Title, systemLabel and cpuInformation are not checked and may be null.
			if (!AreHostPropertiesValid(hostProperties))
			{
				throw new FdiInvalidArgumentsException("hostProperties does not contain valid LocalClientDataPath.");
			}

			this.AssemblyPath = assemblyPath;
			this.Title = title;
			this.RequiresModalUi = requiresModalUi;
			this.SystemLabel = systemLabel;
			this.DeviceAccess = deviceAccess;
			this.UserSettings = userSettings;
			this.HostProperties = hostProperties;
			// CpuInformation is the only property that can be replaced after construction.
			this.CpuInformation = cpuInformation;
		}

		/// <summary>
		/// Absolute path of the UIP assembly
		/// </summary>
		public string AssemblyPath { get; }

		/// <summary>
		/// Title for the UIP
		/// </summary>
		public string Title { get; }

		/// <summary>
		/// Indicates if the UIP requires a modal window
		/// </summary>
		public bool RequiresModalUi { get; }

		/// <summary>
		/// The label given to the FDT based system in EDD xml
		/// </summary>
		public string SystemLabel { get; }

		/// <summary>
		/// Provides access to device services such as seriallizer, config and monitoring
		/// </summary>
		public IDeviceAccess DeviceAccess { get; }

		/// <summary>
		/// Provides information about user configured parameters.
		/// </summary>
		public IUserSettings UserSettings { get; }

		/// <summary>
		/// Provides the list of properties defined by host application.
		/// </summary>
		public uDTMList<HostProperty> HostProperties { get; }

		/// <summary>
		/// provides the string formated information gathered for cpu.
		/// </summary>
		public string CpuInformation { get; set; }
		/// <summary>
		/// Valid only when the first entry whose key is exactly "LocalClientDataPath" (ordinal,
		/// case-sensitive) has a non-empty value. A later duplicate with a value does not count. A
		/// missing key gives null and so fails.
		/// </summary>
		private bool AreHostPropertiesValid(uDTMList<HostProperty> hostProperties)
		{
			return
				!string.IsNullOrEmpty(hostProperties.FirstOrDefault(x =>
					x.Key == LocalClientDataPathKey)?.Value);
		}
	}
}

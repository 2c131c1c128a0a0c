using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Schema;
using Fdi.Ui.DefaultDeviceWindowFactory;
using Fdi.Ui.DefaultUipManager;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui
{
	/// <summary>
	/// Provides access to built-in UI management facilities.
	/// </summary>
	public sealed class UiEngine
	{
		/// <summary>
		/// Runs the private constructor once: the UID schema set, then the default view factory (absent where Fdi.Ui.View2 cannot load).
		/// </summary>
		static UiEngine()
		{
			// Catching here keeps the type initializer from failing. An escaped exception would
			// become a TypeInitializationException on every later use of UiEngine, including the
			// factory methods that do not need the schema or views.
			try
			{
				// Only the constructor's writes to the static properties matter. The instance
				// itself is discarded.
				new UiEngine();
			}
			catch (Exception e)
			{
				// After a failure, whatever was not yet assigned stays null. That is both
				// properties if the schema failed, or only DefaultViewFactory if the view factory
				// failed.
				System.Diagnostics.Trace.WriteLine("UiEngine: default view factory not available: " + e.Message);
			}
		}

		private UiEngine()
		{
			try
			{
				// The schema is assigned before the view factory is requested, so a view factory
				// failure still leaves UidSchemaSet usable. If the resource is missing, the stream
				// is null and reading it fails.
				using (Stream schema = Assembly.GetExecutingAssembly().GetManifestResourceStream("Fdi.Ui.DataModel.Client_UID_schema.xsd"))
				{
					// With a handler supplied, Read reports schema validation events to it instead
					// of throwing. They are discarded here.
					XmlSchema xsd = XmlSchema.Read(schema, (sender, args) => { });
					var xmlSchemaSet = new XmlSchemaSet();
					xmlSchemaSet.Add(xsd);
					UidSchemaSet = xmlSchemaSet;
				}

				DefaultViewFactory = ViewsFactory.GetDefaultViewFactory();
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// The UID schema set is initialized once and returned for all other calls.
		/// </summary>
		public static XmlSchemaSet UidSchemaSet { get; private set; }

		/// <summary>
		/// This is null when the default view factory could not be created during type
		/// initialization.
		/// </summary>
		public static ViewsFactory DefaultViewFactory { get; private set; }

		/// <summary>
		/// Creates an instance of UID Manager allowing the host to render device UI.
		/// </summary>
		/// <param name="clientSite">Reference to UID manager client's client site interface.</param>
		/// <param name="uidSettings">the UID settings</param>
		/// <param name="currentCountry">the country setting of the current machine</param>
		/// <param name="currentCulture">the culture setting of the current machine</param>
		/// <returns>
		/// UIDRenderer interface object, through which host can ask for UID rendering
		/// and event notification.
		/// </returns>
		public static IDeviceInstanceUiManager CreateDeviceInstanceUiManager(
			IDeviceInstanceUiManagerClientSite clientSite,
			UidSettings uidSettings,
			RegionInfo currentCountry = null,
			CultureInfo currentCulture = null)
		{
			// DefaultViewFactory is passed as is, so the manager gets null if the factory failed
			// to load.
			DeviceInstanceUiManager instanceUiManager = new DeviceInstanceUiManager(clientSite,
				DefaultViewFactory,
				currentCountry,
				currentCulture,
				uidSettings);
			return instanceUiManager;
		}

		/// <summary>
		/// Creates an instance of DeviceWindowFactory allowing the host to show/hide windows - message boxes, input dialogs, progress bars.
		/// </summary>
		/// <param name="editContextProvider">implementation of <see cref="EditContextProvider"/></param>
		/// <param name="trace">implementation of trace service</param>
		/// <returns>
		/// IDeviceWindowFactory interface object, through which host can show device-related windows.
		/// </returns>
		[Obsolete("This method will be removed in the next release - use CreateDefaultDeviceWindowFactory with 4 parameters instead")]
		public static IDeviceWindowFactory CreateDefaultDeviceWindowFactory(
			EditContextProvider editContextProvider,
			ITrace trace)
		{
			// This uses an empty caption and no culture.
			return CreateDefaultDeviceWindowFactory(editContextProvider, trace, string.Empty);
		}

		/// <summary>
		/// Creates an instance of DeviceWindowFactory allowing the host to show/hide windows - message boxes, input dialogs, progress bars.
		/// </summary>
		/// <param name="editContextProvider">implementation of <see cref="EditContextProvider"/></param>
		/// <param name="trace">implementation of trace service</param>
		/// <param name="captionOfMessageBox">message box caption</param>
		/// <param name="currentCulture">the culture to be used by the device window factory</param>
		/// <returns>
		/// IDeviceWindowFactory interface object, through which host can show device-related windows.
		/// </returns>
		public static IDeviceWindowFactory CreateDefaultDeviceWindowFactory(
			EditContextProvider editContextProvider,
			ITrace trace,
			string captionOfMessageBox,
			CultureInfo currentCulture = null)
		{
			var deviceWindowFactory = new DeviceWindowFactory(
				editContextProvider,
				trace,
				captionOfMessageBox,
				currentCulture);
			return deviceWindowFactory;
		}

		/// <summary>
		/// Creates an instance of UipManager allowing the hosting application to execute and manage UIP execution.
		/// </summary>
		/// <param name="uipManagerClientSite">Reference to UipManager client's client site interface.</param>
		/// <param name="windowManager">the <see cref="IDeviceWindowFactory"/> implmentation</param>
		/// <param name="customViewFactory">the <see cref="ViewsFactory"/> implementation</param>
		/// <returns>
		/// Pointer to Uip manager interface object, through which host application
		/// and perform all types of UIP related operations.
		/// </returns>
		[Obsolete("This method will be removed in the next version. Use another overload instead.")]
		public static IUipManager CreateDefaultUipManager(
			IDefaultUipManagerClientSite uipManagerClientSite,
			IDeviceWindowFactory windowManager,
			ViewsFactory customViewFactory)
		{
			// Hosting settings are null here, which matches calling the newer overload without
			// settings.
			var uipManager = new UipManager(uipManagerClientSite, windowManager, null);
			return uipManager;
		}

		/// <summary>
		/// Creates an instance of UipManager allowing the hosting application to execute and manage UIP execution.
		/// </summary>
		/// <param name="uipManagerClientSite"> Reference to UipManager client's client site interface.</param>
		/// <param name="windowManager">the <see cref="IDeviceWindowFactory"/> implmentation</param>
		/// <param name="uipHostingSettings">the settings for uip hosting</param>
		/// <returns>Pointer to Uip manager interface object, through which host application and perform all types of UIP related operations.</returns>
		public static IUipManager CreateDefaultUipManager(
			IDefaultUipManagerClientSite uipManagerClientSite,
			IDeviceWindowFactory windowManager,
			UipHostingSettings uipHostingSettings = null)
		{
			var uipManager = new UipManager(uipManagerClientSite, windowManager, uipHostingSettings);
			return uipManager;
		}
	}
}

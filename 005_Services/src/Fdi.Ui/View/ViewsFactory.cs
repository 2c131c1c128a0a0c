/*
 * Base class for factories that build WPF elements for the UI view models. Every virtual Create
 * method and SetLocalizedResources forwards to one static default factory, which
 * GetDefaultViewFactory loads by reflection from Fdi.Ui.View2.dll beside this assembly; a subclass
 * overrides only the views it wants to change and inherits the rest from that default. Dispose
 * raises the internal Disposed event after Dispose(bool), and LocalizedResourcesRespository uses
 * that event to drop its cached entries for the factory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View
{
	public abstract class ViewsFactory : IDisposable
    {
		/// <summary>
		/// Shared by all instances and set only by GetDefaultViewFactory; until that has run, the
		/// forwarding methods below find it null and throw NullReferenceException.
		/// </summary>
		private static ViewsFactory _defaultViewFactory;
		#region Public Methods

		/// <summary>
		/// Called by LocalizedResourcesRespository each time it creates a resource set for this
		/// factory, culture and synchronization context; the base version hands it on to the loaded
		/// default factory.
		/// </summary>
		public virtual void SetLocalizedResources(LocalizedResources localizesResources, System.Globalization.CultureInfo currentCulture)
		{
			_defaultViewFactory.SetLocalizedResources(localizesResources, currentCulture);
		}

		public virtual FrameworkElement CreateRootMenuView(IRootMenuViewModel viewModel)
		{
			
			return _defaultViewFactory.CreateRootMenuView(viewModel);
		}

		public virtual FrameworkElement CreateRootMenuItemView(IMenuItemViewModel viewModel)
		{
			return _defaultViewFactory.CreateRootMenuItemView(viewModel);
		}

		public virtual FrameworkElement CreateUidLayoutView(IMenuLayoutViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidLayoutView(viewModel);
		}

		public virtual FrameworkElement CreateInLayoutMenuView(IInLayoutMenuViewModel viewModel)
		{
			return _defaultViewFactory.CreateInLayoutMenuView(viewModel);
		}

		public virtual FrameworkElement CreateInLayoutMenuItemView(IMenuItemViewModel viewModel)
		{
			return _defaultViewFactory.CreateInLayoutMenuItemView(viewModel);
		}

		public virtual FrameworkElement CreateUidPluginView(IPluginViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidPluginView(viewModel);
		}

		public virtual FrameworkElement CreateUidImageView(IImageViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidImageView(viewModel);
		}

		public virtual FrameworkElement CreateUidTextView(ITextViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidTextView(viewModel);
		}

		/// <summary>
		/// Unlike its neighbours it takes layout settings rather than a view model and returns an
		/// ITabView instead of a FrameworkElement.
		/// </summary>
		public virtual ITabView CreateUidTabView(UidLayoutSettings layoutSettings)
		{
			return _defaultViewFactory.CreateUidTabView(layoutSettings);
		}

		public virtual FrameworkElement CreateUidPageView(IPageViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidPageView(viewModel);
		}

		public virtual FrameworkElement CreateUidGroupView(IMenuLayoutViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidGroupView(viewModel);
		}

		public virtual FrameworkElement CreateUidChartView(IChartViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidChartView(viewModel);
		}

		public virtual FrameworkElement CreateUidGraphView(IGraphViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidGraphView(viewModel);
		}

		public virtual FrameworkElement CreateUidParameterView(IParameterViewModelBase viewModel)
		{
			return _defaultViewFactory.CreateUidParameterView(viewModel);
		}

		public virtual FrameworkElement CreateUidTableView(ITableViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidTableView(viewModel);
		}

		public virtual FrameworkElement CreateUidTableItemView(IViewModelBase viewModel)
		{
			return _defaultViewFactory.CreateUidTableItemView(viewModel);
		}

		public virtual FrameworkElement CreateUidGridView(IGridViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidGridView(viewModel);
		}

		public virtual FrameworkElement CreateUidActionView(IActionViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidActionView(viewModel);
		}

		public virtual FrameworkElement CreateUidWindowButtonView(IWindowButtonViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidWindowButtonView(viewModel);
		}

		public virtual FrameworkElement CreateUidActionAreaView(IUipActionAreaViewModel viewModel)
		{
			return _defaultViewFactory.CreateUidActionAreaView(viewModel);
		}

		public virtual FrameworkElement CreatePendingActionView(IPendingActionViewModel viewModel)
		{
			return _defaultViewFactory.CreatePendingActionView(viewModel);
		}

		public virtual FrameworkElement CreateSingleLayoutItemWindowView(ISingleLayoutItemWindowViewModel viewModel)
		{
			return _defaultViewFactory.CreateSingleLayoutItemWindowView(viewModel);
		}
		#endregion Public Methods

		#region IDisposable members

		/// <summary>
		/// Dispose(true) runs before Disposed is raised, so subscribers such as the repository
		/// cleanup are notified only after the subclass has released its resources.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
			Dispose(true);
			if (Disposed != null)
			{
				Disposed(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The event notifies the subscribers that the ViewsFactory object is disposed.
		/// This is used by LocalizedResourcesRespository to clean up the LocalizedResources corresponding to the 
		/// ViewsFactory objects
		/// </summary>
		internal event EventHandler Disposed;

		/// <summary>
		/// Empty hook for subclasses to release their own resources; it runs before Disposed fires.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion IDisposable members

		public ViewsFactory()
        {

        }

		/// <summary>
		/// Each call loads Fdi.Ui.View2.dll from this assembly's directory, creates
		/// Fdi.Ui.View.DefaultViewFactory through its parameterless constructor and replaces the
		/// shared default, so instances created earlier then forward to the newest one. A missing
		/// file or type throws, and UiEngine's static constructor catches that and leaves its
		/// default view factory unset.
		/// </summary>
		public static ViewsFactory GetDefaultViewFactory()
		{
			var asm = Assembly.LoadFrom(Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, "Fdi.Ui.View2.dll"));
			var atype = asm.GetType("Fdi.Ui.View.DefaultViewFactory");
			return _defaultViewFactory = (ViewsFactory)Activator.CreateInstance(atype);
		}
	}
}

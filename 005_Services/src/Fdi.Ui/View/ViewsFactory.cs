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
		private static ViewsFactory DefaultViewFactory;
		#region Public Methods

		public virtual void SetLocalizedResources(LocalizedResources localizesResources, System.Globalization.CultureInfo currentCulture)
		{
			DefaultViewFactory.SetLocalizedResources(localizesResources, currentCulture);
		}

		public virtual FrameworkElement CreateRootMenuView(IRootMenuViewModel viewModel)
		{
			
			return DefaultViewFactory.CreateRootMenuView(viewModel);
		}

		public virtual FrameworkElement CreateRootMenuItemView(IMenuItemViewModel viewModel)
		{
			return DefaultViewFactory.CreateRootMenuItemView(viewModel);
		}

		public virtual FrameworkElement CreateUidLayoutView(IMenuLayoutViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidLayoutView(viewModel);
		}

		public virtual FrameworkElement CreateInLayoutMenuView(IInLayoutMenuViewModel viewModel)
		{
			return DefaultViewFactory.CreateInLayoutMenuView(viewModel);
		}

		public virtual FrameworkElement CreateInLayoutMenuItemView(IMenuItemViewModel viewModel)
		{
			return DefaultViewFactory.CreateInLayoutMenuItemView(viewModel);
		}

		public virtual FrameworkElement CreateUidPluginView(IPluginViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidPluginView(viewModel);
		}

		public virtual FrameworkElement CreateUidImageView(IImageViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidImageView(viewModel);
		}

		public virtual FrameworkElement CreateUidTextView(ITextViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidTextView(viewModel);
		}

		public virtual ITabView CreateUidTabView(UidLayoutSettings layoutSettings)
		{
			return DefaultViewFactory.CreateUidTabView(layoutSettings);
		}

		public virtual FrameworkElement CreateUidPageView(IPageViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidPageView(viewModel);
		}

		public virtual FrameworkElement CreateUidGroupView(IMenuLayoutViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidGroupView(viewModel);
		}

		public virtual FrameworkElement CreateUidChartView(IChartViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidChartView(viewModel);
		}

		public virtual FrameworkElement CreateUidGraphView(IGraphViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidGraphView(viewModel);
		}

		public virtual FrameworkElement CreateUidParameterView(IParameterViewModelBase viewModel)
		{
			return DefaultViewFactory.CreateUidParameterView(viewModel);
		}

		public virtual FrameworkElement CreateUidTableView(ITableViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidTableView(viewModel);
		}

		public virtual FrameworkElement CreateUidTableItemView(IViewModelBase viewModel)
		{
			return DefaultViewFactory.CreateUidTableItemView(viewModel);
		}

		public virtual FrameworkElement CreateUidGridView(IGridViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidGridView(viewModel);
		}

		public virtual FrameworkElement CreateUidActionView(IActionViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidActionView(viewModel);
		}

		public virtual FrameworkElement CreateUidWindowButtonView(IWindowButtonViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidWindowButtonView(viewModel);
		}

		public virtual FrameworkElement CreateUidActionAreaView(IUipActionAreaViewModel viewModel)
		{
			return DefaultViewFactory.CreateUidActionAreaView(viewModel);
		}

		public virtual FrameworkElement CreatePendingActionView(IPendingActionViewModel viewModel)
		{
			return DefaultViewFactory.CreatePendingActionView(viewModel);
		}

		public virtual FrameworkElement CreateSingleLayoutItemWindowView(ISingleLayoutItemWindowViewModel viewModel)
		{
			return DefaultViewFactory.CreateSingleLayoutItemWindowView(viewModel);
		}
		#endregion Public Methods

		#region IDisposable members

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

		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion IDisposable members

		public ViewsFactory()
        {

        }

		public static ViewsFactory GetDefaultViewFactory()
		{
			var asm = Assembly.LoadFrom(Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, "Fdi.Ui.View2.dll"));
			var atype = asm.GetType("Fdi.Ui.View.DefaultViewFactory");
			return DefaultViewFactory = (ViewsFactory)Activator.CreateInstance(atype);
		}
	}
}

/*
 * Serves as the base for menu view models that track a device menu layout. Each instance holds a
 * reference on the device context and delegates the menu's init, pre-edit, post-edit and exit
 * action lists to a MenuActionController. There are two construction paths: one takes a MenuT and
 * a subscription handle from the caller, and the other takes a MenuReferenceT and subscribes by
 * node path itself. The initialization state set by InitializeUsage gates both IsEnabled and the
 * layout-updated event. Access and the post-edit and exit flags follow the parent through its
 * PropertyChanged event. Dispose unsubscribes, releases the device reference, detaches from the
 * parent and disposes the controller, in that order.
 */
namespace Fdi.Ui.ViewModel.Layout
{
	using System;
	using System.Windows;
	using System.ComponentModel;
	
	using Fdi.Ui.DataModel;
	using Fdi.Ui.Presentation;
	using uFDI.Infrastructure.DeviceAccess;
	using Diagnostics = System.Diagnostics;

	internal abstract class MenuLayoutViewModelBase : LayoutViewModelBase
	{
		private readonly IUidRendererState _rendererState;
		private readonly DeviceContext _deviceContext;
		private readonly MenuLayoutViewModelBase _parent;
		/// <summary>
		/// Zero means there is no subscription to end, so Dispose skips Unsubscribe.
		/// </summary>
		private readonly uint _layoutSubscriptionHandle;
		private readonly MenuReferenceT _menuReference;
		private readonly MenuActionController _menuActionController;
		/// <summary>
		/// When false, layout-updated events are held back until initialization has succeeded.
		/// </summary>
		private readonly bool _processLayoutUpdatesBeforeInitialization;

		private InitializationState _initializationState;
		private MenuT _currentLayout;
		private readonly string _nodePath;

		private bool _disposed;

		private MenuLayoutViewModelBase(IUidRendererState rendererState, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, UidLayoutContext layoutContext, string nodePath, bool processLayoutUpdatesBeforeInitialization)
			: base(deviceContext, parentViewModel, layoutContext, rendererState)
		{
			_initializationState = InitializationState.Uninitialized;

			_rendererState = rendererState;
			_deviceContext = deviceContext;
			// Balanced by ReleaseReference in Dispose.
			deviceContext.AddReference();
			_nodePath = nodePath;
			_parent = parentViewModel;
			_processLayoutUpdatesBeforeInitialization = processLayoutUpdatesBeforeInitialization;
			if (parentViewModel != null)
				parentViewModel.PropertyChanged += OnParentPropertyChanged;
			_menuActionController = _rendererState.GetMenuActionController(this, _deviceContext);
		}

		internal MenuLayoutViewModelBase(IUidRendererState rendererState, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, UidLayoutContext layoutContext, MenuT menu, bool review, uint layoutSubscriptionHandle,
		                               bool processLayoutUpdatesBeforeInitialization)
			: this(rendererState, deviceContext, parentViewModel, layoutContext, menu.NodePath, processLayoutUpdatesBeforeInitialization)
		{
			// In this path the caller supplies the handle, and no subscription is made here.
			_layoutSubscriptionHandle = layoutSubscriptionHandle;

			Label = menu.Label;
			Help = menu.Help;
			IsVisible = !menu.VisibilitySpecified || menu.Visibility;
			// Sets _currentLayout and the action lists, which Access and the controller read.
			UpdateMenu(menu);
			ReviewAttributeAggregator.Review = review;
		}
		
		internal MenuLayoutViewModelBase(IUidRendererState rendererState, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, UidLayoutContext layoutContext, MenuReferenceT menuReference, bool processLayoutUpdatesBeforeInitialization)
			: this(rendererState, deviceContext, parentViewModel, layoutContext, menuReference.NodePath, processLayoutUpdatesBeforeInitialization)
		{
			_menuReference = menuReference;
			// The handle is kept for ForceLayoutUpdate and for Unsubscribe in Dispose; updates
			// arrive in OnLayoutUpdate.
			_layoutSubscriptionHandle = _deviceContext.LayoutSubscriptionManager.Subscribe(menuReference.NodePath, OnLayoutUpdate);

			Label = menuReference.Label;
			Help = menuReference.Help;
			IsVisible = !menuReference.VisibilitySpecified || menuReference.Visibility;
			// Only visibility and the review flag come from the reference; the menu layout itself
			// arrives through OnLayoutUpdate.
			UpdateMenuReference(menuReference);
		}

		private void OnLayoutUpdate(StatusCode statusCode, MenuT updatedLayout)
		{
			// Success, user abort, cancel, interrupt, unknown device type and not-implemented all
			// apply the layout; out of memory is ignored; any other code is traced and reported as
			// a non-terminating InternalError.
			switch (statusCode)
			{
				case StatusCode.UIC_E_SUCCESS:
				case StatusCode.UIC_E_ABORT_BY_USER:
				case StatusCode.UIC_E_CANCELLED:
				case StatusCode.UIC_E_INTERUPTED:
				case StatusCode.UIC_E_NECESSARY_DEVICE_TYPE_UNKNOWN:
				case StatusCode.UIC_E_NOT_IMPLEMENTED:
					IsVisible = !updatedLayout.VisibilitySpecified || updatedLayout.Visibility;
					UpdateLayoutAndRaiseLayoutUpdatedEvent(updatedLayout);
					break;
				case StatusCode.UIC_E_OUT_OF_MEMORY:
					break;
				default:
					Trace(uFDI.Infrastructure.Frame.TraceEventTypes.Error,
					                     "Layout update failed with status code " + statusCode);
					_rendererState.RaiseUnhandledExceptionEvent(this,
			                                            new UnhandledExceptionEventArgs(
				                                            new UiEngineException(UiEngineErrorCode.InternalError), false));
					break;
			}
		}

		private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			// Access is re-announced because the getter can fall back to the parent; the two
			// action flags are copied into this menu's controller.
			switch (args.PropertyName)
			{
				case "Access":
					OnPropertyChanged("Access");
					break;
				case "InvokePostEditActions":
					InvokePostEditActions = _parent.InvokePostEditActions;
					break;
				case "InvokeExitActions":
					InvokeExitActions = _parent.InvokeExitActions;
					break;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (_disposed)
				return;
			// Marked first so any repeated call returns at once.
			_disposed = true;
			
			if (_deviceContext == null)
				return;

			if (_layoutSubscriptionHandle != 0)
				_deviceContext.LayoutSubscriptionManager.Unsubscribe(_layoutSubscriptionHandle);
			// Must be done after unsubscribing from the layout subscription manager because in online mode,
			// the subscription manager needs to access the device context to potentially perform a query...
			_deviceContext.ReleaseReference();
					
			if (_parent != null)
				_parent.PropertyChanged -= OnParentPropertyChanged;

			DisposeObject(_menuActionController);
			base.Dispose(disposing);
		}

		protected InitializationState InitializationState
		{
			get { return _initializationState; }
		}

		protected void InitializeUsage(Action<bool> continuation)
		{
			// Initializing lasts until the controller calls back; the callback records the result,
			// re-announces IsEnabled and runs the continuation before any held-back layout event
			// is raised.
			_initializationState = InitializationState.Initializing;
			_menuActionController.InitializeUsage(succeded =>
				{
					_initializationState = succeded ? InitializationState.InitializationSucceeded : InitializationState.InitializationFailed;
					OnPropertyChanged("IsEnabled");
					continuation(succeded);
					// For example, with updates held back and initialization succeeded, the event
					// is raised now, unless the continuation disposed this view model.
					if (!_disposed && (!_processLayoutUpdatesBeforeInitialization && _initializationState == InitializationState.InitializationSucceeded))
						RaiseLayoutUpdatedEvent();
				});
		}
		
		protected void UninitializeUsage(Action continuation)
		{
			// The state resets before the controller uninitializes, so IsEnabled reads true again
			// right away.
			_initializationState = InitializationState.Uninitialized;
			OnPropertyChanged("IsEnabled");
			_menuActionController.UninitializeUsage(continuation);
		}

		public override AccessT Access
		{
			get
			{
				// Access resolves in order: this layout's own attribute, then the parent's Access,
				// then the context, where DEVICE gives OFFLINE and anything else ONLINE.
				if (_currentLayout.AccessSpecified)
					return _currentLayout.Access;
				if (_parent != null)
					return _parent.Access;

				// Defaults to the context
				return _rendererState.Context == uFDI.Infrastructure.Dtm.Ui.Context.DEVICE ? AccessT.OFFLINE : AccessT.ONLINE;
			}
		}

		public override bool InvokePostEditActions
		{
			get { return _menuActionController.InvokePostEditActions; }
			set
			{
				_menuActionController.InvokePostEditActions = value;
				OnPropertyChanged("InvokePostEditActions");
			}
		}

		public override bool InvokeExitActions
		{
			get { return _menuActionController.InvokeExitActions; }
			set
			{
				_menuActionController.InvokeExitActions = value;
				OnPropertyChanged("InvokeExitActions");
			}
		}
		
		public override string NodePath
		{
			get { return _nodePath; }
		}
		
		public MenuActionController MenuActionController
		{
			get { return _menuActionController; }
		}

		public override void ForceLayoutUpdate()
		{
			if (_disposed)
				return;
			// The re-read result comes back through the subscription's callback rather than as a
			// return value.
			_deviceContext.LayoutSubscriptionManager.PostReadRequest(_layoutSubscriptionHandle);
		}

		protected override void RaiseLayoutUpdatedEvent()
		{
			if (_disposed)
				return;

			// A failed initialization never raises the event; before success it is raised only
			// when updates are processed ahead of initialization.
			if (_initializationState == InitializationState.InitializationFailed)
				return;
			
			if (!_processLayoutUpdatesBeforeInitialization && _initializationState != InitializationState.InitializationSucceeded)
				return;

			base.RaiseLayoutUpdatedEvent();
		}
		
		internal override void Update(object updatedLayout)
		{
			// The base is updated first, then the menu or reference part.
			base.Update(updatedLayout);

			var menu = updatedLayout as MenuT;
			if (menu != null)
				UpdateMenu(menu);
			else
			{
				var menuReference = updatedLayout as MenuReferenceT;
				if (menuReference != null)
					UpdateMenuReference(menuReference);
			}
		}

		private void UpdateMenu(MenuT menu)
		{

			IsVisible = !menu.VisibilitySpecified || menu.Visibility;
			_currentLayout = menu;
			// Each layout update replaces the controller's action lists with the new ones.
			_menuActionController.SetActions(menu.InitActionList, menu.PreEditActionList, menu.PostEditActionList, menu.ExitActionList);

			// A new layout can change its access attribute, and children relay this notification
			// to their own Access.
			OnPropertyChanged("Access");
		}

		private void UpdateMenuReference(MenuReferenceT menuReference)
		{
			IsVisible = !menuReference.VisibilitySpecified || menuReference.Visibility;
			ReviewAttributeAggregator.Review = menuReference.Review;
		}

		public override bool IsEnabled
		{
			// Only a failed initialization disables the menu; uninitialized and initializing both
			// count as enabled.
			get { return _initializationState != InitializationState.InitializationFailed; }
		}

		public override MenuT CurrentLayout
		{
			get { return _currentLayout; }
		}

		public override MenuReferenceT MenuReference
		{ 
			get { return _menuReference; }
		}
	}
}

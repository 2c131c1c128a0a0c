/*
 * Models one menu entry that runs a single device action when the user selects it. The constructor
 * subscribes to the parent menu's property changes, so a change of the parent's Access
 * re-evaluates IsEnabled. On selection, an enabled item first asks its parent to initialize usage.
 * Only if that succeeds does it disable the UI and run the action through the device context. When
 * the action completes, it restores the earlier UI-enabled flag and uninitializes the parent
 * again. Dispose removes the parent subscription.
 */
namespace Fdi.Ui.ViewModel.Layout
{
	using System;
	using System.ComponentModel;
	using System.Windows.Input;
	using System.Windows;

	using Fdi.Ui.Common;
	using Fdi.Ui.DataModel;
	using Fdi.Ui.Presentation;
	using uFDI.Infrastructure.DeviceAccess;
	using Diagnostics = System.Diagnostics;

	internal class ActionMenuItemViewModel : ViewModelBase, IMenuItemViewModel
	{
		private readonly DeviceContext _deviceContext;
		private readonly IMenuItemViewModel _parentMenuItemViewModel;
		private readonly MenuLayoutViewModelBase _parent;

		private readonly ICommand _itemSelectedCommand;
		private readonly IUidRendererState _rendererState;

		private ActionT _action;
		private bool _isVisible;
		private bool _disposed;

		private DisplayOptions _displayOptions;

		internal ActionMenuItemViewModel(IUidRendererState rendererState, DeviceContext deviceContext, IMenuItemViewModel parentMenuItemViewModel, ActionT action)
			: base(rendererState)
		{
			_rendererState = rendererState;
			_deviceContext = deviceContext;
			_parentMenuItemViewModel = parentMenuItemViewModel;
			// The cast yields null when the parent is not a MenuLayoutViewModelBase; parent Access
			// is then ignored by IsEnabled and no event is hooked.
			_parent = parentMenuItemViewModel as MenuLayoutViewModelBase;
			if (_parent != null)
				_parent.PropertyChanged += OnParentPropertyChanged;
			_itemSelectedCommand = new DelegateCommand(parameter => ItemSelected());
			
			Update(action);
		}

		protected override void Dispose(bool disposing)
		{
			if (_disposed)
				return;
			try
			{
				// During finalization the handler is left attached, but the finally block still
				// marks the item disposed and disposes the base.
				if (!disposing)
					return;
				if (_parent != null)
					_parent.PropertyChanged -= OnParentPropertyChanged;
			}
			finally
			{
				_disposed = true;
				base.Dispose(disposing);
			}
		}

		internal override void Update(object updatedLayout)
		{
			// Only ActionT layouts refresh the action fields; any other object is passed to the
			// base alone.
			var action = updatedLayout as ActionT;
			if (action != null)
				Update(action);
			base.Update(updatedLayout);
		}

		private void Update(ActionT action)
		{
			Label = action.Label;
			Help = action.Help;
			_action = action;
			// An unspecified visibility means visible, e.g. VisibilitySpecified false with
			// Visibility false still gives true.
			IsVisible = !action.VisibilitySpecified || action.Visibility;
			// IsEnabled reads _action, so a new action can change it without any property setter
			// firing.
			OnPropertyChanged("IsEnabled");
		}

		public MenuItemKind MenuItemKind
		{
			get { return MenuItemKind.Action; }
		}

		public ICommand ItemSelectedCommand
		{
			get { return _itemSelectedCommand; }
		}			
		
		public DisplayOptions DisplayOptions
		{
			get { return _displayOptions; }
			set
			{
				// Throws unless called on the renderer's dispatcher thread.
				_rendererState.Dispatcher.VerifyAccess();
				_displayOptions = value;
				OnPropertyChanged("DisplayOptions");
				OnPropertyChanged("IsEnabled");
			}
		}
		
		public bool IsEnabled
		{
			get
			{
				// DisableUi wins first; in the DEVICE context an OFFLINE access on either the
				// parent or the action disables the item; specialist actions need specialist mode.
				if (EnumExtensions.HasFlag(DisplayOptions, DisplayOptions.DisableUi))
					return false;

				if (_rendererState.Context == uFDI.Infrastructure.Dtm.Ui.Context.DEVICE)
				{
					if ((_parent != null && _parent.Access == AccessT.OFFLINE)
						|| (_action.AccessSpecified && _action.Access == AccessT.OFFLINE))
						return false;
				}

				if (_action.ClassSpecified && _action.Class == ActionClassT.SPECIALIST && !_rendererState.Specialist)
					return false;

				return true;
			}
		}

		public bool IsVisible
		{
			get { return _isVisible; }
			set
			{
				_isVisible = value;
				OnPropertyChanged("IsVisible");
				OnPropertyChanged("Visibility");
			}
		}

		public Visibility Visibility
		{
			// Hidden, unlike Collapsed, keeps the item's layout space in WPF.
			get { return IsVisible ? Visibility.Visible : Visibility.Hidden; }
		}

		public void InitializeUsage(Action<bool> continuation)
		{
			// An action item needs no preparation, so it reports success at once.
			continuation(true);
		}

		public void UninitializeUsage(Action continuation)
		{
			continuation();
		}

		public void ItemSelected()
		{
			if (!IsEnabled)
				return;

			// The action runs only from the parent's continuation, after the parent menu has
			// finished its own initialization.
			_parentMenuItemViewModel.InitializeUsage(ParentInitializeUsageCompleted);
		}

		private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName != "Access")
				return;
			OnPropertyChanged("IsEnabled");
		}

		private void ParentInitializeUsageCompleted(bool succeeded)
		{
			if (!succeeded)
			{
				Trace(uFDI.Infrastructure.Frame.TraceEventTypes.Warning, "Action execution not started due to parent MENU's initialization failed.");
				return;
			}

			// The previous flag is saved so completion restores it rather than forcing the UI back
			// on.
			var wasUiEnabled = _rendererState.IsUiEnabled;
			_rendererState.IsUiEnabled = false;
			_deviceContext.ExecuteAction(_action.Label, _action.Help, new[] {_action}, ActionType.UserAction, result => ExecuteActionCompleted(wasUiEnabled));
		}

		private ActionExecutionInfo ExecuteActionCompleted(bool wasUiEnabled)
		{
			_rendererState.IsUiEnabled = wasUiEnabled;
			// Balances the parent InitializeUsage call made in ItemSelected; nothing has to follow
			// it.
			_parentMenuItemViewModel.UninitializeUsage(() => { });
			return null;
		}
	}
}

/*
 * Holds what the engine's view models have in common: enums for menu kinds, edit state, display
 * options, initialization and action origin; the interfaces a views factory is given; and
 * ViewModelBase, the common base class. ViewModelBase keeps label and help and raises
 * PropertyChanged on each set. It reads culture, country, localized resources, dispatcher and
 * trace from the renderer state passed to its constructor, so view models built on one state share
 * that culture and those resources. Dispose runs the virtual Dispose(bool) once per instance, and
 * subclasses override it to release what they hold. LocalizedLookup turns absent resources into
 * null lookups, and ButtonViewModel holds the fixed text, command and parameter of one dialog
 * button.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Fdi.Ui.DataModel;
using Fdi.Ui.Extensions;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel.PendingAction;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.ViewModel
{
    #region Enumerations

    /// <summary>How a menu item is shown and what selecting it does.</summary>
    public enum MenuItemKind { Menu, Window, Dialog, Action, Layout, NonFocusableMenuItem, SubMenu = Menu, FloatingWindow = Window }

    /// <summary>The edit state of a value.</summary>
    public enum ChangeState { NotModified, Changed, New, Error, Unchanged = NotModified, Normal = NotModified }

    /// <summary>
    /// A flags enum, so values combine bitwise: None (0) means no option is set, and DisableUi is
    /// the only bit defined.
    /// </summary>
    [Flags]
    public enum DisplayOptions { None = 0, DisableUi = 1 }

    public enum InitializationState { Uninitialized, Initializing, InitializationSucceeded, InitializationFailed }

    /// <summary>How an action was started: by the user, or by the engine (init, pre-edit, post-edit, exit actions).</summary>
    public enum ActionType { UserAction, ImplicitAction }

    #endregion

    #region View model interfaces (what the views factory gets)

    public interface IViewModelBase : INotifyPropertyChanged, IDisposable
    {
        string Label { get; }
        string Help { get; }
    }

    public interface ILayoutViewModelBase : IViewModelBase
    {
        string NodePath { get; }
        MenuT CurrentLayout { get; }
        bool IsEnabled { get; }
        event EventHandler LayoutUpdated;
    }

    public interface IMenuItemViewModel : IViewModelBase
    {
        MenuItemKind MenuItemKind { get; }
        ICommand ItemSelectedCommand { get; }
        DisplayOptions DisplayOptions { get; set; }
        void InitializeUsage(Action<bool> continuation);
        void UninitializeUsage(Action continuation);
        void ItemSelected();
    }

    public interface IRootMenuViewModel : IMenuItemViewModel, ILayoutViewModelBase
    {
        ReadOnlyObservableCollection<IMenuItemViewModel> Children { get; }
        void CreateChildViewModelAndView(object newLayoutItem, out IMenuItemViewModel viewModel, out UIElement view);
    }

    public interface IMenuLayoutViewModel : ILayoutViewModelBase
    {
        void CreateChildViewModelAndView(object newLayoutItem, out IViewModelBase viewModel, out UIElement view);
        void RemoveChildViewModel(IViewModelBase viewModel);
    }

    public interface IInLayoutMenuViewModel : IMenuItemViewModel, ILayoutViewModelBase
    {
        ReadOnlyObservableCollection<IMenuItemViewModel> Children { get; }
        void CreateChildViewModelAndView(object newLayoutItem, out IMenuItemViewModel viewModel, out UIElement view);
        void RemoveChildViewModel(IMenuItemViewModel viewModel);
    }

    public interface ITableViewModel : ILayoutViewModelBase
    {
        ReadOnlyObservableCollection<IViewModelBase> Rows { get; }
    }

    public interface IParameterViewModelBase : IViewModelBase
    {
        Content.ModificationState ModificationState { get; }
        Content.ModificationFailure ModificationFailure { get; }
        ChangeState ChangeState { get; }
        bool IsUpdatingServerValue { get; }
    }

    public interface IPendingActionViewModel : IViewModelBase
    {
        CultureInfo CurrentCulture { get; }
        ActionRequestViewModel CurrentActionRequest { get; }
    }

    public interface ISingleLayoutItemWindowViewModel : IViewModelBase
    {
        object LayoutItem { get; }
    }

    public interface IPluginViewModel : IViewModelBase { }

    public interface IPageViewModel : IViewModelBase { }

    public interface IImageViewModel : IViewModelBase { }

    public interface ITextViewModel : IViewModelBase { }

    public interface IGridViewModel : IViewModelBase { }

    public interface IActionViewModel : IViewModelBase { }

    public interface IWindowButtonViewModel : IViewModelBase { }

    public interface IUipActionAreaViewModel : IViewModelBase { }

    #endregion

    /// <summary>
    /// Base of the engine's view models: label, help, change notification, localization and tracing.
    /// Touches no WPF element, so view models can be made off a WPF thread.
    /// </summary>
    public abstract class ViewModelBase : IViewModelBase
    {
        /// <summary>
        /// Culture, country, resources, dispatcher and trace are read from this state on each
        /// access and are never cached in the view model.
        /// </summary>
        private readonly IUidRendererState _rendererState;
        private string _label;
        private string _help;
        /// <summary>
        /// Set by the first Dispose call so that later calls return early.
        /// </summary>
        private bool _disposed;

        internal ViewModelBase(IUidRendererState rendererState)
        {
            _rendererState = rendererState;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Label
        {
            get => _label;
            // Raises PropertyChanged on every set, even when the new value equals the old one.
            set
            {
                _label = value;
                OnPropertyChanged("Label");
            }
        }

        public string Help
        {
            get => _help;
            set
            {
                _help = value;
                OnPropertyChanged("Help");
            }
        }

        /// <summary>
        /// Because the value is read through on each access, a culture change in the renderer state
        /// shows on the next read, but no PropertyChanged is raised for it here.
        /// </summary>
        public CultureInfo CurrentCulture => _rendererState.CurrentCulture;

        public RegionInfo CurrentCountry => _rendererState.CurrentCountry;

        /// <summary>
        /// Gets the view factory's localized resources; without them (no view factory) every lookup gives null.
        /// </summary>
        internal LocalizedLookup LocalizedResources => new LocalizedLookup(_rendererState.LocalizedResources);

        /// <summary>
        /// Gives the renderer state's dispatcher; nothing in this class marshals calls onto it.
        /// </summary>
        internal Dispatcher OwnerThread => _rendererState.Dispatcher;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before Dispose(true) runs, so a Dispose call made again from inside
            // an override returns at once.
            _disposed = true;
            Dispose(true);
            // Tells the garbage collector not to run a finalizer for this instance, which matters
            // only for a subclass that declares one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases what the view model holds; subclasses release theirs and call the base.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Takes a layout update of the item this view model shows.
        /// </summary>
        internal virtual void Update(object updatedLayout)
        {
            // Only an ItemBaseT carries label and help; any other object, including null, leaves
            // both unchanged.
            if (updatedLayout is ItemBaseT item)
            {
                Label = item.Label;
                Help = item.Help;
            }
        }

        /// <summary>
        /// With no subscriber, nothing is raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// A missing entry, a non-string entry or absent resources all give the key itself: for
        /// example, GetLocalizedString("Ok") returns "Ok" when there are no resources.
        /// </summary>
        protected string GetLocalizedString(string key) => LocalizedResources[key] as string ?? key;

        /// <summary>
        /// Passes the event to the renderer state's trace, without a source.
        /// </summary>
        protected void Trace(TraceEventTypes eventType, string message) => _rendererState.Trace.TraceEvent(eventType, message);

        /// <summary>
        /// This overload traces nothing when the renderer state has no trace.
        /// </summary>
        protected void Trace(TraceEventTypes eventType, string source, string message) => _rendererState.Trace?.TraceEvent(eventType, source, message);

        protected void DisposeObject(object objectToDispose)
        {
            // Null and objects that are not IDisposable are skipped. An exception from Dispose is
            // traced as an error and not rethrown, so a subclass releasing several members still
            // reaches the rest.
            try
            {
                (objectToDispose as IDisposable)?.Dispose();
            }
            catch (Exception e)
            {
                Trace(TraceEventTypes.Error, "Failed to dispose " + objectToDispose + ": " + e);
            }
        }
    }

    /// <summary>
    /// Looks keys up in localized resources that may be missing.
    /// </summary>
    internal readonly struct LocalizedLookup
    {
        private readonly LocalizedResources _resources;

        internal LocalizedLookup(LocalizedResources resources)
        {
            _resources = resources;
        }

        /// <summary>
        /// With no resources, every key maps to null instead of being looked up.
        /// </summary>
        internal object this[object key] => _resources == null ? null : _resources[key];
    }

    /// <summary>
    /// A button of a pending action dialog.
    /// </summary>
    public sealed class ButtonViewModel
    {
        /// <summary>
        /// commandParameter defaults to null, and all three values are fixed at construction.
        /// </summary>
        public ButtonViewModel(string text, ICommand command, object commandParameter = null)
        {
            Text = text;
            Command = command;
            CommandParameter = commandParameter;
        }

        public string Text { get; }

        public ICommand Command { get; }

        public object CommandParameter { get; }
    }
}

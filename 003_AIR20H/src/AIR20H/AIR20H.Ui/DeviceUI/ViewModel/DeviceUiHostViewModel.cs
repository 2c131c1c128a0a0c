namespace uFdiDtm.DeviceUI.ViewModel
{
    using System.Collections.Generic;
    using System.Windows.Input;
    using AIR20H.Ui;
    using AIR20H.Ui.ViewModel;
    using uFdiDtm.DataContracts.PackageInstanceManagement;

    /// <summary>
    /// DeviceUiHostViewModel holds what the device UI host shows: the root menus of its menu group, the rendered menu of the selected one,
    /// the Apply and Revert commands and the status bar.
    /// </summary>
    public class DeviceUiHostViewModel : DeviceUiHostViewModelBase
    {
        private object _MenuTreeView;
        private object _UidRenderer;

        /// <summary>
        /// Initializes a new instance of the DeviceUiHostViewModel class.
        /// </summary>
        /// <param name="rootMenus">The root menus of the menu group</param>
        /// <param name="statusBar">The status bar</param>
        /// <param name="applyCommand">Applies the changes of the shown menu</param>
        /// <param name="revertCommand">Reverts the changes of the shown menu</param>
        /// <param name="isRussian">Whether the texts are shown in Russian</param>
        public DeviceUiHostViewModel(List<EntryPoint> rootMenus, FdtStatusBarViewModel statusBar, ICommand applyCommand, ICommand revertCommand, bool isRussian)
        {
            this.RootMenus = rootMenus;
            this.StatusBar = statusBar;
            this.ApplyCommand = applyCommand;
            this.RevertCommand = revertCommand;
            this.ApplyText = isRussian ? Strings.RUApply : Strings.ENApply;
            this.RevertText = isRussian ? Strings.RURevert : Strings.ENRevert;
            this.NavigationText = isRussian ? Strings.RUNavigation_Menu : Strings.ENNavigation_Menu;
        }

        /// <summary>
        /// Gets the root menus of the menu group.
        /// </summary>
        public List<EntryPoint> RootMenus { get; private set; }

        /// <summary>
        /// Gets the status bar.
        /// </summary>
        public FdtStatusBarViewModel StatusBar { get; private set; }

        /// <summary>
        /// Gets the command that applies the changes of the shown menu.
        /// </summary>
        public ICommand ApplyCommand { get; private set; }

        /// <summary>
        /// Gets the command that reverts the changes of the shown menu.
        /// </summary>
        public ICommand RevertCommand { get; private set; }

        /// <summary>
        /// Gets the text of the Apply button.
        /// </summary>
        public string ApplyText { get; private set; }

        /// <summary>
        /// Gets the text of the Revert button.
        /// </summary>
        public string RevertText { get; private set; }

        /// <summary>
        /// Gets the title of the navigation.
        /// </summary>
        public string NavigationText { get; private set; }

        /// <summary>
        /// Gets or sets the menu tree of the rendered menu.
        /// </summary>
        public object MenuTreeView
        {
            get
            {
                return this._MenuTreeView;
            }

            set
            {
                this._MenuTreeView = value;
                this.OnPropertyChanged("MenuTreeView");
            }
        }

        /// <summary>
        /// Gets or sets the renderer of the selected root menu (the layout of its selected menu).
        /// </summary>
        public object UidRenderer
        {
            get
            {
                return this._UidRenderer;
            }

            set
            {
                this._UidRenderer = value;
                this.OnPropertyChanged("UidRenderer");
            }
        }
    }
}

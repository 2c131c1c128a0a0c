using System;
using System.Windows;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// The description of a bit enumeration.  This is the data used to create the
    /// text and checkbox which is rendered by the BitEnumInputRequestView.
    /// </summary>
    public class BitEnumDescription : ViewModelBase
    {
        /// <summary>
        /// Indicates whether the CheckState is checked.
        /// </summary>
        private bool _checkedState;

        /// <summary>
        /// Instance contstructor for the BitEnumDescription.
        /// </summary>
        /// <param name="rendererState">Defines the shared data for a UID renderer.</param>
        internal BitEnumDescription(IUidRendererState rendererState)
            : base(rendererState)
        {
        }

        /// <summary>
        /// Gets or sets the value of the BitValue.
        /// </summary>
        public ulong BitValue { get; set; }

        /// <summary>
        /// Gets or sets the description for the Label string property.
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// Gets or sets whether the CheckState is checked.
        /// </summary>
        public bool CheckedState
        {
            get { return _checkedState; }

            set
            {
                // Notification is raised on every assignment, even when the value does not change.
                _checkedState = value;
                // The owning view model's Value is not notified here; it is recomputed each time
                // it is read.
                OnPropertyChanged("CheckedState");
            }
        }
    }
}

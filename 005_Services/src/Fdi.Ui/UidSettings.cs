/*
 * Holds UID rendering options: a specialist flag that can change later and notifies listeners,
 * plus a required layout settings object and an input-validation flag fixed at construction.
 */
using System;
using System.ComponentModel;

namespace Fdi.Ui
{
	public sealed class UidSettings : INotifyPropertyChanged
	{
		private bool _specialist;
		private readonly bool _validateUidInput;
		private readonly UidLayoutSettings _layoutSettings;

		/// <summary>
		/// Leaves input validation on; a null layoutSettings throws ArgumentNullException.
		/// </summary>
		public UidSettings(bool isSpecialist, UidLayoutSettings layoutSettings)
		{
			if (layoutSettings == null)
			{
				throw new ArgumentNullException("layoutSettings");
			}

			// Goes through the setter, but no handler can be attached yet, so construction raises
			// no event.
			Specialist = isSpecialist;
			_layoutSettings = layoutSettings;
			_validateUidInput = true;
		}

		public UidSettings(bool isSpecialist, UidLayoutSettings layoutSettings, bool validateUidInput)
		{
			if (layoutSettings == null)
			{
				throw new ArgumentNullException("layoutSettings");
			}

			Specialist = isSpecialist;
			_layoutSettings = layoutSettings;
			_validateUidInput = validateUidInput;
		}

		public bool Specialist
		{
			get => _specialist;
			// Raises PropertyChanged on every assignment, even when the value is unchanged.
			set
			{
				_specialist = value;
				OnPropertyChanged("Specialist");
			}
		}

		public bool ValidateUidInput => _validateUidInput;

		public UidLayoutSettings LayoutSettings => _layoutSettings;

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}

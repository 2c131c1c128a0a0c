/*
 * Combines a node's own review flag with those of its ancestors, so AggregatedReview is true when
 * this node or any ancestor has Review set. A child listens to its parent's AggregatedReview
 * changes and passes them on only while its own flag is false, because a true own flag fixes its
 * aggregate at true. Setting Review likewise announces AggregatedReview only when the parent's
 * aggregate is false.
 */
namespace Fdi.Ui.ViewModel.Layout
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;

	internal class ReviewAttributeAggregator : INotifyPropertyChanged, IDisposable
	{
		private readonly ReviewAttributeAggregator _parent;

		private bool _disposed;

		private bool _review;

		internal ReviewAttributeAggregator(ReviewAttributeAggregator parent = null)
		{
			_disposed = false;
			_parent = parent;
			if (parent != null)
				_parent.PropertyChanged += OnParentPropertyChanged;
		}

		void IDisposable.Dispose()
		{
			// A root has no parent handler to remove.
			if (_disposed || _parent == null)
				return;
			_disposed = true;
			_parent.PropertyChanged -= OnParentPropertyChanged;
		}

		public bool Review
		{
			get
			{
				return _review;
			}
			set
			{
				if (value == _review)
					return;
				_review = value;
				OnPropertyChanged("Review");
				// For example, when the parent's aggregate is true, toggling Review leaves this
				// aggregate true, so it is not announced.
				if (_parent == null || !_parent.AggregatedReview)
					OnPropertyChanged("AggregatedReview");
			}
		}

		public bool AggregatedReview
		{
			get
			{
				if (_parent != null)
					return _review || _parent.AggregatedReview;

				return _review;
			}
		}

		private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			if (eventArgs.PropertyName == "AggregatedReview" && !_review)
				OnPropertyChanged("AggregatedReview");
		}

		public event PropertyChangedEventHandler PropertyChanged;
		
		private void OnPropertyChanged(string propertyName)
		{
			VerifyPropertyName(propertyName);
			PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				propertyChanged(this, e);
			}
		}

		/// <summary>
		/// Conditional("DEBUG") removes calls to this check from release builds.
		/// </summary>
		[Conditional("DEBUG")]
		[DebuggerStepThrough]
		private void VerifyPropertyName(string propertyName)
		{
			if (TypeDescriptor.GetProperties(this)[propertyName] == null)
			{
				string msg = "Invalid property name: " + propertyName;
			}
		}
	}
}

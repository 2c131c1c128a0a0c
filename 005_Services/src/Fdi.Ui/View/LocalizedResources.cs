using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Fdi.Ui.View
{
	/// <summary>
	/// Represents a dictionary-like localization data structure that allows UIP to consume resources.
	/// It extends the standard dictionary functionality by raising an event - PropertyChanged - whenever a value
	/// is set. This event can be used by UIP to refresh the UI if the data is bound to the UI. This is the mechanism
	/// to allow UIP to get notofied when a culture change occurs.
	/// </summary>
	public class LocalizedResources : INotifyPropertyChanged
	{
		private readonly System.Threading.SynchronizationContext _synchrozationContext;
		private readonly Dictionary<object, object> _localizationData;
		private bool _propertyChangedNotificationPosted;
		private System.Threading.Thread _ownerThread;

		internal LocalizedResources(SynchronizationContext synchrozationContext)
		{
			this._synchrozationContext = synchrozationContext;
			// Send runs synchronously on the context's thread and records it as the owner. Every
			// later access must come from that thread, or VerifyAccess throws.
			synchrozationContext.Send(o => { this._ownerThread = Thread.CurrentThread; }, null);
			_localizationData = new Dictionary<object, object>();
			_propertyChangedNotificationPosted = false;
		}

		public object this[object key]
		{
			get
			{
				VerifyAccess();
				// A missing key yields null instead of throwing.
				var data = _localizationData.ContainsKey(key) ? _localizationData[key] : null;

				if (data is BitmapImage bitmapImage)
				{
					// Images are returned as clones, so callers cannot change the stored instance.
					return bitmapImage.Clone();
				}

				return data;
			}

			set
			{
				VerifyAccess();
				_localizationData[key] = value;

				// Coalesces notifications: several sets before the posted callback runs produce a
				// single "Item[]" event.
				if (_propertyChangedNotificationPosted)
				{
					return;
				}

				//Post a send or post to sync context to trigger the notification
				//In this way if multiple object properties have been changed, we would like to notify only once.
				_synchrozationContext.Post(state => { this.RaisePropertyChangedEventForIndexer(); }, null);
				_propertyChangedNotificationPosted = true;
			}
		}

		private void VerifyAccess()
		{
			if (this._ownerThread != Thread.CurrentThread)
			{
				throw new System.InvalidOperationException("The calling thread does not have access to this SynchronizationContext");
			}
		}

		private void RaisePropertyChangedEventForIndexer()
		{
			//Note that index was changed and post event is allowed in future
			_propertyChangedNotificationPosted = false;

			if (PropertyChanged != null)
			{
				// "Item[]" tells WPF bindings to refresh all indexer paths.
				PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
			}
		}

		public bool ContainsKey(object key)
		{
			VerifyAccess();
			return _localizationData.ContainsKey(key);
		}

		public IEnumerable<object> Keys
		{
			get
			{
				VerifyAccess();
				return _localizationData.Keys;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}

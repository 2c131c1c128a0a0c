using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Fdi.Ui.View
{
	/// <summary>
	/// Caches one LocalizedResources per factory, culture and SynchronizationContext. Entries are
	/// held through WeakReference, so an unused instance can be collected and is rebuilt on next
	/// request.
	/// </summary>
	public static class LocalizedResourcesRespository
	{
		private static readonly object _sync;

		private static readonly Dictionary<RepositoryKey, WeakReference> _dictionary;

		static LocalizedResourcesRespository()
		{
			_sync = new object();
			_dictionary = new Dictionary<RepositoryKey, WeakReference>();
		}

		public static LocalizedResources GetLocalizedResources(ViewsFactory viewFactory, CultureInfo cultureInfo)
		{
			// The current context is part of the key, so each UI thread gets its own
			// LocalizedResources.
			var synchrozationContext = SynchronizationContext.Current;
			var key = new RepositoryKey(viewFactory, cultureInfo, synchrozationContext);

			// Lookup, creation and insertion happen under one lock, so concurrent callers never
			// add the same key twice.
			lock (_sync)
			{
				//First check if the key already present in the dictionary
				if (_dictionary.ContainsKey(key))
				{
					var weakReference = _dictionary[key];
					var aliveLocalizedResources = weakReference.Target as LocalizedResources;
					if (aliveLocalizedResources != null)
					{
						return aliveLocalizedResources;
					}

					//Recreate the localization data and set it in the weak reference instance
					var localizedResources = CreateAndInitializatLocalizedResources(viewFactory, cultureInfo, synchrozationContext);
					// Reuses the existing WeakReference instead of adding a new entry, so the key
					// stays in place.
					weakReference.Target = localizedResources;
					return localizedResources;
				}

				//Check if this is a new viewFactory instance
				if (_dictionary.Keys.FirstOrDefault(a => a.ViewFactory == viewFactory) == null)
				{
					//This is a new view factory instance
					//Subscribe to the disposed event. In this event we would want to clean up the repository
					viewFactory.Disposed += ViewsFactoryDisposed;
				}

				var newLocalizedResources = CreateAndInitializatLocalizedResources(viewFactory, cultureInfo, synchrozationContext);
				// Dead weak references stay in the dictionary until the factory is disposed.
				var weakRef = new WeakReference(newLocalizedResources);
				_dictionary.Add(key, weakRef);
				return newLocalizedResources;
			}
		}

		private static LocalizedResources CreateAndInitializatLocalizedResources(ViewsFactory viewFactory, CultureInfo cultureInfo, SynchronizationContext synchrozationContext)
		{
			var localizedResources = new LocalizedResources(synchrozationContext);
			viewFactory.SetLocalizedResources(localizedResources, cultureInfo);
			return localizedResources;
		}

		/// <summary>
		/// Drops every entry of the disposed factory and detaches the handler, so the static
		/// dictionary keeps no key referring to it.
		/// </summary>
		private static void ViewsFactoryDisposed(object sender, EventArgs e)
		{
			var viewFactory = sender as ViewsFactory;
			lock (_sync)
			{
				//Unsubscribe from the event
				viewFactory.Disposed -= ViewsFactoryDisposed;

				//Get the list of keys associated with the view factory to be cleaned
				var cleanUpList = _dictionary.Keys.Where(a => a.ViewFactory == viewFactory).ToList();

				//Cleanup the repository
				foreach (var repositoryKey in cleanUpList)
				{
					_dictionary.Remove(repositoryKey);
				}
			}
		}

		/// <summary>
		/// Factories match by reference, culture and context through Equals. GetHashCode combines
		/// the same three fields.
		/// </summary>
		private class RepositoryKey
		{
			private readonly ViewsFactory _viewFactory;
			private readonly CultureInfo _cultureInfo;
			private readonly SynchronizationContext _synchrozationContext;

			public RepositoryKey(ViewsFactory viewFactory, CultureInfo cultureInfo, SynchronizationContext synchronizationContext)
			{
				_viewFactory = viewFactory;
				_cultureInfo = cultureInfo;
				_synchrozationContext = synchronizationContext;
			}

			public ViewsFactory ViewFactory => _viewFactory;

			public override bool Equals(object obj)
			{
				if (obj.GetType() != typeof(RepositoryKey))
				{
					return false;
				}

				var objKey = (RepositoryKey)obj;
				return
					(_viewFactory == objKey._viewFactory) &&
					(_cultureInfo.Equals(objKey._cultureInfo)) &&
					(_synchrozationContext.Equals(objKey._synchrozationContext));
			}

			public override int GetHashCode()
			{
				return _viewFactory.GetHashCode() ^ _cultureInfo.GetHashCode() ^ _synchrozationContext.GetHashCode();
			}
		}
	}
}

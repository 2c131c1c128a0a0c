/*
 * Carries the non-null IUipInfo of a created UIP to event handlers; null throws.
 */
using System;

namespace Fdi.Ui
{
	public class UipCreatedEventArgs : EventArgs
	{
		private readonly IUipInfo _uipInfo;

		public UipCreatedEventArgs(IUipInfo uipInfo)
		{
			if (uipInfo == null)
			{
				throw new ArgumentNullException("uipInfo");
			}

			_uipInfo = uipInfo;
		}

		public IUipInfo UipInfo => _uipInfo;
	}
}

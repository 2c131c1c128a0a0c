using System;
using System.Runtime.Serialization;

namespace Fdi.Ui
{
	[Serializable]
	public class UiEngineException : Exception
	{
		private readonly UiEngineErrorCode _errorCode;

		public UiEngineException(UiEngineErrorCode errorCode)
			: this(errorCode, null)
		{
		}

		public UiEngineException(UiEngineErrorCode errorCode, Exception inner)
			: base(errorCode.ToString(), inner)
		{
			_errorCode = errorCode;
		}

		protected UiEngineException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public UiEngineErrorCode ErrorCode => _errorCode;
	}
}

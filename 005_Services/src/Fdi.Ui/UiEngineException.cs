/*
 * Exception carrying a UiEngineErrorCode; its message is the code's ToString sentence, and the
 * code survives serialization through the "ErrorCode" entry written in GetObjectData and read back
 * by the protected constructor.
 */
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
			_errorCode = (UiEngineErrorCode)info.GetValue("ErrorCode", typeof(UiEngineErrorCode));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ErrorCode", _errorCode);
		}

		public UiEngineErrorCode ErrorCode => _errorCode;
	}
}

/*
 * Defines the two exception types used by the action classes. Action code throws ActionException
 * for expected failures, and the wrappers turn it into messages or validation errors.
 * MissingContextException marks use of a context-dependent member outside the call that sets it.
 */
namespace RentaRel.CustomActionApi
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class ActionException : Exception
	{
		public ActionException()
		{ }

		public ActionException(string message)
			: base(message)
		{ }

		public ActionException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		protected ActionException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }

	}

	/// <summary>
	/// Not derived from ActionException, so the ActionException catches in ExpandProperty and
	/// OnValidate let it pass; ExecuteWrapper logs it only through its general catch.
	/// </summary>
	[Serializable]
	public sealed class MissingContextException : Exception
	{
		public MissingContextException()
		{ }

		public MissingContextException(string message)
			: base(message)
		{ }

		public MissingContextException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		private MissingContextException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}
}

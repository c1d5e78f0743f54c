/*
 * Serves as the base for actions that run once through Execute, and also receives the host's
 * design-time load and property-change callbacks. The host learns whether abort is supported from
 * whether an OnTerminate handler is attached. Also defines the public enums used for messages,
 * quoting and output type.
 */
namespace RentaRel.CustomActionApi
{
	using System;
	using System.Runtime.InteropServices;
	using RentaRel.CustomActionApi.Interop;

	[ComVisible(true)]
	public abstract class StandardAction : BaseAction, ICustomAction, ICustomActionDesignTime
	{
		protected StandardAction()
		{ }

		public abstract bool Execute();

		/// <summary>
		/// SupportsAbort reports true only while at least one handler is attached.
		/// </summary>
		public event EventHandler OnTerminate;

		#region ICustomAction implementation

		/// <summary>
		/// Returns the result of Execute; any exception it throws is logged and gives false.
		/// </summary>
		bool ICustomAction.OnExecute(ICustomActionExecuteContext Context)
		{
			return ExecuteWrapper(Context, Execute);
		}

		/// <summary>
		/// Runs the OnTerminate handlers with the execute context set. A MissingContextException
		/// from a handler is swallowed, while other exceptions reach the host.
		/// </summary>
		void ICustomAction.AbortAction(ICustomActionExecuteContext Context)
		{
			SetContext(Context);
			try
			{
				if (OnTerminate != null)
				{
					OnTerminate(this, new EventArgs());
				}
			}
			catch (MissingContextException)
			{ }
		}

		bool ICustomAction.SupportsAbort()
		{
			return OnTerminate != null;
		}

		bool ICustomAction.OnValidate(ICustomActionValidateContext Context)
		{
			return OnValidate(Context);
		}

		#endregion

		#region ICustomActionDesignTime implementation

		void ICustomActionDesignTime.OnLoaded(ICustomActionDesignTimeContext Context)
		{
			OnLoaded(Context);
		}

		void ICustomActionDesignTime.OnPropertiesChanged(ICustomActionDesignTimeContext Context)
		{
			OnPropertiesChanged(Context);
		}

		#endregion
	}

	public enum MessageType
	{
		Error,
		Warning,
		Information,
		Success,
		Verbose
	}

	public enum Quoting
	{
		None,
		AutoDouble,
		AutoSingle,
		Double,
		Single
	}

	public enum OutputType
	{
		StandardOut = 0,
		StandardErr = 1
	}

}

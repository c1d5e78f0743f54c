/*
 * Serves as the base for actions that have the host run an external program. Each explicit
 * interface member sets the execute context around a call to a public virtual that subclasses
 * override, mostly through ExecuteWrapper, so failures become error messages and a false or null
 * result. Five process flags, all true by default, go back to the host through ref parameters only
 * when BeforeExecute succeeds, so subclasses must set them before or inside it. Output data from
 * the host is routed to OnOutput, which logs it by default.
 */
namespace RentaRel.CustomActionApi
{
	using System;
	using System.Runtime.InteropServices;
	using RentaRel.CustomActionApi.Interop;

	[ComVisible(true)]
	public abstract class ExecuteProgramAction : BaseAction, ICustomExecuteAction
	{
		private bool _redirectStdOut = true;
		private bool _redirectStdErr = true;
		private bool _liveCapture = true;
		private bool _hideWindow = true;
		private bool _waitForCompletion = true;

		protected ExecuteProgramAction()
		{ }

		public abstract string GetExecutablePath();

		protected bool RedirectStdOut
		{
			get { return _redirectStdOut; }
			set { _redirectStdOut = value; }
		}

		protected bool RedirectStdErr
		{
			get { return _redirectStdErr; }
			set { _redirectStdErr = value; }
		}

		protected bool LiveCapture
		{
			get { return _liveCapture; }
			set { _liveCapture = value; }
		}

		protected bool HideWindow
		{
			get { return _hideWindow; }
			set { _hideWindow = value; }
		}

		protected bool WaitForCompletion
		{
			get { return _waitForCompletion; }
			set { _waitForCompletion = value; }
		}



		public virtual bool BeforeExecute()
		{
			return true;
		}

		/// <summary>
		/// Adds nothing to the command line by default and returns true.
		/// </summary>
		public virtual bool GetCommandLine(CommandLineBuilder commandLine)
		{
			return true;
		}

		public virtual string GetStartDir()
		{
			return string.Empty;
		}

		/// <summary>
		/// By default only exit code 0 counts as success; for example, exit code 1 returns false.
		/// </summary>
		public virtual bool InterpretResult(int resultCode)
		{
			return resultCode == 0;
		}

		/// <summary>
		/// Ignores the output type by default, so standard error data is also logged as
		/// Information.
		/// </summary>
		public virtual void OnOutput(string output, OutputType type)
		{
			SendMessage(output, MessageType.Information);
		}


		#region ICustomExecuteAction implementation

		/// <summary>
		/// The parameter names hide the properties, hence the this. qualifiers. The flags are
		/// copied only when BeforeExecute returns true; on false or an exception the ref values
		/// keep what the host passed in.
		/// </summary>
		bool ICustomExecuteAction.BeforeExecute(ICustomActionExecuteContext Context, ICommandLineBuilder CommandLine, ref bool RedirectStdOut, ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion)
		{
			if (ExecuteWrapper(Context, BeforeExecute))
			{
				RedirectStdErr = this.RedirectStdErr;
				RedirectStdOut = this.RedirectStdOut;
				LiveCapture = this.LiveCapture;
				HideWindow = this.HideWindow;
				WaitForCompletion = this.WaitForCompletion;
				return true;
			}

			return false;
		}

		bool ICustomExecuteAction.GetCommandLine(ICustomActionExecuteContext Context, ICommandLineBuilder CommandLine)
		{
			// A new wrapper is built for each call, so its DefaultQuoting starts at AutoDouble
			// every time.
			var wrapperLine = new CommandLineBuilder(CommandLine);
			return ExecuteWrapper(Context, () => GetCommandLine(wrapperLine));
		}

		string ICustomExecuteAction.GetExecutablePath(ICustomActionExecuteContext Context)
		{
			string execPath = null;

			// The lambda stores the path in execPath and returns true, so the wrapper fails only
			// when GetExecutablePath throws; in that case the host gets null.
			if (!ExecuteWrapper(Context, () =>
			{
				execPath = GetExecutablePath();
				return true;
			}))
			{
				return null;
			}

			return execPath;
		}

		/// <summary>
		/// Not run through ExecuteWrapper, so an exception from GetStartDir reaches the host; the
		/// finally block still clears the context.
		/// </summary>
		string ICustomExecuteAction.GetStartDir(ICustomActionExecuteContext Context)
		{
			SetContext(Context);
			try
			{
				return GetStartDir();
			}
			finally
			{
				SetContext(null);
			}
		}

		/// <summary>
		/// Returns false here, and OnSuccess returns true, without calling any subclass code.
		/// </summary>
		bool ICustomExecuteAction.OnFailure(ICustomActionExecuteContext Context, int iRes)
		{
			return false;
		}

		bool ICustomExecuteAction.OnInterpretResult(ICustomActionExecuteContext Context, int iRes)
		{
			return ExecuteWrapper(Context, () => InterpretResult(iRes));

		}

		void ICustomExecuteAction.OnStdErr(ICustomActionExecuteContext Context, string Data)
		{
			InternalOnOutput(Context, Data, OutputType.StandardErr);
		}

		void ICustomExecuteAction.OnStdOut(ICustomActionExecuteContext Context, string Data)
		{
			InternalOnOutput(Context, Data, OutputType.StandardOut);
		}

		/// <summary>
		/// Exceptions from OnOutput are logged rather than rethrown. An ActionException gets an
		/// "Error parsing output" prefix; any other exception is logged as a header message
		/// followed by its full text. The context stays set until the finally block so these
		/// messages can be sent.
		/// </summary>
		private void InternalOnOutput(ICustomActionExecuteContext Context, string Data, OutputType type)
		{
			SetContext(Context);
			try
			{
				OnOutput(Data, type);
			}
			catch (ActionException e)
			{
				SendMessage("Error parsing output : " + e.Message, MessageType.Error);
			}
			catch (Exception e)
			{
				SendMessage("Unexpected exception parsing output:", MessageType.Error);
				SendMessage(e.ToString(), MessageType.Error);
			}
			finally
			{
				SetContext(null);
			}
		}

		bool ICustomExecuteAction.OnSuccess(ICustomActionExecuteContext Context, int iRes)
		{
			return true;
		}

		bool ICustomExecuteAction.OnValidate(ICustomActionValidateContext Context)
		{
			return OnValidate(Context);
		}

		#endregion

	}

}

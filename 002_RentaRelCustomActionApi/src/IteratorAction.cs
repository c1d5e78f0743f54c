/*
 * Serves as the base for actions that produce a sequence of values. On initialisation, the
 * subclass returns a count, or -1 to signal failure, and the host's list gets one empty
 * placeholder per iteration. Each value is then fetched by index through GetCurrentValue, with the
 * execute context set by ExecuteWrapper.
 */
namespace RentaRel.CustomActionApi
{
	using System.Runtime.InteropServices;
	using RentaRel.CustomActionApi.Interop;

	[ComVisible(true)]
	public abstract class IteratorAction : BaseAction, ICustomIteratorAction
	{
		/// <summary>
		/// Defaults to true and is returned to the host without setting any context.
		/// </summary>
		private bool _variableIsCompulsory = true;

		protected IteratorAction()
		{ }

		public abstract int InitialiseIterator();

		public abstract string GetCurrentValue(int iteration);

		public bool VariableIsCompulsory
		{
			get { return _variableIsCompulsory; }
			set { _variableIsCompulsory = value; }
		}


		#region ICustomIteratorAction implementation

		bool ICustomIteratorAction.IsVariableCompulsory(ICustomActionExecuteContext Context)
		{
			return _variableIsCompulsory;
		}

		string ICustomIteratorAction.OnGetCurrentValue(ICustomActionExecuteContext Context, IStringsObject IteratorList, int CurrentValue)
		{
			string returnValue = null;

			if (!ExecuteWrapper(Context, () =>
			{
				returnValue = GetCurrentValue(CurrentValue);
				return true;
			}))
			{
				// ExecuteWrapper has already logged the failure; this throws to the host instead
				// of returning a value. A null value from the subclass is returned as
				// string.Empty.
				throw new ActionException("Iteration failed.");
			}
			return returnValue ?? string.Empty;
		}

		bool ICustomIteratorAction.OnInitialiseIterator(ICustomActionExecuteContext Context, IStringsObject IteratorList)
		{
			return ExecuteWrapper(Context, () => InternalInitialiseIterator(IteratorList));
		}

		/// <summary>
		/// Adds one empty string per iteration; for example, a count of 3 adds three entries. A
		/// count of 0 adds none and succeeds, -1 returns false, and any other negative count adds
		/// nothing and returns true.
		/// </summary>
		private bool InternalInitialiseIterator(IStringsObject dummyList)
		{
			var iterationCount = InitialiseIterator();
			if (iterationCount == -1)
			{
				return false;
			}

			for (int i = 0; i < iterationCount; i++)
			{
				dummyList.Add(string.Empty);
			}

			return true;
		}

		bool ICustomIteratorAction.OnValidate(ICustomActionValidateContext Context)
		{
			return OnValidate(Context);
		}

		#endregion

	}

}

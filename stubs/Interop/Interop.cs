// Stand-in for the build-automation host's COM interop assembly (RentaRel.CustomActionApi.Interop).
// The host is not on this machine and is not rebuilt: this file declares only the types and
// members that the plug-in steps call, so that they compile; the stand-in host in stubs/Host
// implements them.
namespace RentaRel.CustomActionApi.Interop
{
	/// <summary>
	/// Log levels. The second set of names are aliases of the first, for the parts that use them.
	/// </summary>
	public enum StatusType
	{
		stNormal,
		stInfo,
		stSuccess,
		stWarning,
		stError,
		stTrace,
		Information = stInfo,
		Warning = stWarning,
		Error = stError,
		Verbose = stTrace
	}

	public enum ArgQuoteType
	{
		aqtNone,
		aqtSingle,
		aqtDouble,
		aqtAutoDouble,
		aqtAutoSingle
	}

	public interface ICommandLineBuilder
	{
		string DefArgSeparator { get; set; }
		string DefNameValueSeparator { get; set; }
		string AsString();
		void Clear();
		void AddArgument(string name, string value, ArgQuoteType quoteType);
	}

	public interface IStringsObject
	{
		void Add(string value);
	}

	public interface IProperty
	{
		string Alias { get; }
	}

	public interface IPropertyStore
	{
		int IndexOf(string name);
		IProperty get_Properties(int index);
		object get_PropertyAsVariant(string name);
		string get_PropertyAsString(string name);
		bool get_PropertyAsBoolean(string name);
		void set_PropertyAsInteger(string name, int value);
		void set_PropertyAsDouble(string name, double value);
		void set_PropertyAsBoolean(string name, bool value);
		void set_PropertyAsString(string name, string value);
		void set_PropertyAsVariant(string name, object value);
	}

	public interface IOptionsObject
	{
		IPropertyStore Properties { get; }
	}

	public interface IFileSet
	{
		string Name { get; }
	}

	public interface IFileSetList
	{
		int Count { get; }
		IFileSet FileSets(int index);
	}

	public interface IFileSetService
	{
		IFileSetList GetFileSetList();
		IFileSet GetFileSetByName(string name);
	}

	public interface IPropertySet
	{
		string Name { get; }
	}

	public interface IPropertySetList
	{
		int Count { get; }
		IPropertySet get_PropertySets(int index);
	}

	public interface IPropertySetService
	{
		IPropertySetList GetPropertySetList(string typeFilter);
		IPropertySet GetPropertySetByName(string name);
	}

	/// <summary>
	/// An object a step shares with the other steps of the project, found by name and category.
	/// </summary>
	public interface IProjectObject
	{
		string Name { get; }
		string Category { get; }
	}

	public interface IProjectObjectService
	{
		void RegisterObject(IProjectObject projectObject);
		void UnRegisterObject(IProjectObject projectObject);
		bool IsDuplicateObject(string name, string category);
	}

	public interface IProjectObjectServiceEx : IProjectObjectService
	{
		IProjectObject AquireProjectObject(string name, string category);
		void ReleaseObject(IProjectObject projectObject);
	}

	public interface IAction
	{
		string Description { get; }
	}

	/// <summary>
	/// What the three contexts share.
	/// </summary>
	public interface ICustomActionContext
	{
		IPropertyStore Properties { get; }
		IOptionsObject GetOptionsObject(string category, string name);
		string ExpandExpression(string expression, bool convertEscapeSequences);
		IFileSetService FileSetService { get; }
		IPropertySetService PropertySetService { get; }
	}

	public interface ICustomActionExecuteContext : ICustomActionContext
	{
		IAction Action { get; }
		bool IsStopSignalled { get; }
		IProjectObjectService ProjectObjectService { get; }
		void SendLogMessage(string message, StatusType status);
		void StartMessageGroup(string name);
		void EndMessageGroup();
		void SetVariable(string name, object value);
		void SendStringMetric(string category, string name, string value);
		void SendIntegerMetric(string category, string name, int value);
		void SendProgressMessage(string message, int percent);
		string DecryptString(string value);
	}

	public interface ICustomActionValidateContext : ICustomActionContext
	{
		void SendValidationErrorMessage(string propertyName, string message);
		void SendOptionsValidationError(string message);
	}

	public interface ICustomActionDesignTimeContext : ICustomActionContext
	{
		IProjectObjectService ProjectObjectService { get; }
	}

	public interface ICustomAction
	{
		bool OnExecute(ICustomActionExecuteContext Context);
		void AbortAction(ICustomActionExecuteContext Context);
		bool SupportsAbort();
		bool OnValidate(ICustomActionValidateContext Context);
	}

	public interface ICustomActionDesignTime
	{
		void OnLoaded(ICustomActionDesignTimeContext Context);
		void OnPropertiesChanged(ICustomActionDesignTimeContext Context);
	}

	public interface ICustomActionDesignTimeCleanup
	{
		void Cleanup(ICustomActionDesignTimeContext Context);
	}

	public interface ICustomExecuteAction
	{
		bool BeforeExecute(ICustomActionExecuteContext Context, ICommandLineBuilder CommandLine, ref bool RedirectStdOut, ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion);
		bool GetCommandLine(ICustomActionExecuteContext Context, ICommandLineBuilder CommandLine);
		string GetExecutablePath(ICustomActionExecuteContext Context);
		string GetStartDir(ICustomActionExecuteContext Context);
		void OnStdOut(ICustomActionExecuteContext Context, string Data);
		void OnStdErr(ICustomActionExecuteContext Context, string Data);
		bool OnInterpretResult(ICustomActionExecuteContext Context, int iRes);
		bool OnSuccess(ICustomActionExecuteContext Context, int iRes);
		bool OnFailure(ICustomActionExecuteContext Context, int iRes);
		bool OnValidate(ICustomActionValidateContext Context);
	}

	public interface ICustomIteratorAction
	{
		bool IsVariableCompulsory(ICustomActionExecuteContext Context);
		bool OnInitialiseIterator(ICustomActionExecuteContext Context, IStringsObject IteratorList);
		string OnGetCurrentValue(ICustomActionExecuteContext Context, IStringsObject IteratorList, int CurrentValue);
		bool OnValidate(ICustomActionValidateContext Context);
	}
}

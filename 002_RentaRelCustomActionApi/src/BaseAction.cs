/*
 * Provides the shared base for custom actions called by a host through COM. It keeps three context
 * slots: execute, validate and design time. The host-facing entry points (OnValidate, OnLoaded,
 * OnPropertiesChanged and ExecuteWrapper) set one slot only for the length of a call and clear it
 * in a finally block. So the property, option, expression and service helpers work only inside
 * those calls. Those helpers check the execute, then the validate, then the design-time context,
 * use the first one that is set, and throw MissingContextException when none is. Each entry point
 * handles exceptions from the overrides in its own way: it turns them into log messages,
 * validation errors or plain Exceptions.
 */
namespace RentaRel.CustomActionApi
{
	using System;
	using System.Runtime.InteropServices;
	using RentaRel.CustomActionApi.Interop;

	[ComVisible(true)]
	public abstract class BaseAction
	{
		/// <summary>
		/// Set only through SetContext; ExecuteWrapper and the derived entry points clear it to
		/// null after each call.
		/// </summary>
		private ICustomActionExecuteContext _context;
		private ICustomActionValidateContext _validateContext;
		/// <summary>
		/// Set by SendValidationError and SendOptionsValidationError and reset at the start of
		/// OnValidate, so a validation that returns normally still fails if any error was sent.
		/// </summary>
		private bool _validationErrors;
		private ICustomActionDesignTimeContext _designTimeContext;

		public abstract void Validate();

		public virtual void Loaded()
		{ }

		public virtual void PropertiesChanged()
		{ }

		protected BaseAction()
		{ }

		/// <summary>
		/// Throws outside execution, so SendMessage, StartMessageGroup and EndMessageGroup cannot
		/// be used from Validate, Loaded or PropertiesChanged.
		/// </summary>
		protected ICustomActionExecuteContext Context
		{
			get
			{
				if (_context == null)
				{
					throw new MissingContextException("Action is not currently executing.");
				}

				return _context;
			}
		}

		internal void SetContext(ICustomActionExecuteContext context)
		{
			_context = context;
		}

		protected ICustomActionValidateContext ValidateContext
		{
			get
			{
				if (_validateContext == null)
				{
					throw new MissingContextException("Action is not currently validating.");
				}

				return _validateContext;
			}
		}

		protected ICustomActionDesignTimeContext DesignTimeContext
		{
			get
			{
				if (_designTimeContext == null)
				{
					throw new MissingContextException("Not currently design time.");
				}

				return _designTimeContext;
			}
		}

		/// <summary>
		/// Resolves the options object from the first context that is set, in the order execute,
		/// validate, design time; a null result becomes an ActionException naming both the category
		/// and the name.
		/// </summary>
		protected IPropertyStore GetOptions(string category, string name)
		{
			IOptionsObject options = null;

			if (_context != null)
			{
				options = _context.GetOptionsObject(category, name);
			}
			else if (_validateContext != null)
			{
				options = _validateContext.GetOptionsObject(category, name);
			}
			else if (_designTimeContext != null)
			{
				options = _designTimeContext.GetOptionsObject(category, name);
			}
			else
			{
				throw new MissingContextException("Context object not found.");
			}

			if (options == null)
			{
				throw new ActionException(
					string.Format("Options object not found. Category \"{0}\", Name \"{1}\"", category, name));
			}

			return options.Properties;
		}

		protected string GetOptionString(string category, string name, string propertyName)
		{
			var options = GetOptions(category, name);
			// A null string from the store is returned as string.Empty, so callers never see null.
			return options.get_PropertyAsString(propertyName) ?? string.Empty;
		}

		/// <summary>
		/// The message is a composite format string, so literal braces must be doubled; messages
		/// sent this way are logged as Information.
		/// </summary>
		protected void SendMessage(string message, params object[] args)
		{
			SendMessage(string.Format(message, args), MessageType.Information);
		}

		protected void SendMessage(string message, MessageType type)
		{
			// MessageHelper converts the public MessageType to the host's StatusType before
			// logging.
			Context.SendLogMessage(message, MessageHelper.ToStatusType(type));
		}

		protected void StartMessageGroup(string groupName)
		{
			Context.StartMessageGroup(groupName);
		}

		protected void EndMessageGroup()
		{
			Context.EndMessageGroup();
		}

		/// <summary>
		/// Resolved again on every access with the same context order as GetOptions, so one helper
		/// call may read this property several times.
		/// </summary>
		protected IPropertyStore Properties
		{
			get
			{
				if (_context != null)
				{
					return _context.Properties;
				}
				else if (_validateContext != null)
				{
					return _validateContext.Properties;
				}
				else if (_designTimeContext != null)
				{
					return _designTimeContext.Properties;
				}
				else
				{
					throw new MissingContextException("Context object not found.");
				}
			}
		}

		protected object GetProperty(string propertyName)
		{
			// IndexOf returning -1 means the property is missing; every lookup in this class
			// checks for it before reading or writing.
			if (Properties.IndexOf(propertyName) > -1)
			{
				return Properties.get_PropertyAsVariant(propertyName);
			}

			throw new ActionException("Property not found : " + propertyName);
		}

		/// <summary>
		/// Returns the property's alias when it has a non-empty one, otherwise the name itself; for
		/// example, "Path" with a blank alias returns "Path".
		/// </summary>
		protected string GetPropertyAlias(string propertyName)
		{
			int index = Properties.IndexOf(propertyName);
			if (index == -1)
			{
				throw new ActionException("Property not found : " + propertyName);
			}

			var property = Properties.get_Properties(index);
			string alias = property.Alias;

			if (!string.IsNullOrEmpty(alias))
			{
				return alias;
			}
			else
			{
				return propertyName;
			}
		}

		protected string GetString(string propertyName)
		{
			if (Properties.IndexOf(propertyName) > -1)
			{
				return Properties.get_PropertyAsString(propertyName) ?? string.Empty;
			}

			throw new ActionException("Property not found : " + propertyName);
		}

		/// <summary>
		/// The existence check comes before the null check, so a missing property with a null value
		/// reports "Property not found", not ArgumentNullException.
		/// </summary>
		protected void SetProperty(string propertyName, object value)
		{
			int index = Properties.IndexOf(propertyName);
			if (index == -1)
			{
				throw new ActionException("Property not found : " + propertyName);
			}

			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			// Dispatch uses the exact runtime type, so only int, double, bool and string get typed
			// setters; a boxed long or float, for example, goes to set_PropertyAsVariant.
			Type valueType = value.GetType();
			if (valueType == typeof(int))
			{
				Properties.set_PropertyAsInteger(propertyName, (int)value);
			}
			else if (valueType == typeof(double))
			{
				Properties.set_PropertyAsDouble(propertyName, (double)value);
			}
			else if (valueType == typeof(bool))
			{
				Properties.set_PropertyAsBoolean(propertyName, (bool)value);
			}
			else if (valueType == typeof(string))
			{
				Properties.set_PropertyAsString(propertyName, (string)value);
			}
			else
			{
				Properties.set_PropertyAsVariant(propertyName, value);
			}
		}

		protected string ExpandProperty(string propertyName)
		{
			return ExpandProperty(propertyName, false);
		}

		/// <summary>
		/// The alias is looked up before the try block, so a missing property throws "Property not
		/// found" without the "Failed to expand" prefix.
		/// </summary>
		protected string ExpandProperty(string propertyName, bool failIfBlank)
		{
			string result = null;
			string propertyAlias = GetPropertyAlias(propertyName);

			if (_context == null && _validateContext == null && _designTimeContext == null)
			{
				throw new MissingContextException("Context object not found.");
			}

			try
			{
				// Reads the raw string and then expands it. An "Invalid Expression" or "blank"
				// ActionException is caught below and rethrown with the alias prefix, for example
				// "Failed to expand Target : Property value is blank".
				result = ExpandExpression(GetString(propertyName) ?? string.Empty);
				if (failIfBlank && string.IsNullOrEmpty(result))
				{
					throw new ActionException("Property value is blank");
				}

				return result;
			}
			catch (ActionException e)
			{
				throw new ActionException(
					string.Format("Failed to expand {0} : {1}", propertyAlias, e.Message));
			}
		}

		/// <summary>
		/// Returns string.Empty for null or empty input without calling any context. A COMException
		/// from the host becomes an ActionException that keeps the original as its inner exception.
		/// </summary>
		protected string ExpandExpression(string expression)
		{
			if (string.IsNullOrEmpty(expression))
			{
				return string.Empty;
			}

			try
			{
				if (_context != null)
				{
					return _context.ExpandExpression(expression, true);
				}
				else if (_validateContext != null)
				{
					return _validateContext.ExpandExpression(expression, true);
				}
				else if (_designTimeContext != null)
				{
					return _designTimeContext.ExpandExpression(expression, true);
				}
				else
				{
					throw new MissingContextException("Context object not found.");
				}
			}
			catch (COMException e)
			{
				throw new ActionException("Invalid Expression : " + e.Message, e);
			}
		}

		protected IFileSetService FileSetService
		{
			get
			{
				if (_context != null)
				{
					return _context.FileSetService;
				}
				else if (_validateContext != null)
				{
					return _validateContext.FileSetService;
				}
				else if (_designTimeContext != null)
				{
					return _designTimeContext.FileSetService;
				}
				else
				{
					throw new MissingContextException("Context object not found.");
				}
			}
		}

		/// <summary>
		/// Copies the host's file set list into an array by index, from 0 to Count - 1.
		/// </summary>
		protected IFileSet[] GetFileSets()
		{
			System.Collections.Generic.List<IFileSet> fileSets = new System.Collections.Generic.List<IFileSet>();

			var list = FileSetService.GetFileSetList();
			for (int i = 0; i < list.Count; i++)
			{
				fileSets.Add(list.FileSets(i));
			}

			return fileSets.ToArray();
		}

		protected IFileSet GetFileSet(string name)
		{
			return FileSetService.GetFileSetByName(name);
		}

		protected IPropertySetService PropertySetService
		{
			get
			{
				if (_context != null)
				{
					return _context.PropertySetService;
				}
				else if (_validateContext != null)
				{
					return _validateContext.PropertySetService;
				}
				else if (_designTimeContext != null)
				{
					return _designTimeContext.PropertySetService;
				}
				else
				{
					throw new MissingContextException("Context object not found.");
				}
			}
		}

		protected IPropertySet[] GetPropertySets()
		{
			return GetPropertySets(string.Empty);
		}

		protected IPropertySet[] GetPropertySets(string typeFilter)
		{
			System.Collections.Generic.List<IPropertySet> propertySets = new System.Collections.Generic.List<IPropertySet>();

			var list = PropertySetService.GetPropertySetList(typeFilter);
			for (int i = 0; i < list.Count; i++)
			{
				propertySets.Add(list.get_PropertySets(i));
			}

			return propertySets.ToArray();
		}

		protected IPropertySet GetPropertySet(string name)
		{
			return PropertySetService.GetPropertySetByName(name);
		}

		/// <summary>
		/// Goes through ValidateContext, so calling it outside OnValidate throws
		/// MissingContextException and the error flag stays unchanged.
		/// </summary>
		protected void SendValidationError(string actionPropertyName, string message)
		{
			ValidateContext.SendValidationErrorMessage(actionPropertyName, message);
			_validationErrors = true;
		}

		protected void SendOptionsValidationError(string message)
		{
			ValidateContext.SendOptionsValidationError(message);
			_validationErrors = true;
		}

		/// <summary>
		/// Checks the unexpanded property string and reports the error under the property's alias,
		/// not its name.
		/// </summary>
		protected void ValidateNonEmptyProperty(string propertyName)
		{
			string propertyString = GetString(propertyName);
			if (string.IsNullOrEmpty(propertyString))
			{
				SendValidationError(GetPropertyAlias(propertyName), "This property is required");
			}
		}

		/// <summary>
		/// Returns true only if Validate completes and no validation error was sent during it. An
		/// ActionException is reported as a validation error under "Error" and gives false; any
		/// other exception propagates. The validate context is cleared in every case.
		/// </summary>
		internal bool OnValidate(ICustomActionValidateContext Context)
		{
			_validateContext = Context;
			_validationErrors = false;
			try
			{
				Validate();
				return !_validationErrors;
			}
			catch (ActionException e)
			{
				// Still works here because the finally block that clears the validate context runs
				// only after this catch.
				SendValidationError("Error", e.Message);
				return false;
			}
			finally
			{
				_validateContext = null;
			}
		}

		/// <summary>
		/// An ActionException from Loaded is rethrown as a plain Exception with an "Error: " prefix
		/// and no inner exception; other exceptions propagate unchanged; the design-time context is
		/// cleared either way.
		/// </summary>
		internal void OnLoaded(ICustomActionDesignTimeContext Context)
		{
			_designTimeContext = Context;

			try
			{
				Loaded();
			}
			catch (ActionException e)
			{
				throw new Exception("Error: " + e.Message);
			}
			finally
			{
				_designTimeContext = null;
			}
		}

		internal void OnPropertiesChanged(ICustomActionDesignTimeContext Context)
		{
			_designTimeContext = Context;

			try
			{
				PropertiesChanged();
			}
			catch (ActionException e)
			{
				throw new Exception("Error: " + e.Message);
			}
			finally
			{
				_designTimeContext = null;
			}
		}

		internal delegate bool ExecuteDelegate();

		/// <summary>
		/// Runs Target with the execute context set. An ActionException is logged as an error with
		/// its message, and any other exception is logged with its full ToString text; both cases
		/// return false. The catches can log because the context is cleared only in the finally
		/// block.
		/// </summary>
		internal bool ExecuteWrapper(ICustomActionExecuteContext Context, ExecuteDelegate Target)
		{
			SetContext(Context);

			try
			{
				return Target();

			}
			catch (ActionException e)
			{
				SendMessage(e.Message, MessageType.Error);
				return false;
			}
			catch (Exception e)
			{ 
				SendMessage("An unexpected error occured : " + e.ToString(), MessageType.Error);
				return false;
			}
			finally
			{
				SetContext(null);
			}
		}
	}

}

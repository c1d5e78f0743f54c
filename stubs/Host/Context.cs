// Part of the stand-in host (see Program.cs): the contexts and services the host hands to steps.
namespace RentaRel.Host
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text.RegularExpressions;
	using System.Xml.Linq;
	using RentaRel.CustomActionApi.Interop;

	/// <summary>
	/// The execute, validate and design-time contexts of one step.
	/// </summary>
	public class StepContext : ICustomActionExecuteContext, ICustomActionValidateContext, ICustomActionDesignTimeContext, IAction
	{
		private readonly Project _project;
		private readonly Step _step;

		public StepContext(Project project, Step step, PropertyStore properties)
		{
			_project = project;
			_step = step;
			Properties = properties;
		}

		public IPropertyStore Properties { get; }
		public IAction Action => this;
		public string Description => _step.Description;
		public bool IsStopSignalled => _project.IsStopSignalled;
		public IProjectObjectService ProjectObjectService => _project.ProjectObjects;
		public IFileSetService FileSetService => _project.Sets;
		public IPropertySetService PropertySetService => _project.Sets;

		public IOptionsObject GetOptionsObject(string category, string name)
		{
			return _project.Options.FirstOrDefault(o => Same(o.Category, category) && Same(o.Name, name));
		}

		/// <summary>
		/// Replaces each %NAME% with the variable's value; an undefined variable is an error.
		/// </summary>
		public string ExpandExpression(string expression, bool convertEscapeSequences)
		{
			if (convertEscapeSequences)
			{
				expression = Regex.Replace(expression, @"\\([nt\\])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : "\\");
			}

			return Regex.Replace(expression, @"%([^%\s]+)%", m => _project.Variables.TryGetValue(m.Groups[1].Value, out var value)
				? value
				: throw new COMException("Variable not defined: " + m.Groups[1].Value));
		}

		public void SendLogMessage(string message, StatusType status) => _project.Log(message, status);
		public void StartMessageGroup(string name) => _project.Group(1, name);
		public void EndMessageGroup() => _project.Group(-1);
		public void SendStringMetric(string category, string name, string value) => _project.Write("Metric " + category + "/" + name + " = " + value);
		public void SendIntegerMetric(string category, string name, int value) => _project.Write("Metric " + category + "/" + name + " = " + value);
		public void SendProgressMessage(string message, int percent) => _project.Write("Progress " + percent + "%: " + message);
		public void SendValidationErrorMessage(string propertyName, string message) => _project.Write("Validation error in " + propertyName + ": " + message);
		public void SendOptionsValidationError(string message) => _project.Write("Options error: " + message);

		/// <summary>
		/// This stand-in keeps no secrets: what it is given is returned as it is.
		/// </summary>
		public string DecryptString(string value) => value;

		public void SetVariable(string name, object value)
		{
			_project.Variables[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
			_project.Write("Variable " + name + " = " + _project.Variables[name]);
		}

		internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}

	public class Property : IProperty
	{
		public string Name { get; set; }
		public string Alias { get; set; }
		public object Value { get; set; }
	}

	/// <summary>
	/// A step's or an options object's typed properties, from &lt;Property&gt; elements.
	/// </summary>
	public class PropertyStore : IPropertyStore
	{
		private readonly List<Property> _items = new List<Property>();

		public static PropertyStore Load(XElement element)
		{
			var store = new PropertyStore();
			foreach (var property in element.Elements("Property"))
			{
				string value = property.Value;
				string type = (string)property.Attribute("Type") ?? "String";
				store._items.Add(new Property
				{
					Name = (string)property.Attribute("Name") ?? throw new FormatException("a <Property> has no Name"),
					Alias = (string)property.Attribute("Alias"),
					Value = type == "Integer" ? int.Parse(value, CultureInfo.InvariantCulture)
						: type == "Double" ? double.Parse(value, CultureInfo.InvariantCulture)
						: type == "Boolean" ? bool.Parse(value)
						: type == "String" ? (object)value
						: throw new FormatException("unknown property type " + type),
				});
			}

			return store;
		}

		public int IndexOf(string name) => _items.FindIndex(p => StepContext.Same(p.Name, name));
		public IProperty get_Properties(int index) => _items[index];
		public object get_PropertyAsVariant(string name) => Find(name).Value;
		public string get_PropertyAsString(string name) => Convert.ToString(Find(name).Value, CultureInfo.InvariantCulture);
		public bool get_PropertyAsBoolean(string name) => Convert.ToBoolean(Find(name).Value, CultureInfo.InvariantCulture);
		public void set_PropertyAsInteger(string name, int value) => Find(name).Value = value;
		public void set_PropertyAsDouble(string name, double value) => Find(name).Value = value;
		public void set_PropertyAsBoolean(string name, bool value) => Find(name).Value = value;
		public void set_PropertyAsString(string name, string value) => Find(name).Value = value;
		public void set_PropertyAsVariant(string name, object value) => Find(name).Value = value;

		private Property Find(string name)
		{
			int index = IndexOf(name);
			return index >= 0 ? _items[index] : throw new COMException("Property not found: " + name);
		}
	}

	public class OptionsObject : IOptionsObject
	{
		public string Category { get; set; }
		public string Name { get; set; }
		public IPropertyStore Properties { get; set; }
	}

	public class StringsObject : List<string>, IStringsObject
	{
	}

	public class CommandLine : ICommandLineBuilder
	{
		private readonly List<string> _arguments = new List<string>();

		public string DefArgSeparator { get; set; } = " ";
		public string DefNameValueSeparator { get; set; } = " ";
		public string AsString() => string.Join(DefArgSeparator, _arguments);
		public void Clear() => _arguments.Clear();

		public void AddArgument(string name, string value, ArgQuoteType quoteType)
		{
			value = value ?? "";
			bool needsQuotes = value.Length == 0 || value.Contains(" ");
			if (quoteType == ArgQuoteType.aqtDouble || (quoteType == ArgQuoteType.aqtAutoDouble && needsQuotes))
			{
				value = "\"" + value + "\"";
			}
			else if (quoteType == ArgQuoteType.aqtSingle || (quoteType == ArgQuoteType.aqtAutoSingle && needsQuotes))
			{
				value = "'" + value + "'";
			}

			_arguments.Add(string.IsNullOrEmpty(name) ? value : name + DefNameValueSeparator + value);
		}
	}

	public class FileSet : IFileSet
	{
		public string Name { get; set; }
	}

	public class PropertySet : IPropertySet
	{
		public string Name { get; set; }
		public string Type { get; set; }
	}

	public class FileSetList : List<IFileSet>, IFileSetList
	{
		public IFileSet FileSets(int index) => this[index];
	}

	public class PropertySetList : List<IPropertySet>, IPropertySetList
	{
		public IPropertySet get_PropertySets(int index) => this[index];
	}

	/// <summary>
	/// The file sets and property sets the project declares.
	/// </summary>
	public class SetServices : IFileSetService, IPropertySetService
	{
		public List<FileSet> FileSets { get; } = new List<FileSet>();
		public List<PropertySet> PropertySets { get; } = new List<PropertySet>();

		public IFileSetList GetFileSetList()
		{
			var list = new FileSetList();
			list.AddRange(FileSets);
			return list;
		}

		public IFileSet GetFileSetByName(string name) => FileSets.FirstOrDefault(f => StepContext.Same(f.Name, name));

		public IPropertySetList GetPropertySetList(string typeFilter)
		{
			var list = new PropertySetList();
			list.AddRange(PropertySets.Where(p => string.IsNullOrEmpty(typeFilter) || StepContext.Same(p.Type, typeFilter)));
			return list;
		}

		public IPropertySet GetPropertySetByName(string name) => PropertySets.FirstOrDefault(p => StepContext.Same(p.Name, name));
	}

	/// <summary>
	/// Objects the steps share, found by name and category.
	/// </summary>
	public class ProjectObjectService : IProjectObjectServiceEx
	{
		private readonly List<IProjectObject> _objects = new List<IProjectObject>();

		public void RegisterObject(IProjectObject projectObject) => _objects.Add(projectObject);
		public void UnRegisterObject(IProjectObject projectObject) => _objects.Remove(projectObject);
		public bool IsDuplicateObject(string name, string category) => AquireProjectObject(name, category) != null;

		public IProjectObject AquireProjectObject(string name, string category)
		{
			return _objects.FirstOrDefault(o => StepContext.Same(o.Name, name) && StepContext.Same(o.Category, category));
		}

		/// <summary>
		/// Steps run one at a time here, so no other step waits for a released object.
		/// </summary>
		public void ReleaseObject(IProjectObject projectObject)
		{
		}
	}
}

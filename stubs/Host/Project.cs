// Part of the stand-in host (see Program.cs): the project file, its steps and how they are run.
namespace RentaRel.Host
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Xml.Linq;
	using RentaRel.CustomActionApi.Interop;

	public class Step
	{
		public object Instance;
		public string Description;
		public string Variable;
		public StepContext Context;
		public List<Step> Children = new List<Step>();
	}

	public class Project
	{
		private static readonly string[] Levels = { "Normal", "Info", "Success", "Warning", "Error", "Trace" };

		private readonly TextWriter _output;
		private readonly List<Step> _steps = new List<Step>();
		private readonly object _outputLock = new object();
		private int _indent;
		private volatile bool _stopSignalled;
		private Step _running;

		public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public List<OptionsObject> Options { get; } = new List<OptionsObject>();
		public SetServices Sets { get; } = new SetServices();
		public ProjectObjectService ProjectObjects { get; } = new ProjectObjectService();
		public bool IsStopSignalled => _stopSignalled;

		private Project(TextWriter output)
		{
			_output = output;
		}

		public static Project Load(string path, TextWriter output)
		{
			var project = new Project(output);
			var root = XDocument.Load(path).Root;
			if (root.Name != "Project")
			{
				throw new InvalidDataException("the root element is not <Project>");
			}

			foreach (var element in root.Elements())
			{
				switch (element.Name.LocalName)
				{
					case "Variable":
						project.Variables[Required(element, "Name")] = element.Value;
						break;
					case "Options":
						project.Options.Add(new OptionsObject { Category = Required(element, "Category"), Name = Required(element, "Name"), Properties = PropertyStore.Load(element) });
						break;
					case "FileSet":
						project.Sets.FileSets.Add(new FileSet { Name = Required(element, "Name") });
						break;
					case "PropertySet":
						project.Sets.PropertySets.Add(new PropertySet { Name = Required(element, "Name"), Type = (string)element.Attribute("Type") ?? "" });
						break;
					case "Action":
						project._steps.Add(project.LoadStep(element));
						break;
					default:
						throw new InvalidDataException("unknown element <" + element.Name + ">");
				}
			}

			return project;
		}

		private static string Required(XElement element, string attribute)
		{
			return (string)element.Attribute(attribute)
				?? throw new InvalidDataException("<" + element.Name + "> has no " + attribute + " attribute");
		}

		private Step LoadStep(XElement element)
		{
			var step = new Step
			{
				Instance = Activator.CreateInstance(Type.GetType(Required(element, "Class"), true)),
				Description = (string)element.Attribute("Description") ?? Required(element, "Class"),
				Variable = (string)element.Attribute("Variable"),
			};
			if (!(step.Instance is ICustomAction || step.Instance is ICustomExecuteAction || step.Instance is ICustomIteratorAction))
			{
				throw new InvalidDataException(step.Description + " is not a step");
			}

			step.Context = new StepContext(this, step, PropertyStore.Load(element));
			step.Children.AddRange(element.Elements("Action").Select(LoadStep));
			return step;
		}

		private IEnumerable<Step> AllSteps(IEnumerable<Step> steps)
		{
			return steps.SelectMany(step => new[] { step }.Concat(AllSteps(step.Children)));
		}

		/// <summary>
		/// Loads every step at design time, runs the steps in order until one fails, then cleans up.
		/// </summary>
		public bool Run()
		{
			bool result = false;
			try
			{
				foreach (var step in AllSteps(_steps))
				{
					(step.Instance as ICustomActionDesignTime)?.OnLoaded(step.Context);
				}

				result = RunSteps(_steps);
			}
			catch (Exception e)
			{
				Write("Error: " + e.Message);
			}
			finally
			{
				foreach (var step in AllSteps(_steps))
				{
					(step.Instance as ICustomActionDesignTimeCleanup)?.Cleanup(step.Context);
				}
			}

			Write(result ? "Project succeeded" : "Project failed");
			return result;
		}

		/// <summary>
		/// Called on Ctrl+C: signals the stop and aborts the running step when it supports that.
		/// </summary>
		public void Stop()
		{
			_stopSignalled = true;
			var step = _running;
			if (step?.Instance is ICustomAction action && action.SupportsAbort())
			{
				action.AbortAction(step.Context);
			}
		}

		private bool RunSteps(List<Step> steps)
		{
			foreach (var step in steps)
			{
				Write("Step: " + step.Description);
				_running = step;
				bool result;
				try
				{
					result = Validate(step) && Execute(step) && !_stopSignalled;
				}
				catch (Exception e)
				{
					Write("Error: " + e.Message);
					result = false;
				}
				finally
				{
					_running = null;
				}

				if (!result)
				{
					Write("Step failed: " + step.Description);
					return false;
				}
			}

			return true;
		}

		private static bool Validate(Step step)
		{
			switch (step.Instance)
			{
				case ICustomAction action:
					return action.OnValidate(step.Context);
				case ICustomExecuteAction action:
					return action.OnValidate(step.Context);
				default:
					return ((ICustomIteratorAction)step.Instance).OnValidate(step.Context);
			}
		}

		private bool Execute(Step step)
		{
			switch (step.Instance)
			{
				case ICustomAction action:
					return action.OnExecute(step.Context);
				case ICustomExecuteAction action:
					return RunProgram(action, step.Context);
				default:
					return RunLoop((ICustomIteratorAction)step.Instance, step);
			}
		}

		private bool RunLoop(ICustomIteratorAction loop, Step step)
		{
			if (loop.IsVariableCompulsory(step.Context) && string.IsNullOrEmpty(step.Variable))
			{
				Write("Error: this loop needs a Variable attribute");
				return false;
			}

			var list = new StringsObject();
			if (!loop.OnInitialiseIterator(step.Context, list))
			{
				return false;
			}

			for (int i = 0; i < list.Count; i++)
			{
				string value = loop.OnGetCurrentValue(step.Context, list, i);
				if (!string.IsNullOrEmpty(step.Variable))
				{
					step.Context.SetVariable(step.Variable, value);
				}

				if (!RunSteps(step.Children))
				{
					return false;
				}

				_running = step;
			}

			return true;
		}

		private bool RunProgram(ICustomExecuteAction action, StepContext context)
		{
			var commandLine = new CommandLine();
			bool redirectStdOut = true, redirectStdErr = true, liveCapture = true, hideWindow = true, waitForCompletion = true;
			if (!action.BeforeExecute(context, commandLine, ref redirectStdOut, ref redirectStdErr, ref liveCapture, ref hideWindow, ref waitForCompletion))
			{
				return false;
			}

			string path = action.GetExecutablePath(context);
			if (string.IsNullOrEmpty(path) || !action.GetCommandLine(context, commandLine))
			{
				return false;
			}

			var startInfo = new ProcessStartInfo(path, commandLine.AsString())
			{
				WorkingDirectory = action.GetStartDir(context) ?? "",
				UseShellExecute = false,
				CreateNoWindow = hideWindow,
				RedirectStandardOutput = redirectStdOut && waitForCompletion,
				RedirectStandardError = redirectStdErr && waitForCompletion,
			};
			Write("Running: " + path + " " + startInfo.Arguments);

			var held = new List<(bool IsError, string Line)>();
			void Deliver(bool isError, string line)
			{
				lock (action)
				{
					if (isError)
					{
						action.OnStdErr(context, line);
					}
					else
					{
						action.OnStdOut(context, line);
					}
				}
			}

			void Received(bool isError, string line)
			{
				if (line != null && liveCapture)
				{
					Deliver(isError, line);
				}
				else if (line != null)
				{
					lock (held)
					{
						held.Add((isError, line));
					}
				}
			}

			using (var process = new Process { StartInfo = startInfo })
			{
				process.OutputDataReceived += (sender, e) => Received(false, e.Data);
				process.ErrorDataReceived += (sender, e) => Received(true, e.Data);
				try
				{
					process.Start();
				}
				catch (Win32Exception e)
				{
					Write("Error: cannot start " + path + ": " + e.Message);
					return false;
				}

				if (!waitForCompletion)
				{
					return action.OnSuccess(context, 0);
				}

				if (startInfo.RedirectStandardOutput)
				{
					process.BeginOutputReadLine();
				}

				if (startInfo.RedirectStandardError)
				{
					process.BeginErrorReadLine();
				}

				process.WaitForExit();
				held.ForEach(item => Deliver(item.IsError, item.Line));
				Write("Exit code: " + process.ExitCode);
				return action.OnInterpretResult(context, process.ExitCode)
					? action.OnSuccess(context, process.ExitCode)
					: action.OnFailure(context, process.ExitCode);
			}
		}

		internal void Log(string message, StatusType status)
		{
			Write("[" + Levels[(int)status] + "] " + message);
		}

		internal void Group(int change, string name = null)
		{
			if (name != null)
			{
				Write("Group: " + name);
			}

			_indent = Math.Max(0, _indent + change);
		}

		internal void Write(string line)
		{
			lock (_outputLock)
			{
				_output.WriteLine(new string(' ', 2 * _indent) + line);
			}
		}
	}
}

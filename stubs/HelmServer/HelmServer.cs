// Stand-in for the Helm hosting control panel's HTTP XML API, which commands other machines and is
// not rebuilt. It listens on 127.0.0.1 and answers the five methods the Helm steps call from an
// XML data file (see helm-data.xml), keeping account suspension in memory:
//   GET /?action=<Method>&Username=<login>&Password=<password>&<parameters>
// Answer shape, shared with HelmActions.HelmBase:
//   <HelmResponse><Record><Field>value</Field>...</Record>...</HelmResponse>
//   <HelmResponse><Error>error text</Error></HelmResponse>
// Each Record holds the attributes of one data element, as child elements.
namespace HelmServer
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml.Linq;

	public class HelmServer
	{
		private readonly XElement _data;
		private readonly HttpListener _listener = new HttpListener();

		/// <summary>
		/// The IDs of the suspended user accounts.
		/// </summary>
		public HashSet<string> Suspended { get; } = new HashSet<string>();

		public HelmServer(int port, string dataFile)
		{
			_data = XDocument.Load(dataFile).Root;
			_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		public static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("Usage: dotnet run --project stubs/HelmServer -- <port> <data.xml>");
				Environment.Exit(2);
			}

			new HelmServer(int.Parse(args[0]), args[1]).Start();
			Console.WriteLine("Helm stand-in listening on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			_listener.Start();
			Task.Run(Serve);
		}

		public void Stop()
		{
			_listener.Close();
		}

		private async Task Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
				{
					return;
				}

				byte[] body = Encoding.UTF8.GetBytes(new XElement("HelmResponse", Answer(context.Request.QueryString)).ToString());
				context.Response.ContentType = "text/xml; charset=utf-8";
				await context.Response.OutputStream.WriteAsync(body);
				context.Response.Close();
			}
		}

		private object Answer(NameValueCollection query)
		{
			string action = query["action"];
			Console.WriteLine("Request: " + action);
			if (query["Username"] != (string)_data.Attribute("Username") || query["Password"] != (string)_data.Attribute("Password"))
			{
				return Error("Login failed");
			}

			switch (action)
			{
				case "GetPlans":
					return _data.Elements("Plan").Select(Record);
				case "GetPlanTemplates":
					return _data.Elements("PlanTemplate").Select(Record);
				case "GetPlanTemplateByID":
					var template = _data.Elements("PlanTemplate").FirstOrDefault(t => (string)t.Attribute("PlanTemplateId") == query["PlanTemplateID"]);
					return template == null ? Error("Unknown plan template: " + query["PlanTemplateID"]) : Record(template);
				case "SuspendAccount":
				case "UnsuspendAccount":
					return SetSuspended(query["UserAccountId"], bool.TryParse(query["IncludeChildren"], out bool children) && children, action == "SuspendAccount");
				default:
					return Error("Unknown action: " + action);
			}
		}

		private object SetSuspended(string accountId, bool includeChildren, bool suspend)
		{
			var accounts = _data.Elements("Account").ToList();
			if (!accounts.Any(a => (string)a.Attribute("UserAccountId") == accountId))
			{
				return Error("Unknown user account: " + accountId);
			}

			var changed = new List<string> { accountId };
			for (int i = 0; includeChildren && i < changed.Count; i++)
			{
				changed.AddRange(accounts.Where(a => (string)a.Attribute("Parent") == changed[i]).Select(a => (string)a.Attribute("UserAccountId")));
			}

			foreach (string id in changed)
			{
				_ = suspend ? Suspended.Add(id) : Suspended.Remove(id);
				Console.WriteLine("Account " + id + (suspend ? " suspended" : " unsuspended"));
			}

			return null;
		}

		private static XElement Record(XElement item)
		{
			return new XElement("Record", item.Attributes().Select(a => new XElement(a.Name, a.Value)));
		}

		private static XElement Error(string message)
		{
			return new XElement("Error", message);
		}
	}
}

/*
 * Runs Helm steps over HTTP against a local HelmServer and checks the log, the variables they set
 * and the server's Suspended accounts. xUnit makes a new instance per test, so the constructor and
 * Dispose give each test a fresh server on its own loopback port, with data from helm-data.xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static RentaRel.Tests.Projects;

namespace RentaRel.Tests
{
	public class HelmTests : IDisposable
	{
		private readonly int _port = FreePort();
		private readonly HelmServer.HelmServer _server;

		public HelmTests()
		{
			_server = new HelmServer.HelmServer(_port, "helm-data.xml");
			_server.Start();
		}

		public void Dispose()
		{
			_server.Stop();
		}

		/// <summary>
		/// Asks the OS for a free port via port 0 and then releases it. Another process could take
		/// it before the server binds.
		/// </summary>
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private string Helm(string type, params string[] properties)
		{
			// Starts every step with the URL and credentials. FailedRequests and
			// ListWithNoRecordsIsEmpty pass a second HelmURL later and expect it to take effect.
			return Step("HelmActions." + type + ", HelmActions", type,
				new[] { "HelmURL=http://127.0.0.1:" + _port + "/", "Username=admin", "Password=secret" }.Concat(properties).ToArray());
		}

		[Theory]
		[InlineData("GetPlanList", "IncludePlanName=true", "1 [Basic]\n2 [Pro]")]
		[InlineData("GetPlanList", "IncludePlanName=false", "1\n2")]
		[InlineData("GetPlanTemplateList", "IncludePlanTemplateName=true", "7 [Starter]\n8 [Business]")]
		[InlineData("GetPlanTemplateList", "IncludePlanTemplateName=false", "7\n8")]
		public void ListStepsWriteOneLinePerRecord(string type, string includeName, string expected)
		{
			var (code, output) = Run(Helm(type, "OutputToLog=true", "WriteToVariable=LIST", includeName));
			Assert.Equal(0, code);
			// Records are joined by \n; the trailing \n in the check marks where the text ends.
			Assert.Contains("[Trace] " + expected + "\n", output);
			Assert.Contains("Variable LIST = " + expected + "\n", output);
		}

		[Fact]
		public void ListWithNoRecordsIsEmpty()
		{
			// A second server whose data holds no records, so the list variable is set to an empty
			// string.
			string data = Path.GetTempFileName();
			File.WriteAllText(data, "<HelmData Username=\"admin\" Password=\"secret\" />");
			int port = FreePort();
			var empty = new HelmServer.HelmServer(port, data);
			empty.Start();
			var (code, output) = Run(Helm("GetPlanList", "OutputToLog=false", "WriteToVariable=LIST", "IncludePlanName=true",
				"HelmURL=http://127.0.0.1:" + port + "/"));
			empty.Stop();
			Assert.Equal(0, code);
			Assert.Contains("Variable LIST = \n", output);
		}

		[Fact]
		public void TemplateByIdWritesOneFieldPerLine()
		{
			var (code, output) = Run(Helm("GetPlanTemplate", "PlanTemplateID=8", "OutputToLog=false", "WriteToVariable=T"));
			Assert.Equal(0, code);
			Assert.Contains("Variable T = PlanTemplateId=8\nName=Business\nDiskSpaceMB=5000\nDomains=10\n", output);
		}

		[Fact]
		public void SuspendAndUnsuspendWithAndWithoutChildren()
		{
			// Compares the whole suspended set, ignoring order. The server's state carries over
			// between the four calls.
			void Expect(string type, string account, bool children, params string[] suspended)
			{
				Assert.Equal(0, Run(Helm(type, "IncludeChildren=" + children, "UserAccountId=" + account)).Code);
				Assert.Equal(suspended.OrderBy(id => id), _server.Suspended.OrderBy(id => id));
			}

			Expect("SuspendAccount", "101", false, "101");
			// With children, suspending 100 also suspends 101 and 102 in the test data.
			Expect("SuspendAccount", "100", true, "100", "101", "102");
			Expect("UnsuspendAccount", "101", false, "100", "102");
			Expect("UnsuspendAccount", "100", true);
		}

		[Theory]
		[InlineData("Password=wrong", "[Error] Helm error: Login failed")]
		[InlineData("PlanTemplateID=99", "[Error] Helm error: Unknown plan template: 99")]
		[InlineData("HelmURL=http://127.0.0.1:1/", "[Error] Helm request failed:")]
		[InlineData("HelmURL=", "Validation error in HelmURL: This property is required")]
		public void FailedRequests(string change, string expected)
		{
			// Nothing listens on port 1, so that case fails at the request rather than with a Helm
			// error.
			var (code, output) = Run(Helm("GetPlanTemplate", "PlanTemplateID=7", "OutputToLog=true", "WriteToVariable=", change));
			Assert.Equal(1, code);
			Assert.Contains(expected, output);
		}
	}
}

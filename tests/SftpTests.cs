/*
 * Drives SFTP steps end to end: each test builds a project from Connect, Sftp and List snippets,
 * runs it through Projects.Run, and checks the exit code, the logged output and the files on disk.
 * A test instance seeds its own remote folder in the constructor and deletes it, along with a
 * local folder, in Dispose. Every step snippet names the connection "main", which Connect opens.
 * Server details come from environment variables, read through Env; FromEnv substitutes them
 * inside properties and expected messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static RentaRel.Tests.Projects;

namespace RentaRel.Tests
{
	/// <summary>
	/// Runs against the OpenSSH server that tests/sshd.sh starts. Each test gets a folder of its
	/// own in the test user's home, and a local one.
	/// </summary>
	public class SftpTests : IDisposable
	{
		/// <summary>
		/// The Guid makes the folder unique to this test instance, so tests never see each other's
		/// files.
		/// </summary>
		private readonly string _remote = Path.Combine(Env("SFTP_HOME"), "test-" + Guid.NewGuid().ToString("N"));
		private readonly string _local = Directory.CreateTempSubdirectory().FullName;

		public SftpTests()
		{
			// The seeded names are chosen for the mask and case tests: two extensions in different
			// case, a .log file, and one file in a subdirectory for the recursive download.
			foreach (var (name, text) in new[] { ("a.txt", "alpha"), ("b.TXT", "bravo"), ("c.log", "charlie"), ("sub/d.txt", "delta") })
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_remote, name)));
				File.WriteAllText(Path.Combine(_remote, name), text);
			}
			// Hands the seeded tree to the server's login, because several tests copy and create
			// inside it. WaitForExit keeps the test from starting before ownership changes.
			Process.Start("chown", new[] { "-R", Env("SFTP_USER"), _remote }).WaitForExit();
		}

		public void Dispose()
		{
			Directory.Delete(_remote, true);
			Directory.Delete(_local, true);
		}

		private static string Env(string name)
		{
			// Throws instead of returning null, so a missing variable stops the test with a
			// message rather than building a property with an empty value.
			return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the tests through tests/sshd.sh");
		}

		/// <summary>
		/// Replaces the names of the server's environment variables in a property by their values.
		/// </summary>
		private static string FromEnv(string property)
		{
			// The match is greedy, so in "key SFTP_HOST_KEY" the whole name is replaced, not
			// SFTP_HOST followed by "_KEY". An unset name throws through Env.
			return Regex.Replace(property, "SFTP_[A-Z_]+", m => Env(m.Value));
		}

		private static string Connect(params string[] properties)
		{
			// Extra properties are appended after the defaults, and Step keeps the last property
			// of each name. For example, "Password=wrong" replaces the password from the
			// environment.
			return Step("RentaRel.SFTP.SFTPConnect, RentaRel.SFTP", "SFTPConnect", new[] { "ConnectionName=main", "Hostname=" + Env("SFTP_HOST"),
				"Port=" + Env("SFTP_PORT"), "Username=" + Env("SFTP_USER"), "Token=", "Password=" + Env("SFTP_PASSWORD"), "PrivateKeyFile=",
				"ServerPublicKey=", "CachePublicKey=false", "SocketTimeout=10000", "MaintainTimestamp=true", "KeepAlive=true", "KeepAlivePeriod=30" }
				.Concat(properties.Select(FromEnv)).ToArray());
		}

		private static string Sftp(string type, params string[] properties)
		{
			// Both defaults can be overridden the same way, as the reconnect and connection-name
			// tests do.
			return Step("RentaRel.SFTP." + type + ", RentaRel.SFTP", type, new[] { "ConnectionName=main", "TryReconnect=false" }.Concat(properties).ToArray());
		}

		private string List(params string[] properties)
		{
			// LogListingToVariable makes the host print "Variable LISTING = …", which the listing
			// tests match.
			return Sftp("SFTPListDirectory", new[] { "RemotePath=" + _remote, "RemoteMask=*", "CaseSensitive=false", "IncludeFiles=true",
				"IncludeDirectories=true", "SuppressParentDirectories=true", "LongFilenames=false", "LogListingToVariable=LISTING" }.Concat(properties).ToArray());
		}

		[Theory]
		[InlineData("Password=SFTP_PASSWORD", "PrivateKeyFile=")]
		[InlineData("Password=", "PrivateKeyFile=SFTP_KEY_FILE")]
		public void ConnectsByPasswordOrByKey(string password, string key)
		{
			// One case clears the key and the other clears the password, so each login method is
			// tried alone.
			var (code, output) = Run(Connect(password, key) + Sftp("SFTPCheckIfConnected", "ReconnectIfNotConnected=false"));
			Assert.Equal(0, code);
			Assert.Contains("[Info] Connected\n", output);
		}

		[Theory]
		[InlineData("ServerPublicKey=SHA256:wrong", 1, "[Info] Cannot connect to 127.0.0.1: the server's key SFTP_HOST_KEY does not match the expected key SHA256:wrong")]
		[InlineData("ServerPublicKey=SFTP_HOST_KEY", 0, "[Trace] Server Public Key validated: SFTP_HOST_KEY")]
		[InlineData("CachePublicKey=true", 0, "[Trace] Server public key cached: SFTP_HOST_KEY")]
		[InlineData("Password=wrong", 1, "[Info] Cannot connect to 127.0.0.1: Permission denied (password).")]
		public void ChecksTheServerAndTheLogin(string property, int expectedCode, string expected)
		{
			// The expected text also goes through FromEnv, so the host key in it is the real one.
			// A failed connect ends the run with code 1.
			var (code, output) = Run(Connect(property));
			Assert.Equal(expectedCode, code);
			Assert.Contains(FromEnv(expected), output);
		}

		[Theory]
		[InlineData("*.TXT", false, false, true, "a.txt\nb.TXT\n")]
		[InlineData("*.txt", true, false, true, "a.txt\n")]
		[InlineData("*", false, true, false, ".\n..\na.txt\nb.TXT\nc.log\nsub\n")]
		[InlineData("?.*", false, true, true, "a.txt\nb.TXT\nc.log\n")]
		public void ListsTheEntriesThatMatch(string mask, bool caseSensitive, bool directories, bool suppressParents, string expected)
		{
			// For "*.TXT" case-insensitive without directories, a.txt and b.TXT match but c.log
			// does not. With "*.txt" case-sensitive, only a.txt matches. With "*", directories
			// included and parents kept, the listing also has ".", ".." and sub. With "?.*", sub
			// has no dot and drops out.
			var (code, output) = Run(Connect() + List("RemoteMask=" + mask, "CaseSensitive=" + caseSensitive,
				"IncludeDirectories=" + directories, "SuppressParentDirectories=" + suppressParents));
			Assert.Equal(0, code);
			Assert.Contains("Variable LISTING = " + expected + "\n", output);
		}

		[Fact]
		public void ListsLongNamesLikeLs()
		{
			// Size 7 is the length of "charlie"; owner and group are numeric, as in an ls -ln
			// line.
			Assert.Matches(@"Variable LISTING = -rw-r--r-- 1 \d+ +\d+ +7 \w{3} \d\d \d\d:\d\d c\.log\n\n",
				Run(Connect() + List("RemoteMask=c.log", "LongFilenames=true")).Output);
		}

		[Fact]
		public void DownloadsOneFileWithItsTime()
		{
			var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			File.SetLastWriteTimeUtc(Path.Combine(_remote, "a.txt"), time);
			// A LocalFile ending in "/" stores the file under its remote name. MaintainTimestamp
			// from Connect is what carries the 2020 time across.
			var (code, output) = Run(Connect() + Sftp("SFTPDownloadFile", "RemoteFile=" + _remote + "/a.txt", "LocalFile=" + _local + "/", "DownloadMode=0"));
			Assert.Equal(0, code);
			Assert.Contains("Progress 100%: Downloading " + _remote + "/a.txt", output);
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(_local, "a.txt")));
			Assert.Equal(time, File.GetLastWriteTimeUtc(Path.Combine(_local, "a.txt")));
		}

		[Fact]
		public void DownloadsTheFilesThatMatchRecursively()
		{
			File.WriteAllText(Path.Combine(_local, "A.TXT"), "kept");
			// Case-sensitive "*.txt" picks a.txt and sub/d.txt but not b.TXT. CaseConversion=2
			// uppercases them to A.TXT and SUB/D.TXT. The pre-written A.TXT makes mode 1 skip that
			// file.
			var (code, output) = Run(Connect() + Sftp("SFTPDownloadFiles", "RemotePath=" + _remote + "/", "RemoteMask=*.txt", "LocalPath=" + _local,
				"CaseSensitive=true", "Recursive=true", "DownloadMode=1", "CaseConversion=2"));
			Assert.Equal(0, code);
			Assert.Contains("[Info] Local file exists, skipped: " + _local + "/A.TXT", output);
			Assert.Equal("kept", File.ReadAllText(Path.Combine(_local, "A.TXT")));
			Assert.Equal("delta", File.ReadAllText(Path.Combine(_local, "SUB", "D.TXT")));
			Assert.Equal(new[] { "A.TXT", "SUB" }, Directory.GetFileSystemEntries(_local).Select(Path.GetFileName).Order());
		}

		[Fact]
		public void CopiesARemoteFileUnlessTheDestinationExists()
		{
			// Each Run opens a new connection, so both runs carry their own Connect.
			string Copy(bool overwrite) => Connect() + Sftp("SFTPCopyRemoteFile", "Source=" + _remote + "/a.txt", "Destination=" + _remote + "/b.TXT",
				"AllowOverwrite=" + overwrite);
			var (code, output) = Run(Copy(false));
			Assert.Equal(1, code);
			Assert.Contains("[Info] Cannot copy " + _remote + "/a.txt: " + _remote + "/b.TXT already exists.", output);
			Assert.Equal(0, Run(Copy(true)).Code);
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(_remote, "b.TXT")));
		}

		[Fact]
		public void CreatesADirectoryWithItsPermissions()
		{
			// The flags spell rwx r-x ---, that is octal 750.
			string Create(string name, bool fail) => Connect() + Sftp("SFTPCreateDirectory", "NewDirectoryName=" + _remote + "/" + name,
				"FailIfDirectoryExists=" + fail, "UserReadPermission=true", "UserWritePermission=true", "UserExecutePermission=true",
				"GroupReadPermission=true", "GroupWritePermission=false", "GroupExecutePermission=true", "OtherReadPermission=false",
				"OtherWritePermission=false", "OtherExecutePermission=false");
			Assert.Equal(0, Run(Create("new", true)).Code);
			Assert.Equal((UnixFileMode)Convert.ToInt32("750", 8), File.GetUnixFileMode(Path.Combine(_remote, "new")));
			// "sub" already exists from the constructor; only with FailIfDirectoryExists does that
			// fail.
			Assert.Equal(0, Run(Create("sub", false)).Code);
			var (code, output) = Run(Create("sub", true));
			Assert.Equal(1, code);
			Assert.Contains("[Error] Directory already exists: " + _remote + "/sub", output);
		}

		[Fact]
		public void QueriesTheHomeFolderAndTheSpace()
		{
			// The first step stores the home path in HOME, and %HOME% expands it in the second.
			// Empty variable names leave those quantities unreported.
			var (code, output) = Run(Connect() + Sftp("SFTPGetHomeDirectory", "Username=" + Env("SFTP_USER"), "UseLongPath=true", "HomeDirPath=HOME")
				+ Sftp("SFTPGetSpaceFree", "Path=%HOME%", "UnusedBytesAvailableToUserVariable=FREE", "BytesAvailableToUserVariable=",
				"BytesOnDeviceVariable=SIZE", "UnusedBytesOnDeviceVariable=", "BytesPerAllocationUnitVariable="));
			Assert.Equal(0, code);
			Assert.Contains("Variable HOME = " + Env("SFTP_HOME") + "\n", output);
			// SFTP_HOME is also a path on this machine, which the constructor writes into, so
			// DriveInfo reads the same total size the server reports.
			Assert.Contains("Variable SIZE = " + new DriveInfo(Env("SFTP_HOME")).TotalSize + "\n", output);
			Assert.Matches("Variable FREE = [1-9][0-9]*\n", output);
		}

		[Fact]
		public void ChecksAndRestoresTheConnectionAfterADisconnect()
		{
			// The first check reconnects on its own, and the listing reconnects through
			// TryReconnect. The last check may not reconnect, so it fails the project.
			var (code, output) = Run(Connect() + Sftp("SFTPDisconnect") + Sftp("SFTPCheckIfConnected", "ReconnectIfNotConnected=true")
				+ Sftp("SFTPDisconnect") + List("TryReconnect=true") + Sftp("SFTPDisconnect") + Sftp("SFTPCheckIfConnected", "ReconnectIfNotConnected=false"));
			Assert.Equal(1, code);
			Assert.Contains("[Info] Successfully reconnected", output);
			Assert.Contains("[Success] Reconnection successful", output);
			// EndsWith shows the run stops at that failing step.
			Assert.EndsWith("[Error] Not connected.\n[Trace] Releasing connection object\nStep failed: SFTPCheckIfConnected\nProject failed\n", output);
		}

		[Fact]
		public void AStepNeedsAConnectionOfItsName()
		{
			// Only "main" is open, so a step naming "other" finds no connection.
			var (code, output) = Run(Connect() + Sftp("SFTPDisconnect", "ConnectionName=other"));
			Assert.Equal(1, code);
			Assert.Contains("[Error] SFTP Connection not found: other", output);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace prideTia.Tests
{
	/// <summary>
	/// The updater as it is started: a fresh copy of its output folder, a server folder of the test's own behind
	/// the stand-in update server, and `mono lanrerelKindergartenWebUpdate.exe` on the test's X display.
	/// </summary>
	sealed class Updater : IDisposable
	{
		public const string Title = "유치원 장부 업데이트";
		public const string Web = "/lanrerelKindergartenWeb/";
		static readonly string AppDir = Setting("AppDir");
		static readonly string Stubs = Setting("Stubs");

		public readonly string Root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
		public readonly string Install;
		readonly List<string> lines = new List<string>();
		int started = 1;
		Process server;
		Process app;

		public Updater()
		{
			Install = Path.Combine(Root, "install");
			Directory.CreateDirectory(Root);
			Run("cp", "-a", AppDir, Install);
		}

		/// <summary>What the server was asked since the updater was last started, as "METHOD path", in order.</summary>
		public string[] Requests
		{
			get { lock(lines) { return lines.Skip(started).ToArray(); } }
		}

		public bool Exited
		{
			get { return app.WaitForExit(0); }
		}

		public int ExitCode
		{
			get { return app.ExitCode; }
		}

		public void Serve(string name, string text)
		{
			string file = Path.Combine(Root, "www" + Web + name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
		}

		public void AddLedger()
		{
			Run("cp", "-a", Path.Combine(Stubs, "host", "lanrerelKindergartenWeb.exe"), Install);
		}

		/// <summary>Starts the stand-in server on the test's folder once, then the updater behind it.</summary>
		public void Start()
		{
			if(server == null) {
				server = Launch("python3", Root, null, Path.Combine(Stubs, "update-server", "server.py"), Path.Combine(Root, "www"), "0");
				server.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
					if(e.Data != null) { lock(lines) { lines.Add(e.Data); } }
				};
				server.BeginOutputReadLine();
				WaitFor(() => { lock(lines) { return lines.Count > 0; } }, "the server to listen");
			}
			StartBehind("http://" + lines[0].Substring(lines[0].LastIndexOf(' ') + 1));
		}

		/// <summary>Starts the updater with its proxy setting at the given address.</summary>
		public void StartBehind(string proxy)
		{
			lock(lines) { started = Math.Max(1, lines.Count); }
			app = Launch("mono", Install, proxy, "lanrerelKindergartenWebUpdate.exe");
		}

		/// <summary>An address on this machine where nothing listens.</summary>
		public static string ClosedAddress()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "http://127.0.0.1:" + port;
		}

		public void WaitForRequest(string request)
		{
			WaitFor(() => Requests.Contains(request), "the request " + request);
		}

		public void WaitForExit()
		{
			WaitFor(() => Exited, "the updater to exit");
		}

		/// <summary>Waits for the updater's window to be active, then presses Return there.</summary>
		public void PressReturn()
		{
			WaitFor(() => ActiveWindow().Value == Title, "the updater's window");
			Run("xdotool", "key", "Return");
		}

		/// <summary>Clicks the updater's window at a point of its designer coordinates.</summary>
		public void Click(int x, int y)
		{
			WaitFor(() => ActiveWindow().Value == Title, "the updater's window");
			Run("xdotool", "mousemove", "--window", ActiveWindow().Key, x.ToString(), y.ToString(), "click", "1");
		}

		/// <summary>Presses Return on each box the updater shows until it exits; gives the boxes' titles.</summary>
		public List<string> DismissBoxesUntilExit()
		{
			List<string> titles = new List<string>();
			WaitFor(() => {
				string id = ActiveWindow().Key;
				// A box is mapped before its title is set: read the title once it has come, or after a while.
				string title = null;
				Until(() => (title = Name(id)) != "", 5);
				if(id != "" && title != null && title != Title) {
					titles.Add(title);
					// A key pressed before the box has taken the focus is lost: press again until it closes.
					do {
						Thread.Sleep(500);
						Run("xdotool", "key", "Return");
					} while(!Until(() => Exited || ActiveWindow().Key != id, 2));
				}
				return Exited;
			}, "the updater to exit");
			return titles;
		}

		/// <summary>The rows of updateFileTable, file name to version.</summary>
		public Dictionary<string, string> Versions()
		{
			using(SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(Install, "prideTiaFiles.mdb")))
			using(SqliteCommand command = new SqliteCommand("select fileName, fileVersion from updateFileTable", db)) {
				db.Open();
				Dictionary<string, string> versions = new Dictionary<string, string>();
				using(SqliteDataReader reader = command.ExecuteReader()) {
					while(reader.Read()) {
						versions[reader.GetString(0)] = reader.GetString(1);
					}
				}
				return versions;
			}
		}

		public void Stop()
		{
			if(app != null && !app.HasExited) {
				app.Kill();
				app.WaitForExit();
			}
			// An updater that Reload started runs from the same install folder.
			Run("pkill", "-f", Install);
		}

		public void Dispose()
		{
			Stop();
			if(server != null) {
				server.Kill();
			}
			Directory.Delete(Root, true);
		}

		public static void WaitFor(Func<bool> condition, string what)
		{
			Assert.True(Until(condition, 60), "timed out waiting for " + what);
		}

		static bool Until(Func<bool> condition, int seconds)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while(!condition()) {
				if(clock.Elapsed > TimeSpan.FromSeconds(seconds)) {
					return false;
				}
				Thread.Sleep(200);
			}
			return true;
		}

		/// <summary>The active window's id and title, or empty strings where there is none, or it is gone.</summary>
		static KeyValuePair<string, string> ActiveWindow()
		{
			string id = (Run("xdotool", "getactivewindow") ?? "").Trim();
			string title = Name(id);
			return title == null ? new KeyValuePair<string, string>("", "") : new KeyValuePair<string, string>(id, title);
		}

		/// <summary>A window's title, or null where it is gone.</summary>
		static string Name(string id)
		{
			string name = Run("xdotool", "getwindowname", id);
			return name == null ? null : name.TrimEnd('\n');
		}

		/// <summary>Runs a command to its end: its output, or null where it failed.</summary>
		static string Run(string file, params string[] args)
		{
			using(Process process = Launch(file, null, null, args)) {
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode == 0 ? output : null;
			}
		}

		static Process Launch(string file, string folder, string proxy, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = file != "mono";
			start.RedirectStandardError = file == "xdotool";
			if(start.RedirectStandardOutput) {
				start.StandardOutputEncoding = Encoding.UTF8;
			}
			if(folder != null) {
				start.WorkingDirectory = folder;
			}
			if(proxy != null) {
				start.EnvironmentVariables["http_proxy"] = proxy;
			}
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["PATH"] = Path.Combine(Stubs, "host") + ":" + Environment.GetEnvironmentVariable("PATH");
			return Process.Start(start);
		}

		static string Setting(string name)
		{
			return Path.GetFullPath(typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
				.First(a => a.Key == name).Value);
		}
	}
}

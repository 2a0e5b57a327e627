/*
 * Runs the updater end to end as xUnit facts. Each fact builds an Updater helper in a using block,
 * serves files into its server folder and starts the updater process. It then checks the requests
 * the server logged, the files in the install copy, the version rows in its database and the
 * titles of the boxes shown. Update returns once the Version POST arrives, which the expected
 * request lists place after every download. Disposing the helper kills the processes and deletes
 * the test's folder.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Xunit;

namespace prideTia.Tests
{
	public class UpdaterTests
	{
		/// <summary>
		/// Title that the updater's warning boxes are expected to carry, as DismissBoxesUntilExit
		/// reports them.
		/// </summary>
		const string Box = "알림";
		const string Notice = "POST " + Updater.Web + "UpdateNotice.htm";
		const string List = "POST " + Updater.Web + "UpdateFileList.htm";
		const string Version = "POST " + Updater.Web + "Version.htm";
		/// <summary>
		/// A prefix: a served file's name is appended to it, as in Download + "Help.txt".
		/// </summary>
		const string Download = "GET " + Updater.Web + "updateFile/";

		/// <summary>
		/// A server folder listing a file for the install folder, the OK entry, one for a subfolder, and one whose
		/// path leaves the install folder.
		/// </summary>
		static Updater Served(int helpVersion)
		{
			Updater updater = new Updater();
			ServeUpdate(updater, helpVersion);
			updater.Serve("UpdateNotice.htm", "notice");
			updater.Serve("Version.htm", "OK");
			updater.Serve("updateFile/month.rpt", "report 1");
			updater.Serve("updateFile/outside.txt", "outside");
			updater.Serve("updateFile/lanrerelUpdate.OK", "OK");
			updater.Serve("updateFile/ManualUpdate.exe", "installer");
			return updater;
		}

		static void ServeUpdate(Updater updater, int helpVersion)
		{
			// Each entry is "path:name=version;" ended by CRLF. The path is relative to the
			// install folder and keys the version row, so "Report\\month.rpt:month.rpt=1" lands in
			// install/Report/month.rpt with version 1.
			updater.Serve("UpdateFileList.htm", "Help.txt:Help.txt=" + helpVersion + ";\r\nlanrerelUpdate.OK:lanrerelUpdate.OK=1;\r\n"
				+ "Report\\month.rpt:month.rpt=1;\r\n..\\outside.txt:outside.txt=1;\r\n");
			// The content carries the version so a test can tell which download is on disk, e.g.
			// "help 2" against "help 3".
			updater.Serve("updateFile/Help.txt", "help " + helpVersion);
		}

		static void Update(Updater updater)
		{
			updater.Start();
			updater.WaitForRequest(Version);
		}

		static void WarnsThenExitsWithNothingDownloaded(Updater updater)
		{
			// No updateFile folder in the install copy shows that nothing was downloaded.
			Assert.Equal(new[] { Box }, updater.DismissBoxesUntilExit());
			Assert.Equal(0, updater.ExitCode);
			Assert.False(Directory.Exists(Path.Combine(updater.Install, "updateFile")));
		}

		[Fact]
		public void ServerOutOfReach_WarnsThenExitsWithNothingDownloaded()
		{
			using(Updater updater = new Updater()) {
				// The updater's HTTP goes through the http_proxy that Launch sets, so a port where
				// nothing listens makes its first request fail.
				updater.StartBehind(Updater.ClosedAddress());
				WarnsThenExitsWithNothingDownloaded(updater);
			}
			// The notice comes, the file list does not.
			using(Updater updater = new Updater()) {
				updater.Serve("UpdateNotice.htm", "notice");
				updater.Start();
				WarnsThenExitsWithNothingDownloaded(updater);
				// The list goes unanswered, so no download and no Version POST follow.
				Assert.Equal(new[] { Notice, List }, updater.Requests);
			}
		}

		[Fact]
		public void FirstUpdate_PutsEachFileInPlaceAndRecordsItsVersion()
		{
			using(Updater updater = Served(2)) {
				Update(updater);
				Assert.Equal(new[] { Notice, List, Download + "Help.txt", Download + "lanrerelUpdate.OK", Download + "month.rpt",
					Download + "outside.txt", Version }, updater.Requests);
				Assert.Equal("help 2", File.ReadAllText(Path.Combine(updater.Install, "Help.txt")));
				Assert.Equal("report 1", File.ReadAllText(Path.Combine(updater.Install, "Report", "month.rpt")));
				// outside.txt is still requested, but nothing may be written one level above the
				// install folder.
				Assert.False(File.Exists(Path.Combine(updater.Root, "outside.txt")));
				Assert.False(File.Exists(Path.Combine(updater.Install, "lanrerelUpdate.OK")));
				// The OK entry and the one leaving the folder are recorded as "0", not the served
				// "1".
				Assert.Equal(new Dictionary<string, string> {
					{ "Help.txt", "2" }, { "Report\\month.rpt", "1" }, { "..\\outside.txt", "0" }, { "lanrerelUpdate.OK", "0" },
				}, updater.Versions());
			}
		}

		[Fact]
		public void SecondRun_DownloadsOnlyWhatChanged()
		{
			using(Updater updater = Served(2)) {
				Update(updater);
				// The server keeps running; the next Start resets Requests to lines logged after
				// it.
				updater.Stop();
				ServeUpdate(updater, 3);
				Update(updater);
				// month.rpt is not fetched again because its recorded 1 equals the listed 1. The
				// OK entry and outside.txt, recorded as 0, are fetched again.
				Assert.Equal(new[] { Notice, List, Download + "Help.txt", Download + "lanrerelUpdate.OK",
					Download + "outside.txt", Version }, updater.Requests);
				Assert.Equal("help 3", File.ReadAllText(Path.Combine(updater.Install, "Help.txt")));
				Assert.Equal("3", updater.Versions()["Help.txt"]);
			}
		}

		[Fact]
		public void Ok_StartsTheLedgerAndCloses()
		{
			using(Updater updater = Served(2)) {
				updater.AddLedger();
				Update(updater);
				updater.PressReturn();
				updater.WaitForExit();
				// AddLedger's host copy is expected to leave this log in the install folder once
				// it runs.
				Updater.WaitFor(() => File.Exists(Path.Combine(updater.Install, "ledger-started.log")), "the ledger to start");
			}
		}

		[Fact]
		public void Ok_WhenTheLedgerCannotStart_ShowsWhyThenCloses()
		{
			using(Updater updater = Served(2)) {
				Update(updater);
				updater.PressReturn();
				// With no ledger copied, an untitled box comes first, then the usual warning.
				Assert.Equal(new[] { "", Box }, updater.DismissBoxesUntilExit());
			}
		}

		[Fact]
		public void Reload_StartsTheUpdaterAgainAndCloses()
		{
			using(Updater updater = Served(2)) {
				Update(updater);
				updater.Click(110, 241);
				updater.WaitForExit();
				// The updater restarted by the app was not launched through StartBehind, so its
				// requests fall in the same window and Notice appears twice.
				Updater.WaitFor(() => updater.Requests.Count(r => r == Notice) == 2, "a second notice request");
			}
		}

		[Fact]
		public void ManualUpdate_FetchesTheInstallerAndCloses()
		{
			using(Updater updater = Served(2)) {
				Update(updater);
				updater.Click(256, 241);
				updater.WaitForRequest(Download + "ManualUpdate.exe");
				updater.WaitForExit();
			}
		}

		[Fact]
		public void LedgerInUse_WarnsThenExitsWithoutAskingTheServer()
		{
			using(Updater updater = Served(2)) {
				updater.AddLedger();
				Directory.CreateDirectory(Path.Combine(updater.Install, "BackUp"));
				// A ledger copy under BackUp is what the updater must take as the ledger in use.
				File.WriteAllText(Path.Combine(updater.Install, "BackUp", "lanrerelKindergartenWeb.exe"), "in use");
				updater.Start();
				Assert.Equal(new[] { Box }, updater.DismissBoxesUntilExit());
				// Requests counts from this Start, so an empty list means the server was never
				// asked.
				Assert.Empty(updater.Requests);
				Assert.True(File.Exists(Path.Combine(updater.Install, "lanrerelKindergartenWeb.exe")));
			}
		}
	}
}

// Stand-in for the Batte.CodeProject.Download library, which no package registry serves. Written from the
// calls in src/Form1.cs alone: it really downloads over HTTP through WebRequest, so the default proxy applies.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Batte.CodeProject.Download
{
	public delegate void DownloadProgressHandler(object sender, DownloadEventArgs e);

	public class DownloadEventArgs : EventArgs
	{
		private int percentDone;
		private string downloadState;

		public DownloadEventArgs(int percentDone, string downloadState)
		{
			this.percentDone = percentDone;
			this.downloadState = downloadState;
		}

		public int PercentDone
		{
			get { return percentDone; }
		}

		public string DownloadState
		{
			get { return downloadState; }
		}

		internal static void Raise(DownloadProgressHandler handler, object sender, int percentDone, string downloadState)
		{
			if(handler != null) {
				handler(sender, new DownloadEventArgs(percentDone, downloadState));
			}
		}

		internal static bool IsSet(WaitHandle cancel)
		{
			return cancel != null && cancel.WaitOne(0, false);
		}
	}

	/// <summary>
	/// Downloads one address into a folder under the address's file name.
	/// </summary>
	public class FileDownloader : IDisposable
	{
		public event DownloadProgressHandler StateChanged;
		public event DownloadProgressHandler ProgressChanged;

		public void Download(string url, string destFolder, WaitHandle cancel)
		{
			DownloadEventArgs.Raise(StateChanged, this, 0, "Connecting");
			using(WebResponse response = WebRequest.Create(url).GetResponse())
			using(Stream input = response.GetResponseStream())
			using(FileStream output = File.Create(Path.Combine(destFolder, Path.GetFileName(new Uri(url).LocalPath))))
			{
				DownloadEventArgs.Raise(StateChanged, this, 0, "Downloading");
				long length = response.ContentLength, done = 0;
				byte[] buffer = new byte[8192];
				int count, percent = -1;
				while((count = input.Read(buffer, 0, buffer.Length)) > 0) {
					if(DownloadEventArgs.IsSet(cancel)) {
						DownloadEventArgs.Raise(StateChanged, this, percent, "Cancelled");
						return;
					}
					output.Write(buffer, 0, count);
					done += count;
					// 100 is kept for the file once it is written and closed.
					int now = length > 0 ? (int)Math.Min(99, done * 100 / length) : 0;
					if(now != percent) {
						DownloadEventArgs.Raise(ProgressChanged, this, percent = now, "Downloading");
					}
				}
			}
			DownloadEventArgs.Raise(ProgressChanged, this, 100, "Completed");
			DownloadEventArgs.Raise(StateChanged, this, 100, "Completed");
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Downloads addresses one after another, reporting each file and the overall progress.
	/// </summary>
	public class BatchDownloader : IDisposable
	{
		public event DownloadProgressHandler StateChanged;
		public event DownloadProgressHandler FileChanged;
		public event DownloadProgressHandler CurrentProgressChanged;
		public event DownloadProgressHandler TotalProgressChanged;

		public void Download(string[] urls, string destFolder, WaitHandle cancel)
		{
			for(int i = 0; i < urls.Length && !DownloadEventArgs.IsSet(cancel); i++) {
				int done = i * 100;
				DownloadEventArgs.Raise(FileChanged, this, 0, Path.GetFileName(new Uri(urls[i]).LocalPath));
				using(FileDownloader file = new FileDownloader()) {
					file.StateChanged += delegate(object sender, DownloadEventArgs e) {
						DownloadEventArgs.Raise(StateChanged, this, e.PercentDone, e.DownloadState);
					};
					file.ProgressChanged += delegate(object sender, DownloadEventArgs e) {
						DownloadEventArgs.Raise(CurrentProgressChanged, this, e.PercentDone, e.DownloadState);
						DownloadEventArgs.Raise(TotalProgressChanged, this, (done + e.PercentDone) / urls.Length, e.DownloadState);
					};
					file.Download(urls[i], destFolder, cancel);
				}
			}
		}

		public void Dispose()
		{
		}
	}
}

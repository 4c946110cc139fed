/*
 * Starts the service with start.sh on a fixed port, polls it with form posts until it answers,
 * then checks the project root it reports, that the storage file was created in the web root, and
 * that CheckAdmin returns the wrong-password text in its XML reply. The script's process gets
 * SIGTERM in finally, so the server stops even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace ODSWS.Tests
{
	// The service as the README starts it: start.sh, fastcgi-mono-server4 behind nginx
	public class HttpTests
	{
		/// <summary>
		/// Five directories up from the test output folder is the top of the source tree, where
		/// start.sh lives.
		/// </summary>
		private static readonly string m_strTop = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
		private const int PORT = 18573;

		private static string Post(string strMethod, string strForm)
		{
			using (WebClient vClient = new WebClient())
			{
				vClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
				return vClient.UploadString("http://127.0.0.1:" + PORT + "/ServiceMain.asmx/" + strMethod, strForm);
			}
		}

		private static string WaitForService()
		{
			// 120 tries 500 ms apart give the server up to a minute to come up; only WebException
			// counts as not ready yet.
			for (int i = 0; i < 120; i++)
			{
				try
				{
					return Post("GetProjectRoot", "");
				}
				catch (WebException)
				{
					Thread.Sleep(500);
				}
			}
			throw new TimeoutException("The service did not answer.");
		}

		[Fact]
		public void StartServesTheServiceWithItsStorageInTheWebRoot()
		{
			Process vStart = Process.Start(new ProcessStartInfo("bash", Path.Combine(m_strTop, "start.sh") + " " + PORT) { UseShellExecute = false });
			try
			{
				string strRoot = Path.Combine(m_strTop, "src", "ODSWS") + "/";
				// The trailing "<" checks that the reported path ends exactly at the web root.
				Assert.Contains("Path: " + strRoot + "<", WaitForService());
				Assert.True(File.Exists(strRoot + "Storage/Storage.mdb"));
				Assert.Contains("<m_strErrorString>Wrong password.</m_strErrorString>", Post("CheckAdmin", "strLogin=admin&strPassword=wrong"));
			}
			finally
			{
				Process.Start("kill", "-TERM " + vStart.Id).WaitForExit();
				// The process gets up to ten seconds to exit after the signal.
				vStart.WaitForExit(10000);
			}
		}
	}
}

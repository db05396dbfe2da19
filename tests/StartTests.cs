/*
 * Starts the service both ways it can run, from the tray NotificationIcon in this process and as
 * the console program in a separate mono process, and checks the getinfo answer. AssertInfo checks
 * the callback wrapping and that ip, mac, an os object and code "2.14" appear, without parsing the
 * JSON. A third test switches logging on and off while one service runs and checks whether the log
 * file is written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using DalviVanStarter;
using GarneLio;
using Microsoft.Win32;
using Xunit;

namespace DalviVan.Tests
{
	public class StartTests
	{
		static void AssertInfo(string answer)
		{
			Assert.StartsWith("cb({", answer);
			Assert.EndsWith("})", answer);
			foreach (string member in new[] { "\"ip\":", "\"mac\":", "\"os\":{", "\"code\":\"2.14\"" }) {
				Assert.Contains(member, answer);
			}
		}

		[Fact]
		public void TrayProgramStartsAndStopsTheServiceFromItsMenu()
		{
			NotificationIcon icon = Service.Start();
			AssertInfo(Service.Get("getinfo?callback=cb"));

			// Start while started leaves the running service to Stop.
			Service.Click(icon, "Start");
			Service.Click(icon, "Stop");
			WebException refused = Assert.Throws<WebException>(() => Service.Get("getinfo?callback=cb"));
			Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);

			// Restarting after Stop serves getinfo again on the stored port.
			Service.Click(icon, "Start");
			AssertInfo(Service.Get("getinfo?callback=cb"));
			Service.Click(icon, "Stop");
		}

		[Fact]
		public void ConsoleProgramServesUntilALineIsRead()
		{
			int port = Service.FreePort();
			DalviVanRegistry.SetPort(port);
			DalviVanRegistry.SetUrl("/usr/bin/true");
			// Mono writes the registry to disk later; the console program reads it from there.
			Registry.CurrentUser.OpenSubKey("Software\\DalviVan").Flush();

			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(GarneLioImpl).Assembly.Location + "\"");
			start.UseShellExecute = false;
			// Standard input is redirected so the test can send the line that stops the program.
			start.RedirectStandardInput = true;
			using (Process console = Process.Start(start)) {
				string answer = null;
				// Polls at most 40 times, 500 ms apart, about 20 seconds, while the new process
				// starts up.
				for (int i = 0; answer == null && i < 40; i++) {
					try {
						answer = Service.Get("getinfo?callback=cb", port);
					} catch (WebException) {
						System.Threading.Thread.Sleep(500);
					}
				}
				AssertInfo(answer);

				console.StandardInput.WriteLine();
				// WaitForExit returns false if the program is still running after 20 seconds.
				Assert.True(console.WaitForExit(20000));
			}
		}

		[Fact]
		public void ServiceCallsAreLoggedOnlyWhenLoggingIsOn()
		{
			// A random directory keeps this log apart from other runs.
			string logDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			string log = Path.Combine(logDir, "DalviVan.log");
			Directory.CreateDirectory(logDir);
			DalviVanRegistry.SetLogDir(logDir);
			NotificationIcon icon = Service.Start();
			try {
				DalviVanRegistry.SetLogging(true);
				Service.Get("getinfo?callback=cb");
				Assert.Contains("GarneLio - Sending response to client cb(", File.ReadAllText(log));

				// The setting is changed while the service runs, and the deleted log must not
				// reappear.
				DalviVanRegistry.SetLogging(false);
				File.Delete(log);
				Service.Get("getinfo?callback=cb");
				Assert.False(File.Exists(log));
			} finally {
				// Runs even when an assert fails, so logging stays off and the service is stopped
				// for later tests.
				DalviVanRegistry.SetLogging(false);
				Service.Click(icon, "Stop");
			}
		}
	}
}

/*
 * Drives the settings dialog through its controls found by name, clicks OK or Cancel, and reads
 * the results back from the current user's Software\DalviVan registry key. Fill shows a new dialog
 * and sets every field. Stored reads one value from that key, and AssertStored compares the text
 * and logging settings together. The tests show that OK stores everything when both ports parse. A
 * bad port leaves the dialog open without a result, though the other settings are already stored.
 * Cancel stores nothing.
 */
using System;
using System.Windows.Forms;
using DalviVanStarter;
using GarneLio;
using Microsoft.Win32;
using Xunit;

namespace DalviVan.Tests
{
	public class SettingsTests
	{
		static DalviVanSettings Fill(string url, string port, string extIp, string extPort, bool logging, string logDir)
		{
			DalviVanSettings settings = new DalviVanSettings();
			settings.Show();
			Control("tbUrl", settings).Text = url;
			Control("tbPort", settings).Text = port;
			Control("tbExtIp", settings).Text = extIp;
			Control("tbExtPort", settings).Text = extPort;
			((CheckBox)Control("cbLogging", settings)).Checked = logging;
			Control("tbLogDir", settings).Text = logDir;
			return settings;
		}

		static Control Control(string name, Form form)
		{
			// Searches nested containers too; indexing [0] throws if no control has that name.
			return form.Controls.Find(name, true)[0];
		}

		static object Stored(string name)
		{
			// OpenSubKey returns null when the key is missing, so reading before anything was
			// stored throws.
			return Registry.CurrentUser.OpenSubKey("Software\\DalviVan").GetValue(name);
		}

		static void AssertStored(string url, string extIp, bool logging, string logDir)
		{
			Assert.Equal(url, Stored("url"));
			Assert.Equal(extIp, Stored("extender ip"));
			// Logging is compared after Convert.ToBoolean, so the stored value need not itself be
			// a bool.
			Assert.Equal(logging, Convert.ToBoolean(Stored("logging")));
			Assert.Equal(logDir, Stored("logDir"));
		}

		[Fact]
		public void OkStoresEverySetting()
		{
			DalviVanSettings settings = Fill("/bin/true", "9191", "127.0.0.2", "4999", true, "/tmp/a");
			((Button)Control("btnOK", settings)).PerformClick();

			Assert.Equal(DialogResult.OK, settings.DialogResult);
			AssertStored("/bin/true", "127.0.0.2", true, "/tmp/a");
			// Comparing with a boxed int shows the ports are stored as numbers, not as the typed
			// text.
			Assert.Equal(9191, Stored("port"));
			Assert.Equal(4999, Stored("extender port"));
			// Turns logging back off so tests that run later do not write logs.
			DalviVanRegistry.SetLogging(false);
		}

		[Fact]
		public void BadPortsShowTheirLabels()
		{
			DalviVanSettings settings = Fill("/bin/false", "abc", "127.0.0.3", "4998", false, "/tmp/b");
			((Button)Control("btnOK", settings)).PerformClick();

			Assert.True(Control("lblInvalidPort", settings).Visible);
			// An unparsable port keeps the dialog open with no result.
			Assert.False(settings.IsDisposed);
			Assert.Equal(DialogResult.None, settings.DialogResult);
			// The other settings are already stored even though the dialog stayed open.
			AssertStored("/bin/false", "127.0.0.3", false, "/tmp/b");

			Control("tbPort", settings).Text = "9192";
			Control("tbExtPort", settings).Text = "x";
			Label invalidExtPort = (Label)Control("lblInvalidExtPort", settings);
			bool shown = false;
			// The flag records any moment the label became visible, since OK still closes the
			// dialog.
			invalidExtPort.VisibleChanged += (sender, e) => shown |= invalidExtPort.Visible;
			((Button)Control("btnOK", settings)).PerformClick();

			Assert.True(shown);
			Assert.Equal(DialogResult.OK, settings.DialogResult);
			Assert.Equal(9192, Stored("port"));
		}

		[Fact]
		public void CancelStoresNothing()
		{
			// Known values are stored first so Cancel can be shown to leave them unchanged.
			DalviVanRegistry.SetUrl("/usr/bin/true");
			DalviVanRegistry.SetPort(9193);
			DalviVanSettings settings = Fill("/bin/false", "9194", "127.0.0.4", "5000", true, "/tmp/c");
			((Button)Control("btnCancel", settings)).PerformClick();

			Assert.Equal(DialogResult.Cancel, settings.DialogResult);
			Assert.Equal("/usr/bin/true", Stored("url"));
			Assert.Equal(9193, Stored("port"));
		}
	}
}

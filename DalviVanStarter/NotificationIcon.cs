/*
 * Runs a single-instance system-tray program that hosts an HTTP service on localhost and lets the
 * user start, stop, reconfigure or exit it. The constructor builds the tray icon and menu, then
 * starts the service. Start, stop and restart all go through `startService` and `stopService`,
 * which share the `host` field and the `started` flag. The tray icon and its balloon text are
 * switched to match the outcome of each attempt. The menu items and a double-click on the icon
 * call into these same paths.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ServiceModel;
using System.Windows;
using System.Windows.Forms;
using System.ServiceModel.Description;
using GarneLio;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.ServiceModel.Web;

namespace DalviVanStarter
{
	/// <summary>
	/// System tray application.
	/// </summary>
	public sealed class NotificationIcon
	{
		NotifyIcon       notifyIcon;
		ContextMenu      notificationMenu;
		/// <summary>
		/// Replaced on every start attempt, so `stopService` closes whichever host was created
		/// last.
		/// </summary>
		WebServiceHost	 host;
		/// <summary>
		/// Set to true only after `host.Open` succeeds and to false only after `host.Close`
		/// returns; the Start menu and the double-click toggle read it to decide what to do.
		/// </summary>
		bool 			 started = false;
		
		public NotificationIcon() {
			notifyIcon       = new NotifyIcon();
			// Menu entries appear in array order: Start, Stop, Settings, Exit.
			notificationMenu = new ContextMenu(InitializeMenu());
			
			notifyIcon.DoubleClick += IconDoubleClick;
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NotificationIcon));
			notifyIcon.Icon        = (Icon)resources.GetObject("stopped");
			notifyIcon.ContextMenu = notificationMenu;
			
			Logger.log("Finished setting up icon");
			initialize();
			Logger.log("Finished initializing");
			
			Logger.log("Starting service");
			// The icon is made visible before the service is started from the constructor, so
			// its balloon shows.
			notifyIcon.Visible = true;
			startService();
		}

		private MenuItem[] InitializeMenu()
		{
			MenuItem[] menu = new MenuItem[] {
				new MenuItem("Start", menuStartClick),
				new MenuItem("Stop", menuStopClick),
				new MenuItem("Settings", menuSettingsClick),
				new MenuItem("Exit", menuExitClick),
			};
			return menu;
		}
		
		/// <summary>
		/// The named mutex lets only one copy run; a second launch gets `appCreatedNew` false and
		/// exits without creating an icon. `Application.Run` has no form, so it loops until Exit
		/// calls `Application.Exit`, and the icon is then disposed so it leaves the tray.
		/// </summary>
		[STAThread]
		public static void Main(string[] args) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			
			bool appCreatedNew;
			using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "DalviVanStarter", out appCreatedNew)) {
				if( appCreatedNew ) {
					NotificationIcon icon = new NotificationIcon();
					icon.notifyIcon.Visible = true;
					Application.Run();
					icon.notifyIcon.Dispose();	
				}
			}
		}
		
		private void startService() {
			System.ComponentModel.ComponentResourceManager resources;
			try {
				Logger.log("Starting GarneLio");
				
				int port = DalviVanRegistry.GetPort();
				
				Logger.log("local Port " + port);
				
				String url = "http://localhost:" + port + "/";
					
				Logger.log("Starting GarneLio at " + url);
				
				host = new WebServiceHost(typeof (GarneLioImpl), new Uri(url));
				
				// The empty relative address places the endpoint at the base URL itself.
				ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof (IGarneLio), new WebHttpBinding(), "");
				
				host.Open();
				
				started = true;
				Logger.log("GarneLio started");
				resources = new System.ComponentModel.ComponentResourceManager(typeof(NotificationIcon));
				notifyIcon.Icon = (Icon)resources.GetObject("started");
				notifyIcon.BalloonTipText = "GarneLio started";
				notifyIcon.ShowBalloonTip(1);
				
				String initUrl = DalviVanRegistry.GetUrl();
				// The browser opens only after Open succeeds. If Process.Start throws, the catch
				// keeps the started icon, as the host is still open and started stays true.
				Process.Start(initUrl);
				
			} catch (Exception ex) {
				Logger.log("Error starting the GarneLio");
				Logger.log(ex.Message);
				Logger.log(ex.StackTrace);
				resources = new System.ComponentModel.ComponentResourceManager(typeof(NotificationIcon));
				// The icon follows `started` instead of being forced to stopped, so it matches the
				// host's real state on every failure path.
				notifyIcon.Icon = (Icon)resources.GetObject(started ? "started" : "stopped");
				notifyIcon.BalloonTipText = "Error starting GarneLio";
				notifyIcon.ShowBalloonTip(1);
			}
		}
		
		private void stopService() {
			try
			{
				Logger.log("Stopping GarneLio");
				host.Close();
				// If `Close` throws, this line is skipped, so `started` and the icon keep their
				// previous values.
				started = false;
				Logger.log("GarneLio stopped");
				System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NotificationIcon));
				notifyIcon.Icon = (Icon)resources.GetObject("stopped");
				notifyIcon.BalloonTipText = "GarneLio stopped";
				notifyIcon.ShowBalloonTip(1);
			}catch (Exception ex)
			{
				Logger.log("Error stopping the GarneLio");
				Logger.log(ex.Message);
				Logger.log(ex.StackTrace);
			}			
		}
		
		/// <summary>
		/// Stops the service and then starts it, so `startService` reads the port and URL from the
		/// registry again.
		/// </summary>
		public void restartService() {
			stopService();
			startService();
		}
		
		void menuStartClick(object sender, EventArgs e) {
			// a second host could not open on the port and would take the running one's place
			if( !started ) {
				startService();
			}
		}
		
		void menuStopClick(object sender, EventArgs e) {
			stopService();
		}

		void menuExitClick(object sender, EventArgs e) {
			Application.Exit();
		}

		void menuSettingsClick(object sender, EventArgs e) {
			DalviVanSettings settings = new DalviVanSettings();
			
			// The service restarts only when the dialog returns OK; Cancel leaves a running
			// service untouched.
			if( settings.ShowDialog() == DialogResult.OK ) {
				restartService();
			}
			settings.Dispose();
		}
		
		/// <summary>
		/// Toggles the service, using `started` to choose between stopping and starting.
		/// </summary>
		void IconDoubleClick(object sender, EventArgs e) {
				if( started ) {
					stopService();
				} else {
					startService();
				}
			}
		
		// This is a private method in case you need some startup code
		private void initialize()
		{
			
		}
	}
}

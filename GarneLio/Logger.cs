/*
 * Writes log lines to the debug output and appends them to the log file named in the registry, but
 * only when the registry's logging setting is on.
 */
using System;
using System.Diagnostics;
using System.Text;
namespace GarneLio
{
	public class Logger
	{
		private static Encoding iso_8859_1 = Encoding.GetEncoding("iso-8859-1");
		private static Object synchronizer = new Object();
		public static void log (String message)
		{
			bool loggingEnabled = DalviVanRegistry.GetLogging ();
			if (!loggingEnabled)
			{
				return;
		    }
			Debug.WriteLine(DateTime.Now.ToString("hh.mm.ss.ffffff") + " "+ message);
			
			lock(synchronizer) 
			{

				// The file is opened, written and closed for every message under a static lock, so
				// concurrent threads append whole lines one at a time.
				System.IO.StreamWriter writer = new System.IO.StreamWriter(DalviVanRegistry.GetLogFile(), true,
			                                                               iso_8859_1);
				writer.WriteLine (DateTime.Now + " - GarneLio - " + message);
				writer.Flush ();
				writer.Close ();
				
			}
		}
	}
}

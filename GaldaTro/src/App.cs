using System.Diagnostics;
using System.Windows;
using System.Collections;

using System.Text.RegularExpressions;

namespace GaldaTro
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		public static Hashtable CommandLineArgs = new Hashtable();



		/// <summary>
		/// Handles application startup and reads the command line arguments.
		/// </summary>
		public void app_Startup(object sender, StartupEventArgs e)
		{
			Trace.WriteLine( "* app started" );
			// Application is running
			// Process command line args
			if (e.Args.Length == 0)
				return;

			// Unanchored: a match anywhere in an argument counts, and the value stops at the first
			// non-word character.
			string pattern = @"(?<argname>/\w+)=(?<argvalue>\w+)";
			bool firstRunBad = true;
			foreach (string s in e.Args)
			{
				Match m = Regex.Match(s, pattern);
				if (!m.Success)
				{
					// Warn once; later malformed arguments are skipped silently.
					if( firstRunBad )
						MessageBox.Show("The command line arguments are improperly formed. Use /argname=argvalue.");  //First time
					firstRunBad = false;
					continue;
				}
				// Key keeps its slash: "/file=a" becomes "/FILE"; a repeated name overwrites.
				CommandLineArgs[m.Groups["argname"].Value.ToUpper()] = m.Groups["argvalue"].Value;
			}
		}
	}
}

/*
 * Checks a SQL Server database over OLE DB for threat records newer than the last one seen, then
 * exits with a status code from 0 to 3. Main parses key=value arguments and starts a timer whose
 * handler ends the process as UNKNOWN. It then reads the last seen threat ID from a per-user
 * registry key. The first run only stores the current highest ID and exits OK. Later runs list
 * each newer threat, move the stored ID forward and end CRITICAL if any were found. Each exit goes
 * through ExitToNagios, which stops the timer, prints a status line and ends the process.
 */
#pragma warning disable 436

using System.Diagnostics;
using System.Data.OleDb;
using System.Timers;
using System;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

namespace check_sophos_sec
{
	internal static class check_sophos_sec
	{
		private const string AUTHOR = "SydeLin GmbH";
		
		private const string EMAIL = "support@vendor.example";
		
		private const string PROGRAMNAME = "check_sophos_sec";
		
		private const string VERSION = "Version 1.0";
		
		/// <summary>
		/// These follow the common monitoring-plugin convention: 0 OK, 1 WARNING, 2 CRITICAL, 3
		/// UNKNOWN. A higher number means a worse state, which the ReturnCode setter relies on.
		/// </summary>
		private const int OK = 0;
		
		private const int WARNING = 1;
		
		private const int CRITICAL = 2;
		
		private const int UNKNOWN = 3;
		
		// #Region "Argument"
		 private static int _returnCode;
		
		// #End Region
		
		 private static string database;
		
		 private static string sql;
		
		 private static bool debug;
		
		 private static int timeout;
		
		// #Region "Declarations"
		
		/// <summary>
		/// Erstellter Timer
		/// </summary>
		[AccessedThroughProperty("timer")] private static System.Timers.Timer _timer;
		
		// #End Region
		
		private static int ReturnCode {
			// The setter only raises the value, so the worst status wins. For example, assigning
			// CRITICAL and then OK leaves 2.
			set {
				if (value > _returnCode)
					_returnCode = value;
			}
			 get => _returnCode;
		}
		
		private static System.Timers.Timer timer {
			[DebuggerNonUserCode]
			get => _timer;
			[MethodImpl(MethodImplOptions.Synchronized)]
			[DebuggerNonUserCode]
			set {
				// A new delegate for the same static method compares equal to the one attached
				// earlier, so the -= detaches the old timer's handler before the swap.
				ElapsedEventHandler handler = new ElapsedEventHandler(pluginTimedout);
				if (_timer != null)
					_timer.Elapsed -= handler;
				_timer = value;
				if (_timer != null)
					_timer.Elapsed += handler;
			}
		}
		
		/// <summary>
		/// These are the defaults used when no argument overrides them. The timer is created here
		/// but only started in Main, once the interval is known.
		/// </summary>
		static check_sophos_sec()
		{
			_returnCode = OK;
			database = "SOPHOS521";
			sql = null;
			debug = false;
			timeout = 15;
			timer = new System.Timers.Timer();
		}
		
		[STAThread]
		public static void Main(string[] args)
		{
			OleDbCommand CMD;
			OleDbDataReader Reader;
			long eventID, lastEventID;
			int eventCount;
			string date, computername, threatName, fullPath;
			string strMessage;
			string strRData;
			string strPerfData;
			RegistryKey registryKeyPlugin;
			OleDbConnection DBconnection;
			string subKeyName;
			
			// Parameter Check
			try {
				// Sets German culture for the whole run, which shapes culture-sensitive text such
				// as the detection date produced by ToString.
				Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
				// Keys match by prefix and ignore case, and the value is the text between the
				// first and second '='. A database or sql argument without '=' makes the index
				// throw, and the outer catch then reports UNKNOWN. The version, usage and help
				// arguments exit at once.
				foreach (string arg in args) {
					if (arg.ToLower().StartsWith("database")) database = arg.Split('=')[1];
					if (arg.ToLower().StartsWith("sql")) sql = arg.Split('=')[1];
					if (arg.ToLower().StartsWith("debug")) debug = true;
					if (arg.ToLower().StartsWith("version")) PrintVersion();
					if (arg.ToLower().StartsWith("usage")) PrintUsage();
					if (arg.ToLower().StartsWith("help")) PrintHelp();
					// The timeout key must include the '='; values such as "20" parse to 20
					// seconds.
					if (arg.ToLower().StartsWith("timeout=")) timeout = Conversions.ToInteger(arg.Split('=')[1]);
				}
				
				// Debug
				if (debug) {
					Console.WriteLine("Database: " + database);
					Console.WriteLine("Timeout: " + timeout);
				}
				
				// Timeout
				timer.Interval = checked(timeout * 1000);
				timer.Enabled = true;
				
				// Text for Output
				strMessage = "\0";
				strRData = "";
				strPerfData = "\0";
				
				// ------------ Open database -------------
				
				DBconnection = new OleDbConnection();
				// Connects with Windows integrated authentication of the account running the
				// check.
				DBconnection.ConnectionString = "Provider=SQLOLEDB;Data Source=" + sql + ";Initial Catalog=" + database + ";Trusted_Connection=Yes";
				
				try {
					DBconnection.Open();
				} catch (Exception ex1) {
					if (debug) Console.WriteLine(ex1.Message);
					// A failed open exits here with a message naming the database, instead of
					// reaching the general catch.
					ExitToNagios(UNKNOWN, "Failed to open database " + database);
				}
				
				// ------------ Get latest Event_ID saved in CurrentUser Registry -------------
				
				CMD = DBconnection.CreateCommand();
				subKeyName = "Software\\SydeLin\\check_sophos_sec";
				
				// A missing key marks the first run. The current highest ThreatInstanceID is
				// stored, or 0 when MAX returns NULL on an empty table, so only threats recorded
				// after this point are reported later.
				if (Registry.CurrentUser.OpenSubKey(subKeyName) == null) {
					
					// Initial Building, get last ID from database and save in Registry
					CMD.CommandText = "SELECT max(ThreatInstanceID) AS ThreatInstanceID FROM dbo.Threats";
					Reader = CMD.ExecuteReader();
					
					Reader.Read();
					
					if (Reader["ThreatInstanceID"] != DBNull.Value)
						lastEventID = Conversions.ToLong(Reader["ThreatInstanceID"]);
					else
						lastEventID = 0;
					Reader.Close();
					
					Registry.CurrentUser.CreateSubKey(subKeyName);
					
					registryKeyPlugin = Registry.CurrentUser.OpenSubKey(subKeyName, true);   // Sub with Set key + save lastid
					registryKeyPlugin.SetValue("LastEventID", lastEventID);
					registryKeyPlugin.Close();
					
					// The process exits here, so the code below runs only when the key already
					// existed.
					ExitToNagios(OK, "Plugin initialising. Wait for next run.");
				} else {
					// Get lastID
					registryKeyPlugin = Registry.CurrentUser.OpenSubKey(subKeyName);
					lastEventID = Conversions.ToLong(registryKeyPlugin.GetValue("LastEventID"));
				}
				registryKeyPlugin.Close();
				
				if (debug) Console.WriteLine("Last Event_ID: " + lastEventID);
				
				// ------------ Main Database Query -------------
				
				CMD.CommandText = "SELECT Threats.ThreatInstanceID, Threats.FirstDetectedAt, Threats.ThreatInstanceID, Computers.Name, Threats.ThreatName, Threats.FullFilePath FROM dbo.Threats AS Threats INNER JOIN dbo.ComputersAndDeletedComputers AS Computers ON Threats.ComputerID = Computers.ID WHERE Threats.ThreatInstanceID > ? ORDER BY Threats.ThreatInstanceID";
				CMD.Parameters.AddWithValue("@lastEventID", lastEventID);
				if (debug) Console.WriteLine("SQL: " + CMD.CommandText);
				Reader = CMD.ExecuteReader();
				
				eventCount = 0;
				eventID = 0;
				date = null;
				computername = null;
				threatName = null;
				fullPath = null;
				
				if (debug) Console.WriteLine("\r\n *** New Events in database ***");
				
				// Each row appends one entry to strRData and raises the status to CRITICAL. Three
				// rows, for example, give eventCount 3 and ReturnCode 2.
				while (Reader.Read()) {
					eventID = Conversions.ToLong(Reader["ThreatInstanceID"]);
					date = Reader["FirstDetectedAt"].ToString();
					computername = Reader["Name"].ToString();
					threatName = Reader["ThreatName"].ToString();
					fullPath = Reader["FullFilePath"].ToString();
					
					if (debug) Console.WriteLine(string.Format("ID: {0} - Date: {1} - Computer: {2} - ThreatName: {3} - FullPath: {4}{5}", eventID, date, computername, threatName, fullPath, "\r\n"));
					
					// Only date, computer, threat name and path are placed. Every entry ends in "
					// - ", so only the last one needs trimming.
					strRData = strRData + string.Format("Date: {1} - Computer: {2} - ThreatName: {3} - FullPath: {4} - ", eventID, date, computername, threatName, fullPath, "\r\n");
					eventCount = checked(eventCount + 1);
					ReturnCode = CRITICAL;
					
					// -------- Save LastID in CurrentUser Registry --------
					
					registryKeyPlugin = Registry.CurrentUser.OpenSubKey(subKeyName, true);   // Sub with Set key
					// The stored ID advances after each row, so threats already read are not
					// reported again if the run stops partway through.
					registryKeyPlugin.SetValue("LastEventID", eventID);
					registryKeyPlugin.Close();
				}
				
				if (debug) Console.WriteLine("\r\n *** END (" + eventCount + " new events in database) ***");
				
				strMessage = eventCount + " new Events in database. ";
				// The performance data uses the label=value form that follows the '|' separator in
				// the output.
				strPerfData = "events=" + eventCount;
				
				// Beenden
				Reader.Close();
				DBconnection.Close();
				
				// An empty text means no events; this replacement also ends in " - " so the
				// three-character trim below still fits.
				if (strRData.Length == 0) strRData = "No new events in database. - ";
				
				// With no events, the trim gives "No new events in database." followed by " |
				// events=0", and the exit code stays 0. With events, the last entry loses its
				// trailing " - ".
				ExitToNagios(ReturnCode, strMessage + "\r\n" + strRData.Substring(0, strRData.Length - 3) + " | " + strPerfData);
				
			} catch (Exception ex2) {
				if (debug) Console.WriteLine("Exception" + ex2.StackTrace);
				// Any other error, such as a failed query or registry access, is reported as
				// UNKNOWN with the exception message.
				ExitToNagios(UNKNOWN, "UNKNOWN: Internal Plugin Error. " + ex2.Message);
			}
		}
		
		public static void ExitToNagios(int returnCode, string message)
		{
			// The timer is stopped first so a pending timeout does not report a second result.
			timer.Enabled = false;
			// UNKNOWN messages print with no status prefix, and a null message prints as an empty
			// line. A code outside 0 to 3 prints nothing but is still used as the exit code.
			if (returnCode == OK)
				Console.WriteLine("Thread-Alerts OK: " + message + "\r\n");
			else if (returnCode == WARNING)
				Console.WriteLine("Thread-Alerts WARNING: " + message + "\r\n");
			else if (returnCode == CRITICAL)
				Console.WriteLine("Thread-Alerts CRITICAL: " + message + "\r\n");
			else if (returnCode == UNKNOWN)
				Console.WriteLine(message + "\r\n");
			// Environment.Exit ends the whole process from whichever thread calls it, including
			// the timer's.
			Environment.Exit(returnCode);
		}
		
		/// <summary>
		/// Öffentliche Funktion pluginTimedout
		/// Wird aufgerufen, wenn Zeit wurde Timer-Timeoutzeit erreicht wurde.
		/// Ruft ExitToNagios auf
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <remarks></remarks>
		public static void pluginTimedout(object sender, System.EventArgs e)
		{
			// Raised on a thread-pool thread when the interval elapses while Main is still
			// working, and ends the process as UNKNOWN.
			ExitToNagios(UNKNOWN, "UNKNOWN: Plugin terminated. Timeout achieve (" + timeout + " sec)");
		}
		
		/// <summary>
		/// Öffentliche Funktion PrintHelp
		/// OK | Ausgabe Helpnachricht auf Konsole und beenden
		/// </summary>
		/// <remarks></remarks>
		public static void PrintHelp()
		{
			Console.WriteLine();
			Console.WriteLine("check_sophos_sec - Version 1.0");
			Console.WriteLine("Copyright (C) 2015 SydeLin GmbH");
			Console.WriteLine("Report Bugs to:support@vendor.example");
			Console.WriteLine();
			Console.WriteLine("check_sophos_sec plugin for Nagios. Monitors threads of Sophos Enterprise Console Database");
			Console.WriteLine();
			Console.WriteLine("Usage:");
			Console.WriteLine("     database - Database name on SQL server (default: SOPHOS521)");
			Console.WriteLine("     sql      - Plugin uses MS SQL Express database  (SERVER\\INSTANCE)");
			Console.WriteLine("     timeout  - Seconds before the plugin times out (default = 15)");
			Console.WriteLine("     version  - Plugin version");
			Console.WriteLine("     help     - Show this text");
			Console.WriteLine("     debug    - Print details. NOT for use with nagios");
			// Help exits at once, so arguments after it are never processed.
			ExitToNagios(UNKNOWN, null);
		}
		
		/// <summary>
		/// Öffentliche Function PrintUsage
		/// OK | Ausgabe der Usagemeldung auf Konsole und beenden
		/// </summary>
		/// <remarks></remarks>
		public static void PrintUsage()
		{
			Console.WriteLine();
			Console.WriteLine("check_sophos_sec sql=<SERVER\\INSTANCE>\r\n");
			Console.WriteLine("Copyright (C) 2015 SydeLin GmbH");
			Console.WriteLine("Report Bugs to: support@vendor.example");
			// Exits at once with UNKNOWN, like help and version.
			ExitToNagios(UNKNOWN, null);
		}
		
		/// <summary>
		/// Öffentliche Function PrintVersion
		/// OK | Ausgabe der Versionsmeldung auf Konsole und beenden
		/// </summary>
		/// <remarks></remarks>
		public static void PrintVersion()
		{
			Console.WriteLine();
			Console.WriteLine("check_sophos_sec - Version 1.0");
			Console.WriteLine("Copyright (C) 2015 SydeLin GmbH");
			Console.WriteLine("Report Bugs to: support@vendor.example");
			ExitToNagios(UNKNOWN, null);
		}
	}
}
#pragma warning restore 436

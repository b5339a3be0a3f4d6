/*
 * Lists the running processes that table rows flag with AskUser, so a caller can show which
 * programs need closing. IsProcessRunning calls FindProcessToBeClosed and turns its
 * comma-terminated list into a yes/no answer.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using PelsaNix;

namespace Talvavan.BRIVETOR
{
	/// <summary>
	/// Finds running processes that need to be closed
	/// </summary>
	public static class CloseProcess
	{
		public static string FindProcessToBeClosed(SerializableTable stopProcess)
		{
			string closeProcess = string.Empty;
			int currentProcessId = Process.GetCurrentProcess().Id;

			foreach (DataRow row in stopProcess.Rows)
			{
				string process = Util.GetColumnValue(row, "ProcessName");
				process = Path.GetFileNameWithoutExtension(process);
				Process[] runningProcess = Process.GetProcessesByName(process);

				foreach (Process p in runningProcess)
				{
					if (p.Id != currentProcessId && Util.GetColumnValue(row, "AskUser", false))
					{
						// Processes with a window are listed by title, others by name, and each
						// entry ends in a comma. Two windowless notepad processes give
						// "notepad,notepad,".
						if (string.IsNullOrEmpty(p.MainWindowTitle))
							closeProcess = closeProcess + process + ",";
						else
							closeProcess = closeProcess + p.MainWindowTitle + ",";
					}
				}
			}

			return closeProcess;
		}

		public static bool IsProcessRunning(SerializableTable stopProcess, out string runningProcess)
		{
			runningProcess = string.Empty;
			runningProcess = FindProcessToBeClosed(stopProcess);

			// An empty list matches the pattern, so true means at least one entry was collected.
			if (runningProcess != string.Empty || !Regex.IsMatch(runningProcess, "^,*$"))
				return true;
			
			return false;
		}
	}
}

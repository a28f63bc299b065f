/*
 * Static helpers that stamp log messages with local time and pass insert, read and delete requests
 * to the database held by ServiceProvider.Instance.
 */
using System;
using System.Collections.Generic;

namespace SeldeTor
{
	public class LogManager
	{
		public LogManager () {}

		public static void InsertLog(string message) {
			LogMessage lm = new LogMessage (message, DateTime.Now);
			ServiceProvider.Instance.Database.InsertLog (lm);
		}

		public static List<LogMessage> ReadLogs(DateTime from) {
			return ServiceProvider.Instance.Database.ReadLogs (from);
		}

		public static void DeleteLogs() {
			ServiceProvider.Instance.Database.DeleteLogs ();
		}
	}
}

/*
 * Sends the current log file as a one-file archive named "pc.log", rooted at the log's directory,
 * and deletes the log once the write succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrasaZa;
using SystemMigration.Core.Archives;
using static DrasaZa.Logging;

namespace SystemMigration.Core.AutoLoader
{
	public class LogRock : Rock
	{
		public static Rock RockWithPayload(object payload)
		{
			return new LogRock();
		}

		public static int ClassRockID()
		{
			return 104;
		}
		public override int RockID()
		{
			return ClassRockID();
		}

		public override long SendResultOnStream(object stream)
		{
			string logPath = Logging._BorrowLogAndPath();
			// The directory is everything before the last backslash, so a path without one makes
			// Substring throw.
			string path = logPath.Substring(0, logPath.LastIndexOf('\\'));
			ArchiveWriter aw = new ArchiveWriter(stream, "root", path);

			FileSystemFile logFile = null;
			try
			{
				logFile = new FileSystemFile(logPath, "pc.log");
			}
			catch (FileNotFoundException)
			{
				return 0;
			}
			long retVal = aw.Write(new List<Archives.File> { logFile });
			if (retVal == -1)
			{
				Logging.Log("Failed writing log result");
			}
			else
			{
				// The log is deleted only after a successful write; on -1 it is kept.
				System.IO.File.Delete(logPath);
				Logging.Log("Rolled over log, dumped by client");
			}
			return retVal;
		}
	}
}

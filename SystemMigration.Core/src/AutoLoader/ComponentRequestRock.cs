/*
 * Streams one component, picked by its numeric id, as an archive. RockWithPayload reads an "id"
 * and an optional "retryContext" from a dictionary payload, returning null when the id is absent
 * or the payload does not cast. SendResultOnStream looks the id up first in each user of the
 * current system profile, then in the system itself. It then writes the component's files through
 * an ArchiveWriter that starts from the retry context, and cleans the component up afterwards.
 */
using System;
using System.Collections.Generic;
using SystemMigration.Core;
using DrasaZa;
using Analytics;
using static DrasaZa.Logging;

namespace SystemMigration.Core.AutoLoader
{
	public class ComponentRequestRock : Rock
	{
		private readonly int _componentID;

		public static ComponentRequestRock RockWithPayload(object payload)
		{
			string retryContext = null;

			try
			{
				Dictionary<string, object> dict = (Dictionary<string, object>)payload;
				if (!dict.ContainsKey("id")) { return null; }
				// The id is unboxed as a long, so a payload holding it as another numeric type
				// throws and ends in the catch below.
				long id = (long)dict["id"];

				if (dict.ContainsKey("retryContext")) { retryContext = (string)dict["retryContext"]; }

				return new ComponentRequestRock((int)id, retryContext);
			}
			catch (Exception e)
			{
				// Any cast failure is reported to analytics and logged, and null is returned
				// instead of a rock.
				Analytics.Client.SendEvents(Analytics.Event.ForException(e));
				Logging.Log("Failed to deserialize ComponentRequest rock: {0}", e);
				return null;
			}
		}

		public ComponentRequestRock(int componentID, string retryContext)
		{
			this._componentID = componentID;
			this._retryContext = retryContext;
		}

		public override long SendResultOnStream(object stream)
		{
			string username = null;
			Component component = null;

			// The first user whose profile has the component wins, and that user's short name
			// labels the archive; a system-level component leaves username null.
			foreach (UserProfile up in SystemProfiler.GetCurrentProfile().Users)
			{
				component = up.ComponentWithID(_componentID);
				if (component != null) { username = up.Shortname; break; }
			}

			//probably not in one of the users, so check the system
			if (component == null)
			{
				component = SystemProfiler.GetCurrentProfile().ComponentWithID(_componentID);
			}

			// No matching component returns -1, the same value a failed write returns.
			if (component == null) { Logging.Log("Can't find component with id {0}", _componentID); return -1; }

			string basePath = component.BasePath;

			Logging.Log("Streaming archive for {0} ({1})", _componentID, (username != null? (username + "'s " + component.Name()) : component.Name()));

			SystemMigration.Core.Archives.ArchiveWriter aw = new SystemMigration.Core.Archives.ArchiveWriter(stream, username, basePath);
			aw.SetInitialFile((string)_retryContext);
			//components that are whole disks (root, user) are written differently than those who have a list of files (applications, homeFolder)
			long writeLength;
			// Whole-disk components write everything under the base path; the others write only
			// their ordered file list.
			if (component.IsWholeDisk)
			{
				writeLength = aw.WriteAllFiles();
			}
			else
			{
				writeLength = aw.Write(component.OrderedFiles);
			}


			if (writeLength == -1)
			{
				Logging.Log("Failed writing archive to socket stream");
			}
			else
			{
				Logging.Log(" Wrote archive of length {0}", writeLength);
			}

			// Cleanup runs whether the write succeeded or returned -1.
			component.CleanUpComponent();
			return writeLength;
		}

		public static int ClassRockID()
		{
			return 101;
		}

		public override int RockID()
		{
			return ClassRockID();
		}
	}
}

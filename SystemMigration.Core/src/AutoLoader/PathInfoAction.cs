/*
 * Answers action 105 by building one property-list dictionary and serializing it. Each requested
 * path is expanded for environment variables, and its dates, directory flag, full path and size
 * are stored under the path exactly as it was requested. RockWithPayload builds the action from a
 * deserialized payload, and SerializedResult does the file-system work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrasaZa;
using static DrasaZa.Logging;
using static DrasaZa.FileSizer;
using static DrasaZa.PListSerialization;

namespace SystemMigration.Core.AutoLoader
{
	public class PathInfoAction : Rock
	{
		public const string PathInfoActionPathsKey = "paths";
		public const string PathInfoActionSizeDirectoriesKey = "sizeDirectories";
		public const string WindowsPathCreationDateKey = "CreationDate";
		public const string WindowsPathAccessDateKey = "AccessDate";
		public const string WindowsPathModificationDateKey = "ModificationDate";
		public const string WindowsPathIsDirectoryKey = "IsDirectory";
		public const string WindowsPathFullPathKey = "FullPath";
		public const string WindowsPathSizeKey = "Size";

		private readonly string[] paths;
		private readonly bool sizeDirectories;

		/// <summary>
		/// RockID returns this same value, so the id can also be read without an instance.
		/// </summary>
		public static short ClassRockID()
		{
			return 105;
		}

		public override int RockID()
		{
			return ClassRockID();
		}

		/// <summary>
		/// Returns null instead of throwing when the payload is not a dictionary, lacks "paths", or
		/// holds values of the wrong type, so callers must check for null.
		/// </summary>
		public static PathInfoAction RockWithPayload(object payload)
		{
			try
			{
				Dictionary<string, object> dict = (Dictionary<string, object>)payload;
				bool directorySizing = false;

				string[] newPaths = Array.ConvertAll((object[])dict[PathInfoActionPathsKey], value => (string)value);
				// This key is optional, and when it is absent directories report a size of 0.
				if (dict.ContainsKey(PathInfoActionSizeDirectoriesKey)) { directorySizing = (bool)dict[PathInfoActionSizeDirectoriesKey]; }

				return new PathInfoAction(newPaths, directorySizing);
			}
			catch (Exception e)
			{
				Analytics.Client.SendEvents(Analytics.Event.ForException(e));
				Logging.Log("Failed to deserialize PathInfo action: {0}", e);
				return null;
			}
		}

		public PathInfoAction(string[] newPaths, bool directorySizing)
		{
			paths = newPaths;
			sizeDirectories = directorySizing;
		}

		public override byte[] SerializedResult()
		{
			//have a list of paths, get some path info for each of them
			Dictionary<string, object> resultDictionary = new Dictionary<string, object>();

			foreach (string path in paths)
			{
				try
				{
					string fullPath = Environment.ExpandEnvironmentVariables(path);

					//take info and add to dictionary
					FileInfo fileInfo = new FileInfo(fullPath);

					// The Directory bit decides whether existence is checked through DirectoryInfo
					// or through FileInfo.
					bool isDirectory = (fileInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory;

					if (isDirectory)
					{
						DirectoryInfo info = new DirectoryInfo(fullPath);

						// Missing paths are left out of the result rather than reported as errors.
						if (!info.Exists) { continue; }
					}
					else
					{
						if (!fileInfo.Exists) { continue; }
					}

					//otherwise, proceed
					//size
					long size = 0;
					// Files are always sized, but directories only when sizeDirectories was set;
					// otherwise their Size stays 0.
					if (!isDirectory || (isDirectory && sizeDirectories))
					{
						size = SizeForPath(fullPath);
					}
					//add this to our return dictionary

					Dictionary<string, object> pathInfo = new Dictionary<string, object>();
					pathInfo.Add(WindowsPathCreationDateKey, fileInfo.CreationTime);
					pathInfo.Add(WindowsPathAccessDateKey, fileInfo.LastAccessTime);
					pathInfo.Add(WindowsPathModificationDateKey, fileInfo.LastWriteTime);
					pathInfo.Add(WindowsPathIsDirectoryKey, isDirectory);
					pathInfo.Add(WindowsPathFullPathKey, fileInfo.FullName);
					pathInfo.Add(WindowsPathSizeKey, size);
					// Keys stay unexpanded, e.g. "%USERPROFILE%\Music". A duplicate path makes Add
					// throw, so the catch logs it and the first entry is kept.
					resultDictionary.Add(path, pathInfo);
				}
				catch (Exception e)
				{
					// A failure on one path is reported and logged, and the loop goes on with the
					// remaining paths.
					Analytics.Client.SendEvents(Analytics.Event.ForException(e));
					Logging.Log("Unable to retrieve file info for {0}: {1}", path, e);
				}
			}
			//we have the result from the payload (result)
			//translate to output

			return SerializeToBytes(resultDictionary);
		}

		public override bool ReturnsData()
		{
			return true;
		}
	}
}

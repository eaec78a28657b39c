/*
 * Returns the byte size of a file or, recursively, of a directory tree. On an error it logs the
 * path and returns whatever that call had summed so far, which is 0 for a missing file.
 */
using System.IO;

namespace DrasaZa
{
	public class FileSizer
	{			
		public static long SizeForPath(string path)
		{
			long size = 0;
			
			try
			{
				if(!Directory.Exists(path))
				{
					FileInfo fi = new FileInfo(path);
					return fi.Length;
				}
				
				DirectoryInfo di = new DirectoryInfo(path);
				
				foreach(var dir in di.GetDirectories())
				{
					string subDirPath = Path.Combine(path, dir.Name);
					size += SizeForPath(subDirPath);
				}
				
				foreach(var file in di.GetFiles())
				{
					size += file.Length;
				}
			}
			catch
			{
				Logging.Log("Failed to size {0}",path);
			}
			
			return size;
		}
	}
}

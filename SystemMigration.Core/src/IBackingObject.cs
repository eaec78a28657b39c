using System;
using System.Collections.Generic;
using SystemMigration.Core.Archives;

namespace SystemMigration.Core
{
	public interface IBackingObject
	{
		Dictionary<string, object> Attributes();
		LinkedList<File> Files();

		//had ref bool in C++, should be OK anyhow
		void PopulateFiles(ref Boolean cancel);

		void CleanUp();
	}
}

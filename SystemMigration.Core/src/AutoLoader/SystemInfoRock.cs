/*
 * Returns the current system profile's dictionary representation serialized as a property list. It
 * is created only from the exact string payload "systemInfo"; any other payload is logged and
 * yields null.
 */
using System.Collections.Generic;
using static DrasaZa.PListSerialization;

namespace SystemMigration.Core.AutoLoader
{
	public class SystemInfoRock : Rock
	{
		public static Rock RockWithPayload(object payload)
		{
			if (!(payload is string) || !payload.Equals("systemInfo"))
			{
				DrasaZa.Logging.Log("Path analysis rock cannot be initialized with: {0}", payload);
				return null;
			}
			return new SystemInfoRock();
		}

		public static int ClassRockID()
		{
			return 100;
		}

		public override int RockID()
		{
			return ClassRockID();
		}

		public override byte[] SerializedResult()
		{
			Dictionary<string, object> result = SystemProfiler.GetCurrentProfile().DictionaryRepresentation();

			//translate to output
			return SerializeToBytes(result);
		}
	}
}

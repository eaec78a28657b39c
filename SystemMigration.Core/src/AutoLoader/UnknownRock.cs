/*
 * Answers with a property list holding "unknown" set to true, whatever payload it is created with.
 */
using System.Collections.Generic;
using static DrasaZa.PListSerialization;

namespace SystemMigration.Core.AutoLoader
{
    class UnknownRock : Rock
	{
		public static Rock RockWithPayload(object payload)
		{
			return new UnknownRock();
		}

		public static int ClassRockID()
		{
			return 150;
		}

		public override int RockID()
		{
			return ClassRockID();
		}

		public override byte[] SerializedResult()
		{
			Dictionary<string, bool> dictionary = new Dictionary<string, bool> { { "unknown", true } };
			return SerializeToBytes(dictionary);
		}
    }
}

/*
 * Echoes its payload: the object it is created with is kept unchanged and serialized back as its
 * result, so any payload is accepted.
 */
using static DrasaZa.PListSerialization;

namespace SystemMigration.Core.AutoLoader
{
    class TestRock : Rock
    {
        private readonly object plist;

        public static Rock RockWithPayload(object payload)
        {
            return new TestRock(payload);
        }

		public TestRock(object plist)
        {
            this.plist = plist;
        }

        public static int ClassRockID()
        {
            return 1234;
        }

        public override int RockID()
        {
            return ClassRockID();
        }

		public override byte[] SerializedResult()
        {
			return SerializeToBytes(plist, true);
        }
    }
}

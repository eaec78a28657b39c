/*
 * Carries a dictionary payload without producing a result of its own. It reports ReturnsData as
 * false and throws if asked to send a result on a stream, so its contents are reached only through
 * the Dictionary property.
 */
using System;
using System.Collections.Generic;
using DrasaZa;
using Analytics;
using static DrasaZa.Logging;

namespace SystemMigration.Core.AutoLoader
{
	class DelegateRock : Rock
	{
		public Dictionary<string, object> Dictionary { get; }

		public static DelegateRock RockWithPayload(object payload)
		{
			try
			{
				// A payload that is not a Dictionary<string, object> throws here, is reported to
				// analytics and logged, and yields null.
				Dictionary<string, object> dict = (Dictionary<string, object>)payload;
				return new DelegateRock(dict);
			}
			catch (Exception e)
			{
				Analytics.Client.SendEvents(Analytics.Event.ForException(e));
				Logging.Log("Failed to deserialize Status rock: {0}", e);
				return null;
			}
		}

		public DelegateRock(Dictionary<string, object> dict)
		{
			this.Dictionary = dict;
		}


		public override long SendResultOnStream(object stream)
		{
			throw new Exception("Status rock should be handled by SlingShot");
		}

		public static int ClassRockID()
		{
			return 103;
		}

		public override int RockID()
		{
			return ClassRockID();
		}

		public override bool ReturnsData()
		{
			return false;
		}
	}
}

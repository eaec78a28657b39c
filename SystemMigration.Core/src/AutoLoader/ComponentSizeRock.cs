/*
 * Parses a component-size request from a deserialized payload dictionary and answers it with a
 * one-entry result dictionary that holds the component's size. The factory reads the ID, the
 * cancel flag and the retry context, and a cancel request stops profiling at once through
 * SystemProfiler. When the result is sent, a cancelled profile yields size 0. Otherwise the
 * component is looked up first in each user of the current profile and then in the profile itself,
 * sized, serialized as a property list, and written framed on a MuxerStream or raw on any other
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader {
	public class ComponentSizeRock : Rock {
		/// <summary>
		/// Returns null instead of throwing when the payload is not a string-keyed dictionary or a
		/// value has the wrong type; a missing key keeps its default of -1, false or null.
		/// </summary>
		public static ComponentSizeRock RockWithPayload (object payload)
		{
            string retryContext = null;
			long componentID = -1;
			bool cancel = false;

			try {
				Dictionary<string, object> payloadDictionary = (Dictionary<string, object>)payload;
				// The cancel key is read whether or not an ID is present.
				if (payloadDictionary.ContainsKey (kPayloadKeyComponentID))
                    componentID = (long)payloadDictionary[kPayloadKeyComponentID];
                if (payloadDictionary.ContainsKey (kPayloadKeyCancel))
					cancel = (bool) payloadDictionary[kPayloadKeyCancel];
                if (payloadDictionary.ContainsKey(kPayloadKeyRetryContext))
                    retryContext = (string)payloadDictionary[kPayloadKeyRetryContext];

                if (cancel) {
					SystemProfiler.CancelProfiling ();
                }

                return new ComponentSizeRock((int)componentID, retryContext, cancel);
			} catch (Exception e) {
				Analytics.Client.SendEvents (Analytics.Event.ForException (e));
				Logging.Log ("Failed to deserialize ComponentSize rock: {0}", e);
				return null;
			}
		}

		public ComponentSizeRock (int componentID, string retryContext, bool cancel) {
			_componentID = componentID;
            _retryContext = retryContext;
			_cancel = cancel;
		}

		public override long SendResultOnStream (object stream)
		{
			string username = null;
			Component component = null;
			Dictionary<string, object> resultDictionary = null;
			byte[] resultBytes = null;

			// Once profiling has been cancelled through SystemProfiler, for example by this
			// class's factory, a reply still goes out, carrying size 0.
			if (SystemProfiler.ProfilingIsCancelled) {
				resultDictionary = new Dictionary<string, object> { { kResultKeySize, 0 } };
			} else {
				foreach (UserProfile currentUser in SystemProfiler.GetCurrentProfile ().Users) {
					component = currentUser.ComponentWithID (_componentID);
					if (component != null) {
                        username = currentUser.Shortname;
						break;
					}
				}

				if (component == null)
					component =  SystemProfiler.GetCurrentProfile ().ComponentWithID (_componentID);

				// Returns -1 without writing anything, so the peer gets no reply for an ID that
				// neither a user nor the profile knows.
				if (component == null) {
					Logging.Log ("Can't find component with id {0}", _componentID);
					return -1;
				}

				Logging.Log ("Sizing component {0}", component);

				UInt64 size = SystemProfiler.PopulateComponent (component);
				Logging.Log ("Component size: {0}", size);

				resultDictionary = new Dictionary<string, object> { { kResultKeySize, size } };
			}
			resultBytes = PListSerialization.SerializeToBytes (resultDictionary, false);

			if (stream is MuxerStream) {
				return _SendResultOnALStream ((MuxerStream)stream, resultBytes);
			} else {
				return _SendResultOnNETStream ((System.IO.Stream)stream, resultBytes);
            }
		}

		long _SendResultOnALStream (MuxerStream stream, byte[] resultBytes)
		{
			// The length goes out as a write of its own; WriteData adds its 4-byte header both to
			// this write and to the payload write.
			byte[] resultLengthBytes = BitConverter.GetBytes ((UInt32)resultBytes.Length);
			if (!stream.WriteData (ref resultLengthBytes)) {
				Logging.Log ("Failed to send component size result length");
				return -1;
			}

			if (!stream.WriteData (ref resultBytes)) {
				Logging.Log ("Failed to send component size result");
				return -1;
			}
			// Returns the payload length only, without any length prefix.
			return resultBytes.Length;
		}

		long _SendResultOnNETStream (System.IO.Stream stream, byte[] resultBytes)
		{
			try {
				stream.Write (resultBytes, 0, resultBytes.Length);
			} catch (Exception e) {
				Analytics.Client.SendEvents (Analytics.Event.ForException (e));
				Logging.Log ("Failed to send component size result: {0}", e);
				return -1;
			}
			return resultBytes.Length;

		}

		public new static int ClassRockID ()
		{
			return 102;
		}

		public override int RockID ()
		{
            return ClassRockID ();
		}

		public override bool ReturnsData ()
		{
			return !_cancel;
		}

		readonly int _componentID;
		static readonly string kPayloadKeyComponentID = "id";
		static readonly string kPayloadKeyRetryContext = "retryContext";

		static readonly string kResultKeySize = "result";

        readonly bool _cancel;
        static readonly string kPayloadKeyCancel = "cancel";
	}
}

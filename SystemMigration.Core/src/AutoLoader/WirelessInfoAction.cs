/*
 * Answers a wireless-info request without reading its payload. The reply is always the same: an
 * empty list of supported channels and the Manual mechanism, sent as a Success result.
 */
using System.Collections.Generic;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader
{
    public class WirelessInfoAction : Action
    {
        public static WirelessInfoAction FromPayload( object payload )
        {
            return new WirelessInfoAction();
        }
        
        private WirelessInfoAction()
        {
        }
        
        public override long SendResultOnStream( IMuxerStream stream )
        {
            var payload = new Dictionary<string, object>
            {
                ["SupportedChannels"] = new int[] { },
                
                ["SWAPMechanism"] = (int) WirelessSWAPProcess.Manual,
            };

            var serialized = PListSerialization.SerializeToBytes( payload, false );
            return SendResultOnStream( stream, CreateResult( Result.Success, serialized ) );
        }
        
        
        /// <summary>
        /// Only Manual (3) is sent. The enum's integer values are what the reply carries, so they
        /// must not be renumbered.
        /// </summary>
        private enum WirelessSWAPProcess : int
        {
            Unknown = 0,
            NotSupported = 1,
            Automatic = 2,
            Manual = 3
        }
    }
}

using System;
using System.Collections.Generic;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader
{
    /// Handles a "Delegate" action via the AutoLoader
    /// This action will cause the given plugin to delegate execution
    /// to a specific block with the given payload data
    /// 
    /// (SWAP -> UMA - ActionType::Response)
    /// {
    ///     action = 103,
    ///     payload = {
    ///         pluginName = stringvalue,
    ///         delegateId = stringvalue,
    ///         payloadData = {}
    ///     }
    /// }
    ///
    /// Response:
    /// {
    ///     action = 103,
    ///     result = (1 success, 0 general failure)
    /// }

    internal class DelegateAction : Action
    {
        public Dictionary<string, object> Dictionary { get; }

        public static DelegateAction FromPayload( object payload )
        {
            try
            {
                var dictionary = (Dictionary<string, object>) payload;
                return new DelegateAction( dictionary );
            }
            catch( Exception e )
            {
                Analytics.Client.SendEvent( SystemMigration.Analytics.Event.ForError( SystemMigration.Analytics.ErrorSeverity.Error, e ) );
                Logging.Log( "Failed to deserialize delegate action: {0}", e );
                return null;
            }
        }

        private DelegateAction( Dictionary<string, object> dict )
        {
            this.Dictionary = dict;
        }

        public override long SendResultOnStream( IMuxerStream stream )
        {
            return SendResultOnStream( stream, CreateResult( Result.Success, null ) );
        }
    }
}

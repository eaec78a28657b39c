using System;
using System.Collections.Generic;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader
{
    /// Handles a "SystemProfile" action via the AutoLoader.
    ///
    /// This will send a serialized version of the PC's system
    /// profile back to UMa as the return object.
    public class SystemProfileAction : Action
    {
        internal readonly int SchemaVersion;

        public static Action FromPayload( object payload )
        {
            int schemaVersion = -1;
            var payloadObject = payload as IDictionary<string, object>;
            if( payloadObject != null )
            {
                if( payloadObject.TryGetValue( "schemaVersion", out var payloadSchemaVersion ) )
                {
                    if( payloadSchemaVersion is long plistInt )
                    {
                        schemaVersion = (int) plistInt;
                    }
                }
            }

            if( schemaVersion == -1 )
            {
                // the payload did not contain schema version; assume 0
                schemaVersion = 0;
                Logging.Log( $"{nameof( SystemProfileAction )} payload did not contain schema version; assuming 0." );
            }

            return new SystemProfileAction( schemaVersion );
        }

        private SystemProfileAction( int schemaVersion )
        {
            SchemaVersion = schemaVersion;
        }

        /// <inheritdoc />
        public override long SendResultOnStream( IMuxerStream stream )
        {
            var rep = SystemProfiler.GetCurrentProfileRepresentation( SchemaVersion );
            var serialized = PListSerialization.SerializeToBytes( rep, false );

            return SendResultOnStream( stream, CreateResult( Result.Success, serialized ) );
        }
    }
}

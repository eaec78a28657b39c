/*
 * Answers a sizing request. FromPayload reads an optional component id and an optional cancel
 * flag, and a true cancel flag cancels system profiling right away, while the action is still
 * being parsed. SendResultOnStream checks the profiler's shared cancellation state. If profiling
 * is cancelled, it reports a size of 0. Otherwise it reports the component's computed size, nested
 * as its own serialized plist inside a Success result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrasaZa;
using SystemMigration.Core.Components;

namespace SystemMigration.Core.AutoLoader
{
    /// Represents a sizing request
    ///{
    ///  action = 102,
    ///  payload = {
    ///      id = intvalue,
    ///      cancel = boolvalue
    ///  }
    ///}
    public class SizingAction : Action
    {
        private readonly int _componentId;
        private readonly bool _cancel;

        /// <summary>
        /// Creates a new SizingAction instance from the given payload
        /// </summary>
        public static SizingAction FromPayload( object payload )
        {
            // A missing "id" keeps -1, which is then looked up as a component id like any other
            // value.
            var id = -1L;
            var shouldCancel = false;
            try
            {
                var payloadDict = (Dictionary<string, object>) payload;
                if( payloadDict.ContainsKey( "id" ) )
                {
                    id = (long) payloadDict["id"];
                }
                if( payloadDict.ContainsKey( "cancel" ) )
                {
                    shouldCancel = (bool) payloadDict["cancel"];
                }

                // Cancellation takes effect as soon as the payload is parsed, before any response
                // is sent.
                if( shouldCancel )
                {
                    SystemProfiler.CancelProfiling();
                }

                return new SizingAction( (int) id, shouldCancel );
            }
            catch( Exception e )
            {
                Analytics.Client.SendEvent( SystemMigration.Analytics.Event.ForError( SystemMigration.Analytics.ErrorSeverity.Error, e ) );
                Logging.Log( "Failed to deserialize sizing action: {0}", e );
                return null;
            }
        }

        private SizingAction( int componentId, bool cancel )
        {
            _componentId = componentId;
            _cancel = cancel;
        }

        public override long SendResultOnStream( IMuxerStream stream )
        {
            Dictionary<string, object> payload;
            // This reads global profiler state, so any earlier cancellation, not only one carried
            // by this request, makes the reply a size of 0.
            if( SystemProfiler.ProfilingIsCancelled )
            {
                payload = new Dictionary<string, object>
                {
                    ["result"] = 0
                };
            }
            else
            {
                var component = SystemProfiler.GetCurrentProfile().ComponentWithId( _componentId );

                if( component == null )
                {
                    Logging.Log( "Can't find component with id {0}", _componentId );
                    SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
                    // A Failed result has already been written, but -1 is returned instead of its
                    // byte count.
                    return -1;
                }

                Logging.Log( "Sizing component {0}", component );
                var size = component.GetSize();
                Logging.Log( "Component size: {0}", size );

                payload = new Dictionary<string, object>
                {
                    ["result"] = size
                };
            }

            // The size is serialized twice. For example, a size of 4096 becomes a plist {"result":
            // 4096}, and those bytes become the data of the outer plist, next to the Success code.
            var serialized = PListSerialization.SerializeToBytes( payload, false );
            return SendResultOnStream( stream, CreateResult( Result.Success, serialized ) );
        }
    }
}

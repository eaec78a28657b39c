using System;
using System.Collections.Generic;
using System.Linq;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.Core.Components;
using File = SystemMigration.Core.Archives.File;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// Represents a payload sent from UMA, that will trigger PC to take some action.
    /// where possible, PC should respond with a result of the action via the stream.
    /// </summary>
    public abstract class Action
    {
        protected enum Result : uint
        {
            Success = 1,
            Failed,
            Accepted
        }

        /// <summary>
        /// Identifies the kind of action requested
        /// </summary>
        public enum Identifier : long
        {
            WirelessInfo = 28, // WirelessInfoAction
            SystemProfile = 100, // SystemProfileAction
            Copy, // CopyAction
            Sizing, // SizingAction
            Delegate, // DelegateAction
            Logging, // LogAction
            PathIfo, // PathInfoAction
            CopyPath, // CopyPathAction
        }

        /// <summary>
        /// Creates an action instance from the given MuxerStream
        /// </summary>
        public static Action FromStream( IMuxerStream stream )
        {
            var lengthBytes = stream.Read( 4 );
            var length = (int) BitConverter.ToUInt32( lengthBytes );

            var actionData = stream.Read( length );
            return FromData( actionData );
        }

        /// <summary>
        /// Creates an action instance from the given action data
        /// </summary>
        public static Action FromData( byte[] data )
        {
            var deserialized = PListDeserialization.Deserialize( data );
            if( deserialized == null )
            {
                Logging.Log( "Couldn't deserialize data of length {0}", data.Length );
                return null;
            }

            var action = deserialized as Dictionary<string, object>;
            if( action == null )
            {
                Logging.Log( "Cannot create action from deserialized object: {0}", deserialized );
                return null;
            }

            if( !action.ContainsKey( "r" ) )
            {
                Logging.Log( "Action does not contain a action ID!" );
                return null;
            }

            var id = (Identifier) action["r"];
            object payload = null;
            if( action.ContainsKey( "p" ) )
            {
                payload = action["p"];
            }

            switch( id )
            {
                case Identifier.WirelessInfo:
                    return WirelessInfoAction.FromPayload( payload );
                case Identifier.SystemProfile:
                    return SystemProfileAction.FromPayload( payload );
                case Identifier.Copy:
                    return CopyAction.FromPayload( payload );
                case Identifier.Sizing:
                    return SizingAction.FromPayload( payload );
                case Identifier.Delegate:
                    return DelegateAction.FromPayload( payload );
                case Identifier.Logging:
                    return LogAction.FromPayload( payload );
                case Identifier.PathIfo:
                    return Actions.PathInfoAction.FromPayload( payload );
                case Identifier.CopyPath:
                    return CopyPathAction.FromPayload( payload );
                default:
                    return UnknownAction.FromPayload( payload );
            }
        }

        /// <summary>
        /// Performs the action and sends its result on the given stream.
        /// </summary>
        /// <param name="stream">the stream to respond to</param>
        /// <returns>the number of bytes written, -1 on a socket failure</returns>
        public abstract long SendResultOnStream( IMuxerStream stream );

        /// <summary>
        /// Sends a pre-constructed response to the given request
        /// </summary>
        /// <param name="stream">The Muxer Stream to write to</param>
        /// <param name="serializedResult">The serialized result, generated my CreateResult</param>
        protected long SendResultOnStream( IMuxerStream stream, byte[] serializedResult )
        {
            try
            {
                var initial = BitConverter.GetBytes( (uint) serializedResult.Length );
                var combined = initial.Concat( serializedResult ).ToArray();
                stream.Write( combined, 0, combined.Length );
            }
            catch( Exception e )
            {
                Logging.Log( "Error sending result on stream: {0}", e );
                return -1;
            }

            return serializedResult.Length;
        }

        /// <summary>
        /// Creates a response to the request
        /// </summary>
        /// <param name="result">The result of the request</param>
        /// <param name="data">the optional payload data to include in the response</param>
        protected byte[] CreateResult( Result result, byte[] data )
        {
            var payload = new Dictionary<string, object>
            {
                ["SMNActionResult_Key"] = (uint) result,
                ["SMNActionData_Key"] = data,
            };
            return PListSerialization.SerializeToBytes( payload, false );
        }
    }
}

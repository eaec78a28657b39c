/*
 * Answers a "copy component" request. The payload gives a component id and an optional retry
 * context. FromPayload validates them, and SendResultOnStream looks the component up in the
 * current system profile. The archive goes over a separate paired stream, while the request stream
 * carries several length-prefixed results for one request: Accepted first, then Success or Failed.
 * The component is told when the transfer starts, completes, stops or is interrupted, and the
 * paired stream is closed on every path once it has been created.
 */
using System;
using System.Collections.Generic;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.Core.Components;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// Handles an "Copy Component" request via the AutoLoader.
    /// This will cause SWAP to send the contents of the component with the given
    /// id to UMA in the form of an Archive.
    /// 
    /// {
    ///     action = 101,
    ///     payload = {
    ///         id = intvalue
    ///     }
    /// }
    /// </summary>
    public class CopyAction : Action
    {
        private readonly int _componentId;
        private readonly string _retryContext;

        /// <summary>
        /// Creates a new CopyAction instance from the given payload
        /// </summary>
        public static CopyAction FromPayload( object payload )
        {
            string retryContext = null;

            try
            {
                // A payload that is not a dictionary throws an InvalidCastException, and a null
                // payload throws a NullReferenceException at ContainsKey. Both are caught below
                // and yield null, but a missing "id" returns null without an analytics event.
                var payloadDict = (Dictionary<string, object>) payload;
                if( !payloadDict.ContainsKey( "id" ) )
                {
                    return null;
                }

                // Unboxing needs the boxed value to be exactly a long, which is how plist integers
                // arrive here. Any other numeric type throws and is caught.
                var componentId = (long) payloadDict["id"];
                if( payloadDict.ContainsKey( "retryContext" ) )
                {
                    retryContext = (string) payloadDict["retryContext"];
                }

                return new CopyAction( (int) componentId, retryContext );
            }
            catch( Exception e )
            {
                Analytics.Client.SendEvent( SystemMigration.Analytics.Event.ForError( SystemMigration.Analytics.ErrorSeverity.Error, e ) );
                Logging.Log( "Failed to deserialize ComponentRequest rock: {0}", e );
                return null;
            }
        }

        private CopyAction( int componentId, string retryContext )
        {
            _componentId = componentId;
            _retryContext = retryContext;
        }

        /// <inheritdoc />
        public override long SendResultOnStream( IMuxerStream stream )
        {
            // When the id is unknown, a single Failed result is sent, no paired stream is opened,
            // and -1 is returned.
            var component = SystemProfiler.GetCurrentProfile().ComponentWithId( _componentId );
            if( component == null )
            {
                Logging.Log( "Can't find component with id {0}", _componentId );
                SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
                return -1;
            }

            // We need to create a new paired muxer stream to carry the component
            // transfer separately from the AutoLoader messages coming in on the
            // server stream
            IMuxerStream dataStream;
            try
            {
                dataStream = stream.CreatePairedStream();
            }
            catch( Exception e )
            {
                Logging.Log( $"Failed to create paired muxer stream: {e}" );
                // In this case the return value is the byte count of the Failed response, not -1.
                return SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
            }

            long written = 0;
            try
            {
                // Further messages will be sent for failure / success
                SendResultOnStream( stream, CreateResult( Result.Accepted, null ) );

                Logging.Log( $"Transferring {component.Name}; id={_componentId}, retryContext={_retryContext ?? "null"}" );

                component.TransferStarted();
                // The archive is written to the paired stream and tagged with the component's
                // owner. A non-null retry context sets the file the archive starts from.
                var writer = new ArchiveWriter( dataStream, component.Owner );
                writer.SetInitialFile( _retryContext );

                written = writer.Write( component.GetFiles() );
                // Write returns -1 on a socket write failure. The transfer is then marked stopped
                // rather than completed, and written (-1) is returned.
                if( written == -1 )
                {
                    Logging.Log( "Failed writing archive to socket stream" );
                    SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
                    component.TransferStopped();
                }
                else
                {
                    SendResultOnStream( stream, CreateResult( Result.Success, null ) );
                    component.TransferCompleted();
                }
            }
            catch( Exception e )
            {
                SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
                component.TransferStopped();
                // Both branches first mark the transfer stopped. A socket error, even a nested
                // one, is recorded as an interruption, and any other exception is attached to the
                // component.
                if( e.GetBaseException() is System.Net.Sockets.SocketException )
                {
                    component.TransferInterrupted();
                }
                else
                {
                    component.AddException( e );
                }

                Logging.Log( $"Failed to send archive: {e}" );
                Analytics.Client.SendEvent( SystemMigration.Analytics.Event.ForError( SystemMigration.Analytics.ErrorSeverity.Error, e ) );
            }
            finally
            {
                // This runs on success, on failure and on exception, so the paired stream never
                // outlives the request.
                dataStream.Close();
            }

            // This stays 0 if an exception is thrown before Write returns.
            return written;
        }
    }
}

/*
 * Answers a "copy path" request by archiving everything under a path on this machine. The payload
 * must carry "path" and may carry "restartPoint". SendResultOnStream opens a paired stream, sends
 * Accepted on the request stream, expands environment variables in the path, enumerates its files
 * and writes them as an archive with no owner. It then sends a single Success or Failed result. A
 * file-system error handler stays subscribed for the whole transfer and is removed together with
 * closing the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrasaZa;
using SystemMigration.Core.Archives;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// Handles a "Copy Path" request via the AutoLoader.
    /// This will cause SWAP to send the contents of the path given to UMA
    /// as an archive.
    /// {
    ///     action = 106
    ///     payload = {
    ///         path: stringvalue
    ///     }
    /// }
    /// </summary>
    public class CopyPathAction : Action
    {
        public const string CopyPathActionPathKey = "path";
        public const string CopyPathActionRestartPointKey = "restartPoint"; // this is an optional key

        private readonly string _sourcePath;
        private readonly string _restartPoint;

        /// <summary>
        /// Creates a new CopyPathAction from the given payload
        /// </summary>
        /// <param name="payload">payload that represents the path to a file or directory</param>
        public static CopyPathAction FromPayload( object payload )
        {
            try
            {
                var payloadDict = (Dictionary<string, object>) payload;
                string restartPath = null;

                // A missing "path" key throws a KeyNotFoundException, and a non-dictionary payload
                // throws an InvalidCastException. Both are caught below and return null.
                string path = (string) payloadDict[CopyPathActionPathKey];
                if( payloadDict.ContainsKey( CopyPathActionRestartPointKey ) )
                {
                    restartPath = (string) payloadDict[CopyPathActionRestartPointKey];
                }

                return new CopyPathAction( path, restartPath );
            }
            catch( Exception e )
            {
                Analytics.Client.SendEvent( SystemMigration.Analytics.Event.ForError( SystemMigration.Analytics.ErrorSeverity.Error, e ) );
                Logging.Log( "Failed to deserialize CopyPath action: {0}", e );
                return null;
            }
        }

        private CopyPathAction( string path, string restartPath )
        {
            _sourcePath = path;
            _restartPoint = restartPath;
        }

        /// <inheritdoc />
        public override long SendResultOnStream( IMuxerStream stream )
        {
            IMuxerStream dataStream;
            try
            {
                dataStream = stream.CreatePairedStream();
            }
            catch( Exception e )
            {
                Logging.Log( $"Failed to create paired muxer stream: {e}" );
                // When the paired stream cannot be created, no Accepted is sent. Only a Failed
                // result goes out, and its byte count is returned.
                return SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
            }

            var fileMgr = new FileSystem();
            fileMgr.ErrorEvent += OnFileSystemError;

            try
            {
                SendResultOnStream( stream, CreateResult( Result.Accepted, null ) );
                // Variables are expanded on this machine, so "%USERPROFILE%\Documents" becomes the
                // local user's folder. Names that are not defined are left in the text unchanged.
                var path = Environment.ExpandEnvironmentVariables( _sourcePath );
                var filesToZip = fileMgr.EnumerateFiles( path, new HashSet<string>(), 0u );

                var writer = new ArchiveWriter( dataStream, null );
                writer.SetInitialFile( _restartPoint );

                var written = writer.Write( filesToZip );

                // The final result depends only on Write. The result is Failed when it returned
                // -1, and that -1 is also returned.
                SendResultOnStream( stream, CreateResult( written == -1 ? Result.Failed : Result.Success, null ) );
                return written;
            }
            catch( Exception e )
            {
                SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
                Logging.Log( $"Failed to send archive: {e}" );
                Analytics.Client.SendEvent( SystemMigration.Analytics.Event.ForError( SystemMigration.Analytics.ErrorSeverity.Error, e ) );
            }
            finally
            {
                fileMgr.ErrorEvent -= OnFileSystemError;
                dataStream.Close();
            }

            // This is reached only after an exception, so a failed transfer reports 0 bytes.
            return 0;
        }

        /// <summary>
        /// File-system errors during enumeration or archiving are logged and sent to analytics
        /// here, but they do not stop the transfer or change its result.
        /// </summary>
        private void OnFileSystemError( object sender, FileSystemErrorEventArgs e )
        {
            Logging.Log( $"{nameof( CopyPathAction )}: File system error {e}" );
            Analytics.Client.SendEvent( SystemMigration.Analytics.Event.ForError( SystemMigration.Analytics.ErrorSeverity.Error, e.Exception ) );
        }
    }
}

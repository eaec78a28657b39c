/*
 * Answers a log request. It takes the active log path from Logging, archives that file under the
 * name "pc.log" directly on the request stream, and deletes the file once the write succeeds. It
 * sends no separate Accepted or Success result. Any exception is swallowed and reported as 0
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrasaZa;
using SystemMigration.Core.Archives;

namespace SystemMigration.Core.AutoLoader
{
    /// Handles a "Log" request by UMA
    /// This action will cause SWAP to roll over its logs, and send the previous log
    /// file to UMA
    ///
    /// {
    ///     action = 104,
    ///     payload = {}
    /// }
    public class LogAction : Action
    {
        public static Action FromPayload( object payload )
        {
            return new LogAction();
        }

        private LogAction()
        {
        }

        public override long SendResultOnStream( IMuxerStream stream )
        {
            var activeLogPath = Logging._BorrowLogAndPath();
            // The archive is written to the request stream itself and not to a paired stream.
            var writer = new ArchiveWriter( stream, "root" );

            try
            {
                var file = new FileSystemFile( activeLogPath, "pc.log" );
                var written = writer.Write( new List<Archives.File> { file } );
                if( written == -1 )
                {
                    Logging.Log( "Failed writing log result" );
                }
                else
                {
                    // The file is deleted only after a successful write, so a failed transfer
                    // leaves the log on disk.
                    System.IO.File.Delete( activeLogPath );
                    Logging.Log( "Rolled over log, dumped by client" );
                }

                return written;
            }
            catch( Exception )
            {
            }

            // Exceptions are caught silently, and the file is then left in place.
            return 0;
        }
    }
}

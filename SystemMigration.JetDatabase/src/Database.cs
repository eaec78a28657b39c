/*
 * Attaches and opens one database file read-only on a session supplied by Session, and passes that
 * session and the database handle to each Table it opens. Dispose closes the database handle.
 */
using Microsoft.Isam.Esent.Interop;

namespace SystemMigration.JetDatabase
{
    public class Database : System.IDisposable
    {
        private readonly JET_SESID _sessionId;
        private readonly JET_DBID _dbId;

        internal Database(JET_SESID sessionId, string filePath)
        {
            _sessionId = sessionId;
            // The file must be attached before it is opened. The same path is used for both calls.
            Api.JetAttachDatabase(_sessionId, filePath, AttachDatabaseGrbit.ReadOnly);
            Api.JetOpenDatabase(_sessionId, filePath, null, out _dbId, OpenDatabaseGrbit.ReadOnly);
        }

        public Table<T> OpenTable<T>(string name) where T : class, new()
        {
            return new Table<T>(_sessionId, _dbId, name);
        }

        public void Dispose()
        {
            Api.JetCloseDatabase(_sessionId, _dbId, CloseDatabaseGrbit.None);
        }
    }
}

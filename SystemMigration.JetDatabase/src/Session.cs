/*
 * Creates and starts a private ESENT instance named by a new GUID, and begins one session on it.
 * That session is passed to every Database it opens. Dispose ends the session before it terminates
 * the instance.
 */
using Microsoft.Isam.Esent.Interop;

namespace SystemMigration.JetDatabase
{
    public class Session : System.IDisposable
    {
        private readonly JET_INSTANCE _instance;
        private readonly JET_SESID _sessionId;

        public Session()
        {
            Api.JetCreateInstance(out _instance, System.Guid.NewGuid().ToString());
            Api.JetInit(ref _instance);
            Api.JetBeginSession(_instance, out _sessionId, null, null);
        }

        public Database OpenDatabase(string filePath)
        {
            return new Database(_sessionId, filePath);
        }

        public void Dispose()
        {
            Api.JetEndSession(_sessionId, EndSessionGrbit.None);
            Api.JetTerm(_instance);
        }
    }
}

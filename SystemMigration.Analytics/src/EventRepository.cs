/*
 * Stores analytics events in a SQLite file, one row per field, each row tagged with its event's
 * number, and reads them back as events. AddEvent numbers events from an in-memory counter and
 * writes each event in one transaction. EnumerateEvents regroups the rows into events, and Destroy
 * closes the connection and deletes the file. The connection opens in WAL mode in the constructor
 * and stays open until Destroy or Dispose.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using DrasaZa;

namespace SystemMigration.Analytics
{
    public class EventRepository : IEventRepository, IDisposable {
        /// <summary>
        /// The same names create the table and locate column positions when reading, so changing
        /// one changes the file layout.
        /// </summary>
        public static class Columns {
            // ReSharper disable once InconsistentNaming
            public const string EventId = "eventId";
            public const string Key = "key";

            // ReSharper disable once InconsistentNaming
            public const string Value = "value";
        }

        public const string TableName = "fields";

        private int _currentEventId;
        private readonly SQLiteConnection _connection;

        public string? FileName { get; private set; }

        public EventRepository() : this(GenerateFileName()) { }

        internal EventRepository(string fileName) {
            FileName = fileName;
            
            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder {
                DataSource = fileName,
                JournalMode = SQLiteJournalModeEnum.Wal,
            };
            
            _connection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
            _connection.Open();

            CreateFieldsTable();
        }

        private static string GenerateFileName() {
            return Path.Combine(Path.GetTempPath(), $"MigrationEvents_{DateTime.Now:yyyy-MM-dd_hh-mm-ss}.db");
        }

        private void CreateFieldsTable() {
            using SQLiteCommand command = new(_connection);
            // The value column has no declared type, so each value keeps the storage class of its
            // bound parameter and GetValue returns it in that form.
            command.CommandText = $@"CREATE TABLE IF NOT EXISTS {TableName} (
                {Columns.EventId} INTEGER NOT NULL,
                {Columns.Key} TEXT NOT NULL,
                {Columns.Value} NOT NULL
            );";
            command.ExecuteNonQuery();
        }

        public void AddEvent(Event @event) {
            // The counter starts at 0 for each instance and rises before the writes, so ids begin
            // at 1. If an insert throws, the transaction is disposed without a commit and that id
            // stays unused.
            _currentEventId++;

            using SQLiteTransaction transaction = _connection.BeginTransaction();
            foreach (KeyValuePair<string, object> entry in @event.GetFields()) {
                using SQLiteCommand command = new(_connection);
                command.CommandText = $"INSERT INTO {TableName} ({Columns.EventId}, {Columns.Key}, {Columns.Value}) VALUES ($eventId, $key, $value);";
                command.Parameters.AddWithValue("$eventId", _currentEventId);
                command.Parameters.AddWithValue("$key", entry.Key);
                command.Parameters.AddWithValue("$value", entry.Value);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        public IEnumerable<Event> EnumerateEvents() {
            using SQLiteCommand command = new(_connection);
            command.CommandText = $"SELECT * FROM {TableName};";
            using SQLiteDataReader reader = command.ExecuteReader();
            var columns = reader.GetColumnSchema().Select((column, index) => (column, index))
                .ToDictionary(m => m.column.ColumnName, m => m.index);
            
            int eventIdFieldIndex = columns[Columns.EventId];
            int keyFieldIndex = columns[Columns.Key];
            int valueFieldIndex = columns[Columns.Value];

            // Because ids start at 1, the first row always differs from 0 and creates dict, so
            // dict! below is never null.
            int lastEventId = 0;
            Dictionary<string, object>? dict = null;

            while (reader.Read()) {
                int eventId = reader.GetInt32(eventIdFieldIndex);
                // A row joins the current event only while consecutive rows share its id. An event
                // is emitted at each change of id and once more after the last row.
                if (eventId != lastEventId) {
                    // We just started a new event
                    if (dict != null) {
                        yield return new Event(dict);
                    }

                    // Prepare for the next event
                    lastEventId = eventId;
                    dict = new Dictionary<string, object>();
                }

                string key = reader.GetString(keyFieldIndex);
                object value = reader.GetValue(valueFieldIndex);
                dict![key] = value;
            }

            if (dict != null) {
                yield return new Event(dict);
            }
        }

        public void Destroy()
        {
            try {
                _connection.Close();
                // If Close or Delete throws, the error is only logged and FileName keeps its
                // value.
                File.Delete(FileName!);
                FileName = null;
                Logging.Log("Destroyed event repository");
            }
            catch (Exception exception) {
                Logging.Log($"Failed to destroy event repository: {exception}");
            }
        }

        /// <summary>
        /// Closes the connection but leaves the file on disk, which only Destroy deletes.
        /// </summary>
        public void Dispose() {
            _connection.Dispose();
        }
    }
}

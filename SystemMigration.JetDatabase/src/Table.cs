/*
 * Reads the rows of one ESENT table read-only and turns each row into a new TModel. At
 * construction, each property that carries ColumnAttribute is matched by name to a table column,
 * and the mapped column ids are cached along with a converter for each column. GetRecords walks
 * the table from its first row. GetRecordsForKey narrows the cursor to the entries equal to one
 * key, on an index named by IndexAttribute. Both return lazy sequences that move the table's
 * single cursor, so one sequence should be finished before another is started on the same Table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Isam.Esent.Interop;

namespace SystemMigration.JetDatabase
{
    public partial class Table<TModel> : IDisposable where TModel : class, new()
    {
        private readonly JET_SESID _sessionId;
        private readonly JET_TABLEID _tableId;
        /// <summary>
        /// These column ids are passed to JetEnumerateColumns, so only the mapped columns are
        /// fetched for each row.
        /// </summary>
        private readonly JET_ENUMCOLUMNID[] _mappedColumnIds;
        /// <summary>
        /// Keyed by column id so that each enumerated value reaches the property mapped to its
        /// column.
        /// </summary>
        private readonly IDictionary<JET_COLUMNID, PropertySetter> _propertySetters;

        internal Table(JET_SESID sessionId, JET_DBID dbId, string name)
        {
            _sessionId = sessionId;
            Api.JetOpenTable(_sessionId, dbId, name, null, 0, OpenTableGrbit.ReadOnly, out _tableId);

            // ToArray runs the lazy mapping once, so a column name missing from the table throws
            // here rather than during enumeration.
            var modelToColumnMaps = MapModelPropertiesToColumns().ToArray();
            if (modelToColumnMaps.Length == 0)
            {
                var error = string.Format("Unable to create model map; {0} does not declare any properties decorated with {1}",
                    typeof(TModel), typeof(ColumnAttribute));
                throw new System.Exception(error);
            }

            _mappedColumnIds = modelToColumnMaps
                .Select(m => new JET_ENUMCOLUMNID { columnid = m.ColumnDef.columnid }).ToArray();

            // ToDictionary throws if two properties name the same column, because both would map
            // to one column id.
            _propertySetters = modelToColumnMaps.ToDictionary(
                m => m.ColumnDef.columnid, 
                m => new PropertySetter(m.PropertyInfo, m.ColumnDef));
        }

        public IEnumerable<TModel> GetRecords()
        {
            // This runs at the call rather than on first enumeration, because EnumerateRecords is
            // an iterator. The first TryMoveNext then lands on the first row.
            Api.MoveBeforeFirst(_sessionId, _tableId);
            return EnumerateRecords();
        }

        public IEnumerable<TModel> GetRecordsForKey<TProp>(Expression<Func<TModel, TProp>> indexPropertyExpression, TProp key)
        {
            var indexName = GetIndexName(indexPropertyExpression);
            var keyData = GetKeyData(key);

            // Switches the cursor to the index named on the property, so records come back in that
            // index's order.
            Api.JetSetCurrentIndex(_sessionId, _tableId, indexName);

            Api.MakeKey(_sessionId, _tableId, keyData, MakeKeyGrbit.NewKey);

            // Seeking to the last entry below the key leaves the cursor just before the first
            // match, so the first TryMoveNext in EnumerateRecords lands on that match.
            Api.TrySeek(_sessionId, _tableId, SeekGrbit.SeekLT);

            // FullColumnEndLimit builds a key that sorts after every entry equal to keyData. The
            // inclusive upper limit below therefore keeps all duplicates of the key.
            Api.MakeKey(_sessionId, _tableId, keyData, MakeKeyGrbit.NewKey | MakeKeyGrbit.FullColumnEndLimit);

            // Once the range is set, TryMoveNext returns false past the limit, which ends the
            // enumeration. For example, index values 3, 5, 5 and 7 with key 5 yield the two rows
            // holding 5.
            Api.TrySetIndexRange(_sessionId, _tableId, SetIndexRangeGrbit.RangeUpperLimit | SetIndexRangeGrbit.RangeInclusive);

            return EnumerateRecords();
        }

        private static string GetIndexName<TProp>(Expression<Func<TModel, TProp>> indexExpression)
        {
            // The cast needs a plain member access such as x => x.Name; any other lambda body
            // throws InvalidCastException.
            var info = ((MemberExpression) indexExpression.Body).Member;
            var attribute = info.GetCustomAttribute<IndexAttribute>();
            if(attribute == null)
            {
                var error = string.Format("Property {0} on {1} is not decorated with {2}",
                                          info.Name, info.DeclaringType, typeof(IndexAttribute));
                throw new Exception(error);
            }
            // The index name comes from the attribute, not from the property name.
            return attribute.Name;
        }

        private IEnumerable<TModel> EnumerateRecords()
        {
            // Each step builds a fresh model from the row under the cursor, so the cursor must
            // stay on that row until the model is yielded.
            while (Api.TryMoveNext(_sessionId, _tableId))
            {
                var columns = GetValuesForMappedColumns();
                yield return CreateModelFromColumnValues(columns);
            }
        }

        private IEnumerable<ColumnValue> GetValuesForMappedColumns()
        {
            JET_ENUMCOLUMN[] enumMappedColumns;
            int numMappedColumns;
            // The AllocateBuffer callback supplies the native memory for the column values, which
            // is why each value is released with FreeHGlobal below.
            Api.JetEnumerateColumns(_sessionId, _tableId, _mappedColumnIds.Length, _mappedColumnIds,
                out numMappedColumns, out enumMappedColumns, AllocateBuffer, System.IntPtr.Zero, 0,
                EnumerateColumnsGrbit.None);

            foreach (var columnEnum in enumMappedColumns)
            {
                // Columns with any other status are skipped, so the matching property keeps its
                // default value.
                if (columnEnum.err == JET_wrn.Success)
                {
                    // Only the first value of a column is read; any further values of a
                    // multi-valued column are ignored.
                    var columnData = columnEnum.rgEnumColumnValue[0];
                    var rgbData = new byte[columnData.cbData];
                    // The bytes are copied into managed memory before the native block is freed.
                    Marshal.Copy(columnData.pvData, rgbData, 0, rgbData.Length);
                    Marshal.FreeHGlobal(columnData.pvData);

                    yield return new ColumnValue
                        {
                            Id = columnEnum.columnid,
                            Value = rgbData,
                        };
                }
            }
        }

        /// <summary>
        /// Column values with no registered setter are ignored. Properties that receive no value
        /// keep whatever the parameterless constructor set.
        /// </summary>
        private TModel CreateModelFromColumnValues(IEnumerable<ColumnValue> columns)
        {
            var item = new TModel();
            foreach (var column in columns)
            {
                PropertySetter setter;
                if (_propertySetters.TryGetValue(column.Id, out setter))
                {
                    setter.Set(item, column.Value);
                }
            }
            return item;
        }

        private IEnumerable<PropertyColumnPair> MapModelPropertiesToColumns()
        {
            // Provides a name-to-id lookup for every column of the open table.
            var columnIds = Api.GetColumnDictionary(_sessionId, _tableId);

            // Only public properties are scanned, and those without ColumnAttribute are skipped.
            foreach (var property in typeof(TModel).GetProperties())
            {
                var attribute = property.GetCustomAttribute<ColumnAttribute>();
                if (attribute != null)
                {
                    JET_COLUMNID columnId;
                    if (!columnIds.TryGetValue(attribute.Name, out columnId))
                    {
                        throw new System.Exception("Column with name " + attribute.Name + " not found");
                    }

                    JET_COLUMNDEF columnDef;
                    // The column definition supplies the column type and code page that
                    // PropertySetter uses to pick a converter.
                    Api.JetGetTableColumnInfo(_sessionId, _tableId, columnId, out columnDef);

                    yield return new PropertyColumnPair
                    {
                        PropertyInfo = property,
                        ColumnDef = columnDef
                    };
                }
            }
        }

        /// <summary>
        /// Allocator callback for JetEnumerateColumns: zero memory means a fresh allocation, a
        /// zero size frees the earlier block, otherwise it is a resize of the earlier block.
        /// </summary>
        private static System.IntPtr AllocateBuffer(System.IntPtr context, System.IntPtr memory, uint requestedSize)
        {
            if (memory == System.IntPtr.Zero)
            {
                return Marshal.AllocHGlobal(new System.IntPtr(requestedSize));
            }
            else if (requestedSize == 0)
            {
                Marshal.FreeHGlobal(memory);
                return System.IntPtr.Zero;
            }
            else
            {
                return Marshal.ReAllocHGlobal(memory, new System.IntPtr(requestedSize));
            }
        }

        public void Dispose()
        {
            // Closes the table handle that every cursor move depends on, then drops the cached
            // setters.
            Api.JetCloseTable(_sessionId, _tableId);
            _propertySetters.Clear();
        }

        private class PropertyColumnPair
        {
            public PropertyInfo PropertyInfo { get; set; }
            public JET_COLUMNDEF ColumnDef { get; set; }
        }

        private class ColumnValue
        {
            public JET_COLUMNID Id { get; set; }
            public byte[] Value { get; set; }
        }

        /// <summary>
        /// Pairs one property with a converter chosen once from the column type, so each row costs
        /// only one conversion and one reflective set.
        /// </summary>
        private class PropertySetter
        {
            private readonly PropertyInfo _propertyInfo;
            private readonly System.Func<byte[], object> _converterFunc;

            public PropertySetter(PropertyInfo propertyInfo, JET_COLUMNDEF columnDef)
            {
                _propertyInfo = propertyInfo;
                _converterFunc = GetValueConverterForColumnType(columnDef);
            }

            public void Set(object target, byte[] value)
            {
                var converted = _converterFunc(value);
                // SetValue throws if the converted type does not match the property type, for
                // example a Long column mapped to a string property.
                _propertyInfo.SetValue(target, converted);
            }

            private static System.Func<byte[], object> GetValueConverterForColumnType(JET_COLUMNDEF columnDef)
            {
                // BitConverter reads in the machine's byte order; on a little-endian machine, the
                // Long bytes 2A 00 00 00 give 42.
                switch (columnDef.coltyp)
                {
                    case JET_coltyp.Bit:
                        return bytes => System.BitConverter.ToBoolean(bytes, 0);
                    case JET_coltyp.UnsignedByte:
                        return bytes => bytes[0];
                    case JET_coltyp.Short:
                        return bytes => System.BitConverter.ToInt16(bytes, 0);
                    case JET_coltyp.Long:
                        return bytes => System.BitConverter.ToInt32(bytes, 0);
                    case JET_coltyp.Currency:
                        // Currency comes back as its raw 64-bit integer, unscaled.
                        return bytes => System.BitConverter.ToInt64(bytes, 0);
                    case JET_coltyp.IEEESingle:
                        return bytes => System.BitConverter.ToSingle(bytes, 0);
                    case JET_coltyp.IEEEDouble:
                        return bytes => System.BitConverter.ToDouble(bytes, 0);
                    case JET_coltyp.DateTime:
                        // The stored double is an OLE Automation date: whole days plus a fraction
                        // of a day, so a fraction of .5 means noon.
                        return bytes => System.DateTime.FromOADate(System.BitConverter.ToDouble(bytes, 0));
                    case JET_coltyp.Text:
                    case JET_coltyp.LongText:
                        // Code page 1200 is UTF-16 little-endian; every other code page is read in
                        // its own ANSI code page, such as 1252.
                        var encoding = (int) columnDef.cp == 1200
                                           ? System.Text.Encoding.Unicode
                                           : System.Text.CodePagesEncodingProvider.Instance.GetEncoding((int) columnDef.cp);
                        // The encoding is resolved once per column, when the setter is built, and
                        // reused for every row.
                        return bytes => encoding.GetString(bytes, 0, bytes.Length);
                    default:
                        // Any other column type passes its raw bytes through, so the mapped
                        // property must be a byte array.
                        return bytes => bytes;
                }
            }
        }
    }
}

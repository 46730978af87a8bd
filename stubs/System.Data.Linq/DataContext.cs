// Stand-in for the phone's LINQ to SQL DataContext over SQL Server Compact, which cannot be had on
// Linux. The connection string "Data Source=isostore:<path>; ..." names a file in the app's
// isolated storage; it holds every table as JSON: table name -> rows of [Column] values. Queries
// read the stored rows; one context gives one object per primary key; EntitySet/EntityRef of
// materialized entities load through the association's ThisKey/OtherKey; SubmitChanges applies
// inserts (InsertOnSubmit and new entities reachable through EntitySets), changed columns and
// deletes by primary key, all or nothing, under one process-wide lock. A deleted entity still held
// in an EntitySet is not inserted again.
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Data.Linq
{
    public class DataContext : IDisposable
    {
        private static readonly object FileLock = new object();
        private readonly string _path;
        private readonly Dictionary<Type, object> _tables = new Dictionary<Type, object>();
        private readonly Dictionary<string, object> _identity = new Dictionary<string, object>();
        private readonly Dictionary<object, JObject> _originals = new Dictionary<object, JObject>(ReferenceComparer.Instance);
        private readonly List<object> _inserts = new List<object>();
        private readonly List<object> _deletes = new List<object>();
        private readonly HashSet<object> _gone = new HashSet<object>(ReferenceComparer.Instance);
        private bool _disposed;

        public DataContext(string connection)
        {
            const string prefix = "Data Source=";
            var source = connection.Split(';').Select(p => p.Trim())
                .First(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Substring(prefix.Length).Trim();
            if (source.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase))
                source = source.Substring("isostore:".Length);
            _path = source.TrimStart('/', '\\');
        }

        public Table<TEntity> GetTable<TEntity>() where TEntity : class
        {
            CheckDisposed();
            object table;
            if (!_tables.TryGetValue(typeof(TEntity), out table))
            {
                table = new Table<TEntity>(this);
                _tables[typeof(TEntity)] = table;
            }
            return (Table<TEntity>)table;
        }

        public void CreateDatabase()
        {
            CheckDisposed();
            lock (FileLock)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists(_path))
                        throw new IOException("The database file already exists: " + _path);
                }
                var db = new JObject();
                foreach (var property in GetType().GetProperties())
                {
                    var type = property.PropertyType;
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Table<>))
                        db[MetaType.Get(type.GetGenericArguments()[0]).TableName] = new JArray();
                }
                WriteDatabase(db);
            }
        }

        public void SubmitChanges()
        {
            CheckDisposed();
            var inserts = new List<object>(_inserts);
            foreach (var entity in _identity.Values.Concat(_inserts).ToList())
                CollectNew(entity, inserts);
            inserts.RemoveAll(e => _deletes.Contains(e, ReferenceComparer.Instance));
            var deletes = _deletes.Where(e => _originals.ContainsKey(e)).ToList();

            lock (FileLock)
            {
                var db = ReadDatabase();
                foreach (var entity in inserts)
                {
                    var meta = MetaType.Get(entity.GetType());
                    var rows = meta.Rows(db);
                    var key = meta.KeyOf(entity);
                    if (rows.Any(r => meta.KeyOf((JObject)r) == key))
                        throw new InvalidOperationException("Cannot insert a duplicate key in table " + meta.TableName + ": " + key);
                    rows.Add(meta.ToRow(entity));
                }
                foreach (var pair in _originals)
                {
                    if (deletes.Contains(pair.Key, ReferenceComparer.Instance)) continue;
                    var meta = MetaType.Get(pair.Key.GetType());
                    var current = meta.ToRow(pair.Key);
                    var originalKey = meta.KeyOf(pair.Value);
                    if (meta.KeyOf(current) != originalKey)
                        throw new InvalidOperationException("The primary key of a " + meta.TableName + " cannot be changed.");
                    var row = meta.Rows(db).Cast<JObject>().FirstOrDefault(r => meta.KeyOf(r) == originalKey);
                    // LINQ to SQL reports a stored row that is gone at submit time as a change
                    // conflict (ChangeConflictException), for updates and deletes alike. This stub
                    // instead skips the update here and, at the delete loop, drops the delete
                    // without error.
                    if (row == null) continue;
                    foreach (var column in current.Properties())
                    {
                        if (!JToken.DeepEquals(column.Value, pair.Value[column.Name]))
                            row[column.Name] = column.Value.DeepClone();
                    }
                }
                foreach (var entity in deletes)
                {
                    var meta = MetaType.Get(entity.GetType());
                    var key = meta.KeyOf(_originals[entity]);
                    var row = meta.Rows(db).Cast<JObject>().FirstOrDefault(r => meta.KeyOf(r) == key);
                    if (row != null) row.Remove();
                }
                WriteDatabase(db);
            }

            foreach (var entity in deletes)
            {
                var meta = MetaType.Get(entity.GetType());
                _identity.Remove(meta.IdentityOf(meta.KeyOf(_originals[entity])));
                _originals.Remove(entity);
                _gone.Add(entity);
            }
            foreach (var entity in inserts)
            {
                var meta = MetaType.Get(entity.GetType());
                _identity[meta.IdentityOf(meta.KeyOf(entity))] = entity;
            }
            foreach (var entity in _originals.Keys.Concat(inserts).ToList())
                _originals[entity] = MetaType.Get(entity.GetType()).ToRow(entity);
            _inserts.Clear();
            _deletes.Clear();
        }

        public void Dispose()
        {
            _disposed = true;
            _identity.Clear();
            _originals.Clear();
            _inserts.Clear();
            _deletes.Clear();
            _gone.Clear();
        }

        internal void QueueInsert(object entity)
        {
            CheckDisposed();
            _gone.Remove(entity);
            if (!_inserts.Contains(entity, ReferenceComparer.Instance)) _inserts.Add(entity);
        }

        internal void QueueDelete(object entity)
        {
            CheckDisposed();
            if (_inserts.Remove(entity)) return;
            if (!_deletes.Contains(entity, ReferenceComparer.Instance)) _deletes.Add(entity);
        }

        // Reads the stored rows of a table as this context's objects, one per primary key.
        internal List<TEntity> Materialize<TEntity>() where TEntity : class
        {
            CheckDisposed();
            var meta = MetaType.Get(typeof(TEntity));
            JArray rows;
            lock (FileLock)
            {
                rows = meta.Rows(ReadDatabase());
            }
            var result = new List<TEntity>();
            foreach (JObject row in rows)
            {
                var identity = meta.IdentityOf(meta.KeyOf(row));
                object entity;
                if (!_identity.TryGetValue(identity, out entity))
                {
                    entity = meta.FromRow(row);
                    _identity[identity] = entity;
                    _originals[entity] = (JObject)row.DeepClone();
                    meta.AttachLoaders(this, entity);
                }
                result.Add((TEntity)entity);
            }
            return result;
        }

        private void CollectNew(object entity, List<object> inserts)
        {
            foreach (var child in MetaType.Get(entity.GetType()).HeldChildren(entity))
            {
                if (_originals.ContainsKey(child) || _gone.Contains(child) || inserts.Contains(child, ReferenceComparer.Instance)) continue;
                inserts.Add(child);
                CollectNew(child, inserts);
            }
        }

        private JObject ReadDatabase()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(_path))
                    throw new IOException("The database file does not exist: " + _path);
                using (var reader = new StreamReader(store.OpenFile(_path, FileMode.Open, FileAccess.Read)))
                {
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
        }

        private void WriteDatabase(JObject db)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new StreamWriter(store.OpenFile(_path, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(db.ToString(Formatting.None));
            }
        }

        private void CheckDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }
    }

    // The mapping of one entity class, read from its [Table], [Column] and [Association] attributes.
    internal sealed class MetaType
    {
        private static readonly Dictionary<Type, MetaType> Cache = new Dictionary<Type, MetaType>();
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly Type _type;
        private readonly List<KeyValuePair<string, FieldInfo>> _columns = new List<KeyValuePair<string, FieldInfo>>();
        private readonly List<KeyValuePair<AssociationAttribute, FieldInfo>> _associations = new List<KeyValuePair<AssociationAttribute, FieldInfo>>();
        private string _keyColumn;
        private FieldInfo _keyField;

        public string TableName { get; private set; }

        public static MetaType Get(Type type)
        {
            lock (Cache)
            {
                MetaType meta;
                if (!Cache.TryGetValue(type, out meta))
                {
                    meta = new MetaType(type);
                    Cache[type] = meta;
                }
                return meta;
            }
        }

        private MetaType(Type type)
        {
            _type = type;
            var table = type.GetCustomAttribute<TableAttribute>();
            TableName = table == null || string.IsNullOrEmpty(table.Name) ? type.Name : table.Name;
            foreach (var property in type.GetProperties(Members))
            {
                var column = property.GetCustomAttribute<ColumnAttribute>();
                if (column != null)
                {
                    _columns.Add(new KeyValuePair<string, FieldInfo>(property.Name, StorageOf(column.Storage, property.Name)));
                    // Only the first [Column(IsPrimaryKey = true)] becomes the key in this stub,
                    // so composite keys are not supported, unlike LINQ to SQL, which keys an
                    // entity on all of its primary key columns.
                    if (column.IsPrimaryKey && _keyColumn == null)
                    {
                        _keyColumn = property.Name;
                        _keyField = _columns[_columns.Count - 1].Value;
                    }
                }
                var association = property.GetCustomAttribute<AssociationAttribute>();
                if (association != null)
                    _associations.Add(new KeyValuePair<AssociationAttribute, FieldInfo>(association, StorageOf(association.Storage, property.Name)));
            }
            if (_keyColumn == null)
                throw new InvalidOperationException(type.Name + " has no primary key column.");
        }

        private FieldInfo StorageOf(string storage, string property)
        {
            // With no Storage given, this stub requires a field named "_" plus the property name
            // and throws without one, while LINQ to SQL then reads and writes through the property
            // itself.
            var field = _type.GetField(storage ?? "_" + property, Members);
            if (field == null)
                throw new InvalidOperationException(_type.Name + "." + property + " has no storage field.");
            return field;
        }

        public JArray Rows(JObject db)
        {
            var rows = db[TableName] as JArray;
            if (rows == null)
            {
                rows = new JArray();
                db[TableName] = rows;
            }
            return rows;
        }

        public string KeyOf(JObject row)
        {
            return (string)row[_keyColumn];
        }

        public string KeyOf(object entity)
        {
            // Keys are cast to string, so only string key fields work in this stub, unlike LINQ to
            // SQL, which also maps keys of other types such as int.
            return (string)_keyField.GetValue(entity);
        }

        public string IdentityOf(string key)
        {
            return _type.FullName + "|" + key;
        }

        public JObject ToRow(object entity)
        {
            var row = new JObject();
            foreach (var column in _columns)
            {
                var value = column.Value.GetValue(entity);
                row[column.Key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            return row;
        }

        public object FromRow(JObject row)
        {
            var entity = Activator.CreateInstance(_type);
            foreach (var column in _columns)
            {
                var token = row[column.Key];
                if (token != null)
                    column.Value.SetValue(entity, token.Type == JTokenType.Null ? null : token.ToObject(column.Value.FieldType));
            }
            return entity;
        }

        public IEnumerable<object> HeldChildren(object entity)
        {
            foreach (var association in _associations)
            {
                var set = association.Value.GetValue(entity);
                if (set == null || !association.Value.FieldType.IsGenericType ||
                    association.Value.FieldType.GetGenericTypeDefinition() != typeof(EntitySet<>)) continue;
                var held = (System.Collections.IEnumerable)association.Value.FieldType
                    .GetProperty("HeldItems", Members).GetValue(set);
                foreach (var child in held)
                    yield return child;
            }
        }

        public void AttachLoaders(DataContext context, object entity)
        {
            foreach (var association in _associations)
            {
                var fieldType = association.Value.FieldType;
                var other = fieldType.GetGenericArguments()[0];
                var thisKey = _type.GetProperty(association.Key.ThisKey, Members);
                var otherKey = other.GetProperty(association.Key.OtherKey, Members);
                var method = typeof(MetaType).GetMethod(
                    fieldType.GetGenericTypeDefinition() == typeof(EntitySet<>) ? "AttachSetLoader" : "AttachRefLoader",
                    BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(other);
                method.Invoke(null, new object[] { context, entity, association.Value, thisKey, otherKey });
            }
        }

        private static IEnumerable<TOther> Related<TOther>(DataContext context, object entity, PropertyInfo thisKey, PropertyInfo otherKey)
            where TOther : class
        {
            var key = thisKey.GetValue(entity);
            return context.Materialize<TOther>().Where(o => Equals(otherKey.GetValue(o), key));
        }

        private static void AttachSetLoader<TOther>(DataContext context, object entity, FieldInfo field, PropertyInfo thisKey, PropertyInfo otherKey)
            where TOther : class
        {
            var set = (EntitySet<TOther>)field.GetValue(entity);
            set.SetLoader(() => Related<TOther>(context, entity, thisKey, otherKey).ToList());
        }

        private static void AttachRefLoader<TOther>(DataContext context, object entity, FieldInfo field, PropertyInfo thisKey, PropertyInfo otherKey)
            where TOther : class
        {
            field.SetValue(entity, new EntityRef<TOther>(() => Related<TOther>(context, entity, thisKey, otherKey).FirstOrDefault()));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DraleRel.utils;

namespace DraleRel
{
    /// <summary>
    /// One table: its rows are kept in memory as DataContract XML with their index values. The file
    /// (read on first use) holds the header, its own length (long), the row count (int), then each
    /// row's length (int) and bytes.
    /// </summary>
    internal class DbTable<T> where T : DBEntity
    {
        private const string k_header = "DraleRel.db table 1";
        internal readonly DbInstance db;
        private readonly List<string> indexes;
        private readonly string file;
        private readonly DataContractSerializer serializer = new DataContractSerializer(typeof(T));
        private Dictionary<object, DbRow> rows;

        internal DbTable(DbInstance db, List<string> indexes, string file)
        {
            this.db = db;
            this.indexes = indexes;
            this.file = file;
        }

        /// <summary>
        /// The rows by primary key; callers hold the lock.
        /// </summary>
        internal Dictionary<object, DbRow> Rows
        {
            get
            {
                if (rows == null)
                {
                    var read = new Dictionary<object, DbRow>();
                    if (File.Exists(file))
                    {
                        var reader = Open(out _);
                        for (int n = reader.ReadInt32(); n > 0; n--)
                        {
                            byte[] data = reader.ReadBytes(reader.ReadInt32());
                            Add(read, (T)serializer.ReadObject(new MemoryStream(data)), data);
                        }
                    }
                    rows = read;
                }
                return rows;
            }
        }

        public void Save(T item)
        {
            db.Write(() =>
            {
                var stream = new MemoryStream();
                serializer.WriteObject(stream, item);
                Add(Rows, item, stream.ToArray());
            }, Persist);
        }

        public Task SaveAsync(T item) => db.Run(() => { Save(item); return true; });

        public T LoadByKey<K>(K key) => db.Locked(() => Rows.TryGetValue(DbRow.Key(key), out DbRow row) ? Load(row) : default(T));

        public Task<T> LoadByKeyAsync<K>(K key) => db.Run(() => LoadByKey(key));

        public List<T> LoadAll() => db.Locked(() => Rows.Values.Select(Load).ToList());

        public Task<List<T>> LoadAllAsync() => db.Run(LoadAll);

        public void DeleteByKey<K>(K key) => db.Write(() => Rows.Remove(DbRow.Key(key)), Persist);

        public Task DeleteByKeyAsync<K>(K key) => db.Run(() => { DeleteByKey(key); return true; });

        public int Count() => db.Locked(() => Rows.Count);

        /// <summary>
        /// Rewrites the file.
        /// </summary>
        public void Compact() => db.Write(() => { }, Persist);

        public void Purge() => db.Write(() => rows = new Dictionary<object, DbRow>(), Persist);

        /// <summary>
        /// Throws when there is a file and it is not a table file.
        /// </summary>
        public void CheckHeader() => GetInfo();

        /// <summary>
        /// DataSize is the file's length, EffectiveDataSize the length it was written with.
        /// </summary>
        public TableInfo GetInfo()
        {
            if (!File.Exists(file))
            {
                return new TableInfo();
            }
            var reader = Open(out long length);
            return new TableInfo { DataSize = reader.BaseStream.Length, EffectiveDataSize = length };
        }

        public IndexQuery<T, K> IndexQuery<K>(string name) => new IndexQuery<T, K>(this, Slot(name));

        public IndexQuery<T, K1, K2> IndexQuery<K1, K2>(string name) => new IndexQuery<T, K1, K2>(this, Slot(name));

        /// <summary>
        /// The rows whose (first) value of the index equals key.
        /// </summary>
        public IndexQuery<T, K> IndexQueryByKey<K>(string name, K key) => IndexQuery<K>(name).GreaterThan(key, true).LessThan(key, true);

        internal T Load(DbRow row) => (T)serializer.ReadObject(new MemoryStream(row.Data));

        private int Slot(string name)
        {
            int slot = indexes.IndexOf(name);
            return slot >= 0 ? slot : throw new ArgumentException("No index " + name, "name");
        }

        // Only the map's indexes are asked for (AdSession.GetIndex throws).
        private void Add(Dictionary<object, DbRow> to, T item, byte[] data)
        {
            to[item.GetPrimaryKey()] = new DbRow { Data = data, Index = indexes.Select(item.GetIndex).ToArray() };
        }

        private BinaryReader Open(out long length)
        {
            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(file)));
            if (reader.ReadString() != k_header)
            {
                throw new InvalidDataException("Not a table file: " + file);
            }
            length = reader.ReadInt64();
            return reader;
        }

        private void Persist()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(k_header);
            long at = stream.Position;
            writer.Write(0L);
            writer.Write(Rows.Count);
            foreach (DbRow row in Rows.Values)
            {
                writer.Write(row.Data.Length);
                writer.Write(row.Data);
            }
            stream.Position = at;
            writer.Write(stream.Length);
            // A crash leaves the old file or the new one.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file + ".tmp", stream.ToArray());
            File.Move(file + ".tmp", file, true);
        }
    }

    internal class TableInfo
    {
        public long DataSize { get; set; }
        public long EffectiveDataSize { get; set; }
    }

    /// <summary>
    /// A stored row: its XML and its values of each index of the map, in the map's order.
    /// </summary>
    internal class DbRow
    {
        public byte[] Data;
        public object[][] Index;

        // Keys are compared in the primitive form the entities give.
        public static object Key(object value) => value == null ? null : MiscUtils.ToPrimitiveType(value);

        /// <summary>
        /// Compares on as many places as bound has: strings by ordinal, the rest as numbers.
        /// </summary>
        public static int Compare(object[] values, object[] bound)
        {
            for (int i = 0; i < bound.Length; i++)
            {
                object a = values[i], b = bound[i];
                int c = a is string || b is string ? string.CompareOrdinal(a as string, b as string) : Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
                if (c != 0)
                {
                    return c;
                }
            }
            return 0;
        }
    }
}

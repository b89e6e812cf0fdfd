/*
 * Runs range queries over one index slot of a DbTable: the typed subclasses set each side's bound
 * through Bound, and each result call runs Find under the database lock, which keeps the rows
 * inside the bounds, sorts them by DbRow.Compare, applies Take and projects them. The builder
 * methods return the same instance, so bounds and the limit build up before the query runs; the
 * async forms go through DbInstance.Run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraleRel
{
    /// <summary>
    /// A range over one index of a table, in ascending index order (a composite index orders by its
    /// first value, then its second).
    /// </summary>
    internal class DbQuery<T> where T : DBEntity
    {
        private readonly DbTable<T> table;
        private readonly int slot;
        private object[] low, high;
        private bool lowEqual, highEqual;
        /// <summary>
        /// int.MaxValue means no limit; Take(0) yields no rows.
        /// </summary>
        private int take = int.MaxValue;

        internal DbQuery(DbTable<T> table, int slot)
        {
            this.table = table;
            this.slot = slot;
        }

        public DbQuery<T> Take(int count)
        {
            take = count;
            return this;
        }

        public int Count() => Find(row => row).Count;

        public Task<int> CountAsync() => table.db.Run(Count);

        public List<T> ToList() => Find(row => table.Load(row.Value));

        public Task<List<T>> ToListAsync() => table.db.Run(ToList);

        /// <summary>
        /// The primary keys of the rows.
        /// </summary>
        public List<K> ToIdList<K>() => Find(row => (K)row.Key);

        /// <summary>
        /// Keys go through DbRow.Key so they compare in the same form as the stored index values; a
        /// second call for the same side replaces the first. A bound with fewer values than the
        /// index compares only that prefix, so bound [5] counts as equal to index values [5, "b"].
        /// </summary>
        protected void Bound(bool upper, bool orEqual, params object[] key)
        {
            var values = key.Select(DbRow.Key).ToArray();
            if (upper)
            {
                (high, highEqual) = (values, orEqual);
            }
            else
            {
                (low, lowEqual) = (values, orEqual);
            }
        }

        private List<R> Find<R>(System.Func<KeyValuePair<object, DbRow>, R> select) => table.db.Locked(() => table.Rows
            .Where(row => Within(row.Value.Index[slot]))
            .OrderBy(row => row.Value.Index[slot], Comparer<object[]>.Create(DbRow.Compare))
            .Take(take)
            .Select(select)
            .ToList());

        private bool Within(object[] values)
        {
            int c;
            // Example: GreaterThan(3, false).LessThan(7, true) on a one-value index gives c == 0
            // for 3, which is left out, and c == 0 for 7, which is kept, so the values 4 to 7
            // remain.
            return (low == null || (c = DbRow.Compare(values, low)) > 0 || (c == 0 && lowEqual))
                && (high == null || (c = DbRow.Compare(values, high)) < 0 || (c == 0 && highEqual));
        }
    }

    internal class IndexQuery<T, K> : DbQuery<T> where T : DBEntity
    {
        internal IndexQuery(DbTable<T> table, int slot) : base(table, slot)
        {
        }

        public IndexQuery<T, K> GreaterThan(K key, bool orEqual)
        {
            Bound(false, orEqual, key);
            return this;
        }

        public IndexQuery<T, K> LessThan(K key, bool orEqual)
        {
            Bound(true, orEqual, key);
            return this;
        }
    }

    internal class IndexQuery<T, K1, K2> : DbQuery<T> where T : DBEntity
    {
        internal IndexQuery(DbTable<T> table, int slot) : base(table, slot)
        {
        }

        public IndexQuery<T, K1, K2> GreaterThan(K1 key1, K2 key2, bool orEqual)
        {
            Bound(false, orEqual, key1, key2);
            return this;
        }

        public IndexQuery<T, K1, K2> LessThan(K1 key1, K2 key2, bool orEqual)
        {
            Bound(true, orEqual, key1, key2);
            return this;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace DraleRel
{
    /// <summary>
    /// The embedded database: home/Lex.db/name holds one file per table. Every access takes one
    /// reentrant lock; the tables a write scope changed are written out when the outermost scope
    /// ends (a change outside any scope is written out at once).
    /// </summary>
    internal class DbInstance : IDisposable
    {
        internal readonly object sync = new object();
        private readonly string folder;
        private readonly Dictionary<Type, TypeMap> maps = new Dictionary<Type, TypeMap>();
        private readonly Dictionary<string, object> tables = new Dictionary<string, object>();
        private readonly HashSet<Action> dirty = new HashSet<Action>();
        private int writeDepth;
        private bool disposed;

        public DbInstance(string name, StorageFolder home)
        {
            folder = Path.Combine(home.Path, "Lex.db", name);
        }

        public DbMap<T> Map<T>() where T : DBEntity
        {
            var map = new DbMap<T>();
            maps[typeof(T)] = map;
            return map;
        }

        public void Initialize() => Directory.CreateDirectory(folder);

        // One table per type and tag, shared by its callers.
        public DbTable<T> Table<T>(string tag) where T : DBEntity
        {
            lock (sync)
            {
                string file = Path.Combine(folder, typeof(T).Name + (string.IsNullOrEmpty(tag) ? "" : "." + tag));
                if (!tables.TryGetValue(file, out object table))
                {
                    tables[file] = table = new DbTable<T>(this, maps[typeof(T)].Indexes, file);
                }
                return (DbTable<T>)table;
            }
        }

        public void BulkRead(Action work) => Locked(() => { work(); return true; });

        public void BulkWrite(Action work) => Write(work, null);

        public Task BulkReadAsync(Action work) => Run(() => { BulkRead(work); return true; });

        /// <summary>
        /// For async work: the part before its first pending await runs in the read scope (a lock
        /// is not held across awaits); the task ends when all the work has.
        /// </summary>
        public async Task BulkReadAsync(Func<Task> work)
        {
            Task rest = null;
            await BulkReadAsync(() => { rest = work(); });
            await rest;
        }

        public Task BulkWriteAsync(Action work) => Run(() => { BulkWrite(work); return true; });

        public void Flush()
        {
            lock (sync)
            {
                foreach (var persist in dirty.ToList())
                {
                    dirty.Remove(persist);
                    persist();
                }
            }
        }

        /// <summary>
        /// Writes out what is pending; the instance is closed after that.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                Flush();
                disposed = true;
            }
        }

        private void CheckOpen()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(folder);
            }
        }

        // persist writes out the changed table.
        internal void Write(Action change, Action persist)
        {
            lock (sync)
            {
                CheckOpen();
                writeDepth++;
                try
                {
                    if (persist != null)
                    {
                        dirty.Add(persist);
                    }
                    change();
                }
                finally
                {
                    if (--writeDepth == 0)
                    {
                        Flush();
                    }
                }
            }
        }

        internal R Locked<R>(Func<R> work)
        {
            lock (sync)
            {
                CheckOpen();
                return work();
            }
        }

        /// <summary>
        /// Async work runs on the thread pool, but in place on a thread inside a scope: a pool
        /// thread would wait for the lock this thread holds.
        /// </summary>
        internal Task<R> Run<R>(Func<R> work)
        {
            if (!Monitor.IsEntered(sync))
            {
                return Task.Run(work);
            }
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                return Task.FromException<R>(e);
            }
        }
    }

    /// <summary>
    /// The index names of one entity type. Keys and index values come from DBEntity.GetPrimaryKey
    /// and GetIndex; the member lambdas only name them.
    /// </summary>
    internal class DbMap<T> : TypeMap where T : DBEntity
    {
        public List<string> Indexes { get; } = new List<string>();

        public DbMap<T> Automap<K>(Func<T, K> key) => this;

        public DbMap<T> WithIndex<K>(string name, Func<T, K> member)
        {
            Indexes.Add(name);
            return this;
        }

        public DbMap<T> WithIndex<K1, K2>(string name, Func<T, K1> member1, Func<T, K2> member2) => WithIndex(name, member1);
    }
}

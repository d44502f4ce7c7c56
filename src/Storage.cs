/*
 * Storage<T> keeps one in-memory T loaded from a JSON file in the host's data storage directory
 * and writes the whole object back on each Save. ListStorage<T> wraps a Storage<List<T>> and finds
 * items by IStorageItem.orderId. When a save names an order, ListStorage also pushes that item's
 * JSON to every other terminal through the external operation "Sync" on a background task.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.PiggyPlugin
{
    public class Storage<T> where T : class, new()
    {
        private string filename;
        private T data;
        private object lock_obj = new object();

        /// <summary>
        /// A missing file, unreadable JSON or a literal null all leave a new T. The parse error is
        /// only logged, and the immediate Save then overwrites the file with that fresh object.
        /// </summary>
        public Storage(string filename)
        {
            this.filename = filename;
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                try
                {
                    data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                if (data == null)
                {
                    data = new T();
                }
            }
            Save();
        }

        public void Save()
        {
            // The lock serialises concurrent writes only. GetData hands out the live object
            // without locking, so callers mutate it directly and must call Save to persist.
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }
    }

    /// <summary>
    /// What ListStorage keys its items on.
    /// </summary>
    public interface IStorageItem
    {
        Guid orderId { get; }
    }

    public class ListStorage<T> where T : IStorageItem
    {
        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item, bool sync = true)
        {
            storage.GetData().Add(item);
            // Passing false stores and saves the item without pushing it to other terminals.
            Save(sync ? item.orderId : (Guid?)null);
        }

        public void RemoveData(Guid OrderId)
        {
            // Removes every entry with that id and saves, but does not sync the removal.
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        internal T GetData(Guid OrderId)
        {
            // AddData allows duplicate ids, and LastOrDefault makes the most recently added entry
            // win.
            return storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        public void Sync(Guid orderId)
        {
            // Runs on a background task, so the caller does not wait; the item is looked up when
            // the task runs, not when Sync is called.
            Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();
                var item = GetData(orderId);
                if (item == null)
                {
                    return;
                }

                // If there is no host terminal, every Id is compared with null and no terminal is
                // skipped.
                foreach (ITerminal terminal in terminals.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
                {
                    try
                    {
                        PluginContext.Operations.CallExternalOperation<string, string>(21016318, "Resto.Front.Api.PiggyPlugin", "Sync", JsonConvert.SerializeObject(item), terminal);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        public void Save(Guid? orderId = null)
        {
            storage.Save();
            if (orderId.HasValue)
            {
                Sync(orderId.Value);
            }
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}

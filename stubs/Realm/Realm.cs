// Stand-in for the Realm package: Realm, RealmConfiguration and CollectionExtensions. A realm holds
// its objects in memory and keeps them in a JSON file of its own format (see RealmFile.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Realms
{
    public class RealmConfiguration
    {
        public RealmConfiguration(string path)
        {
            DatabasePath = path;
        }

        internal string DatabasePath { get; }

        /// <summary>
        /// Written to the file; opening a file written with another version fails.
        /// </summary>
        public ulong SchemaVersion { get; set; }
    }

    public sealed class Realm : IDisposable
    {
        private readonly RealmConfiguration config;
        private readonly List<RealmObjectBase> objects;

        /// <summary>
        /// The file's text as last read or written.
        /// </summary>
        private string text;

        private Realm(RealmConfiguration config)
        {
            this.config = config;
            text = File.Exists(config.DatabasePath) ? RealmFile.Read(config.DatabasePath) : null;
            objects = text == null ? new List<RealmObjectBase>() : RealmFile.Parse(config.DatabasePath, text, config.SchemaVersion);
            foreach (var obj in objects)
                obj.Realm = this;
        }

        /// <summary>
        /// Opens the file at the configured path with every object in it, or an empty realm when
        /// there is no file yet.
        /// </summary>
        public static Task<Realm> GetInstanceAsync(RealmConfiguration config)
        {
            return Task.Run(() => new Realm(config));
        }

        /// <summary>
        /// The objects of type T in this realm; the query reflects later adds.
        /// </summary>
        public IQueryable<T> All<T>() where T : RealmObjectBase
        {
            return objects.AsQueryable().OfType<T>();
        }

        /// <summary>
        /// Adds the object and every object it links to. An object whose primary key is already
        /// taken by another object of its type replaces that object when update is true, and
        /// throws otherwise.
        /// </summary>
        public T Add<T>(T obj, bool update) where T : RealmObjectBase
        {
            var pending = new Queue<RealmObjectBase>();
            pending.Enqueue(obj);
            while (pending.Count > 0)
            {
                var item = pending.Dequeue();
                if (item.Realm == this)
                    continue;

                var index = objects.FindIndex(o => o.SameKey(item));
                if (index < 0)
                {
                    objects.Add(item);
                }
                else if (update)
                {
                    objects[index].Realm = null;
                    objects[index] = item;
                }
                else
                {
                    throw new InvalidOperationException($"A {item.GetType().Name} with the same primary key already exists.");
                }
                item.Realm = this;

                foreach (var link in item.Links())
                    pending.Enqueue(link);
            }
            return obj;
        }

        /// <summary>
        /// Writes every object to the file, including objects linked after they were added; a link
        /// to an object whose primary key is taken is stored as a link to the object holding it. A
        /// file whose contents would not change is not written, so a realm that was only read
        /// leaves its file alone.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < objects.Count; i++)
            {
                foreach (var link in objects[i].Links().Where(l => l.Realm != this && !objects.Any(o => o.SameKey(l))))
                {
                    link.Realm = this;
                    objects.Add(link);
                }
            }
            var newText = RealmFile.Format(config.SchemaVersion, objects);
            if (newText != text)
            {
                RealmFile.Write(config.DatabasePath, newText);
                text = newText;
            }
        }
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// Copies the items of an unmanaged list into the object's list; a null source copies nothing.
        /// </summary>
        public static void PopulateCollection<T>(IList<T> source, IList<T> target, bool update, bool skipDefaults)
        {
            if (source == null)
                return;
            foreach (var item in source)
                target.Add(item);
        }
    }
}

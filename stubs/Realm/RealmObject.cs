// Stand-in for the Realm package: the object base classes. Objects stay plain unmanaged objects, so
// the woven property code always takes its backing-field path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Realms
{
    public abstract class RealmObjectBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Always false: this stand-in keeps every object unmanaged, even after it is added to a realm.
        /// </summary>
        public bool IsManaged => false;

        /// <summary>
        /// The realm the object was added to or loaded from, or null.
        /// </summary>
        public Realm Realm { get; internal set; }

        protected RealmValue GetValue(string propertyName)
        {
            throw NotManaged(propertyName);
        }

        protected void SetValue(string propertyName, RealmValue val)
        {
            throw NotManaged(propertyName);
        }

        protected void SetValueUnique(string propertyName, RealmValue val)
        {
            throw NotManaged(propertyName);
        }

        /// <summary>
        /// An unmanaged object gets a new, empty list, which the caller keeps in its field.
        /// </summary>
        protected IList<T> GetListValue<T>(string propertyName)
        {
            return new List<T>();
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private InvalidOperationException NotManaged(string propertyName)
        {
            return new InvalidOperationException($"'{propertyName}' is stored in the database only for managed objects, and this stand-in has none.");
        }

        /// <summary>
        /// The element type of an IList&lt;T&gt; property type, or null.
        /// </summary>
        internal static Type ListItemType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>) ? type.GetGenericArguments()[0] : null;
        }

        internal static bool IsLink(Type type)
        {
            return type != null && typeof(RealmObjectBase).IsAssignableFrom(type);
        }

        /// <summary>
        /// The objects this one links to, through object properties and lists of objects.
        /// </summary>
        internal IEnumerable<RealmObjectBase> Links()
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (IsLink(property.PropertyType))
                {
                    if (property.GetValue(this) is RealmObjectBase link)
                        yield return link;
                }
                else if (IsLink(ListItemType(property.PropertyType)) && property.GetValue(this) is IEnumerable list)
                {
                    foreach (var item in list.OfType<RealmObjectBase>())
                        yield return item;
                }
            }
        }

        /// <summary>
        /// True when the other object is of the same type and has the same [PrimaryKey] value; an
        /// object whose type has no primary key matches no other object.
        /// </summary>
        internal bool SameKey(RealmObjectBase other)
        {
            if (other.GetType() != GetType())
                return false;
            var key = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.IsDefined(typeof(PrimaryKeyAttribute), true));
            return key != null && Equals(key.GetValue(this), key.GetValue(other));
        }
    }

    public abstract class RealmObject : RealmObjectBase
    {
        /// <summary>
        /// Fills the backing field of each get-only IList&lt;T&gt; auto-property with a new list, as the
        /// weaver would, so the list can be added to and the file loader can fill it.
        /// </summary>
        protected RealmObject()
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var itemType = ListItemType(property.PropertyType);
                if (property.CanWrite || itemType == null)
                    continue;
                var field = property.DeclaringType.GetField($"<{property.Name}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null && field.GetValue(this) == null)
                    field.SetValue(this, Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType)));
            }
        }
    }
}

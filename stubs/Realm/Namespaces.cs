// Stand-in for the Realm package: the weaving helper interface, the one exception the app catches,
// and the Realms.Logging namespace, which the app names only in a using line.
using System;

namespace Realms.Weaving
{
    public interface IRealmObjectHelper
    {
        RealmObjectBase CreateInstance();

        void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults);

        bool TryGetPrimaryKeyValue(RealmObject instance, out object value);
    }
}

namespace Realms.Exceptions
{
    /// <summary>
    /// Thrown when the database file may not be read or written.
    /// </summary>
    public class RealmPermissionDeniedException : Exception
    {
        internal RealmPermissionDeniedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Realms.Logging
{
    /// <summary>
    /// Present only so that the namespace exists.
    /// </summary>
    public abstract class Logger
    {
    }
}

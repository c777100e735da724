// Stand-in for the Realm package: RealmValue, the value type of the woven GetValue/SetValue calls,
// with the conversions that code uses.
namespace Realms
{
    public readonly struct RealmValue
    {
        private readonly object value;

        private RealmValue(object value)
        {
            this.value = value;
        }

        public static implicit operator RealmValue(long value) => new RealmValue(value);

        public static implicit operator RealmValue(bool value) => new RealmValue(value);

        public static implicit operator RealmValue(double value) => new RealmValue(value);

        public static implicit operator RealmValue(string value) => new RealmValue(value);

        public static implicit operator RealmValue(RealmObjectBase value) => new RealmValue(value);

        public static explicit operator long(RealmValue value) => (long)value.value;

        public static explicit operator bool(RealmValue value) => (bool)value.value;

        public static explicit operator double(RealmValue value) => (double)value.value;

        public static explicit operator string(RealmValue value) => (string)value.value;

        public static explicit operator RealmObjectBase(RealmValue value) => (RealmObjectBase)value.value;
    }
}

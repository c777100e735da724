/*
 * Defines an empty sealed attribute, usable as a marker, in the PropertyChanged namespace.
 */
using System;

namespace PropertyChanged
{
    internal sealed class DoNotNotifyAttribute : Attribute
    {
        public DoNotNotifyAttribute()
        {
        }
    }
}

// Stand-in for the Vapolia.WheelPickerForms package: the list of selected indexes, one per wheel.
using System.Collections.Generic;

namespace Vapolia.WheelPickerForms
{
    /// <summary>The selected row of each wheel, element i for wheel i.</summary>
    public class IntegerList : List<int>
    {
        public IntegerList()
        {
        }

        public IntegerList(IEnumerable<int> items) : base(items)
        {
        }
    }
}

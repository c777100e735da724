// Stand-in for the Vapolia.WheelPickerForms package: the event a wheel raises when the user turns it.
using System;

namespace Vapolia.WheelPickerCore
{
    /// <summary>Raised by WheelPicker.SelectedItemIndexChanged when a wheel is turned to a row.</summary>
    public class WheelChangedEventArgs : EventArgs
    {
        public WheelChangedEventArgs(int wheelIndex, int selectedItemIndex)
        {
            WheelIndex = wheelIndex;
            SelectedItemIndex = selectedItemIndex;
        }

        /// <summary>The wheel that was turned.</summary>
        public int WheelIndex { get; }

        /// <summary>The row that wheel now shows.</summary>
        public int SelectedItemIndex { get; }
    }
}

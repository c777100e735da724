/*
 * Holds one player-count choice for a bindable list; only changes to Selected raise
 * PropertyChanged, so a view sees selection updates but not later edits to Count.
 */
using System.ComponentModel;

namespace PelveRa
{
    public class PlayerCountSelect : INotifyPropertyChanged
    {
        public int Count
        {
            get; set;
        }
        public event PropertyChangedEventHandler PropertyChanged;


        private bool isSelected;
        public bool Selected
        {
            get => isSelected;
            set
            {
                // Setting the same value again raises no event, which avoids redundant
                // notifications.
                if (isSelected != value)
                {
                    isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
                }
            }
        }

        public override string ToString()
        {
            // Count 4 yields "4 player"; the text stays singular for every count.
            return string.Format("{0} player", Count);
        }
    }
}

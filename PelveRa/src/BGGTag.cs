/*
 * Holds a named tag, the IDs of the games it covers, and selection and image-path properties for
 * data binding. Setting Selected to a new value notifies listeners of both Selected and
 * SelectionImgSource, because the icon path is computed from it.
 */
using System.Collections.Generic;

namespace PelveRa
{
    public class BGGTag : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Computed from GameIDs, so adding to or replacing the list raises no change notification.
        /// </summary>
        public int Count => GameIDs.Count;
        public List<int> GameIDs { get; set; }
        public string Name { get; set; }
        public bool AlreadyExists { get; set; }
        public string ImgSource => AlreadyExists ? "savedImport.png" : "newImport.png";
        private bool isSelected;
        public bool Selected
        {
            get => isSelected;
            set
            {
                // Equal values are ignored, so repeated sets raise no events.
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged(nameof(Selected));
                    OnPropertyChanged(nameof(SelectionImgSource));
                }
            }
        }

        public string SelectionImgSource => Selected ? "Icon_m.png" : "silhouette.png";

        public Tag Tag { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
        }
        public BGGTag(string name) {
            // Starts empty so Count reads 0 for a new tag.
            GameIDs = new List<int>();
            Name = name;
        }
    }
}

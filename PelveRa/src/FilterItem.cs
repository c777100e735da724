/*
 * A selectable list entry that pairs a stored name, either given directly or taken from an enum
 * value's name, with an optional display label, and switches its image when selected.
 */
using System;

namespace PelveRa
{
    public class FilterItem : Base
    {
        private string displayName;
        private bool isSelected;

        public FilterItem(string name)
        {
            Name = name;
            Image = "";
        }

        /// <summary>
        /// Image is not assigned here, so it stays null, while the string constructor sets it to an
        /// empty string.
        /// </summary>
        public FilterItem(Enum en, string displayName)
        {
            Name = en.ToString();
            this.displayName = displayName;
        }

        public string Name { get; set; }
        public string DisplayName
        {
            get
            {
                // An empty or null display label falls back to Name.
                if (!string.IsNullOrEmpty(displayName))
                    return displayName;
                else
                    return Name;
            }
            set
            {
                displayName = value;
            }
        }
        public string Image { get; set; }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                // Notifies only on a real change, and only for ImgSource, the property that
                // depends on selection.
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("ImgSource");
                }
            }
        }

        public string ImgSource
        {
            get
            {
                if (IsSelected)
                    return "Icon_m.png";
                else
                    return "silhouette.png";
            }
        }
    }
}

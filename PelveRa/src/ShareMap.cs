/*
 * Links an item being imported to an existing item it has been matched with, keeping both UUIDs in
 * From and To so the link can be stored. The live items are set through ImportFrom and ImportTo,
 * whose setters copy the UUIDs across. Image picks one of three pictures from whether a match
 * exists, whether it was saved, and whether it has since changed.
 */
using System;
using Newtonsoft.Json;

namespace PelveRa
{
	public class ShareMap : Base
	{
        #region START
        public Guid From { get; set; } // Source UUID
        public Guid To { get; set; } // Destination UUID

        Base importFrom;
		[JsonIgnore]
		[SQLite.Ignore]
		// Import Item
		public Base ImportFrom
		{
			get
			{
				return importFrom;
			}
			set
			{
				importFrom = value;
				// From is copied from the item's UUID as soon as it is set.
				From = importFrom.UUID;
			}
		}

		Base importTo;
        [JsonIgnore]
		[SQLite.Ignore]
		// Matched destination item
		public Base ImportTo
        {
            get
            {
                return importTo;
            }
            set
            {
                importTo = value;
                // The UUID is copied at once; a null match clears it.
                To = importTo?.UUID ?? Guid.Empty;
				// IsMatched and Image are derived from ImportTo, so both are announced with it.
				OnPropertyChanged(nameof(ImportTo));
				OnPropertyChanged(nameof(IsMatched));
				OnPropertyChanged(nameof(Image));
			}
        }

        // Manage the import match status
        [JsonIgnore]
        [SQLite.Ignore]
        public string Image
        {
            get
            {
                // new import
                if (!IsMatched)
                    return "newImport.png";
                // Matched; not saved or changed
                else if (!IsSavedMatched || MappingChanged)
                    return "matchImport.png";
                    // Matched; saved occurence
                else
                    return "savedImport.png";
            }
        }
		[JsonIgnore]
		[SQLite.Ignore]
		public bool IsMatched
		{
			// A match depends only on ImportTo being set, not on To.
			get { return ImportTo != null; }
		}

		[JsonIgnore]
		[SQLite.Ignore]
		public bool IsSavedMatched { get; set; }

		[JsonIgnore]
		[SQLite.Ignore]
		public int JSONID { get; set; }

		bool mappingChanged;
		[JsonIgnore]
		[SQLite.Ignore]
		public bool MappingChanged
		{
			get { return mappingChanged; }
			set
			{
				mappingChanged = value;
				// Only Image depends on this flag, so only Image is announced.
				OnPropertyChanged("Image");
			}
		}
        #endregion
    }
}

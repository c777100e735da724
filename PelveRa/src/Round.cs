using System;
using Xamarin.Forms;
#if !NETFX_CORE
using System.Runtime.CompilerServices;
#endif
using Newtonsoft.Json;
using Xamarin.CommunityToolkit.Helpers;

namespace PelveRa
{
	public class Round : Base
	{
		#region START
		[JsonIgnore] public int ScoreSheetID { get; set; }
		public string Name { get; set; }
       
		public string Colour { get; set; }
		Color color;
		private bool _isFocused;

		public override string ToString()
		{
			return Name;
		}
		#endregion

		#region EXTENDED CLASSES
		[JsonIgnore]
		
		[SQLite.Ignore]
		public Color Color 
        { 
			get 
            { 
                if (color == Color.Default && !string.IsNullOrEmpty(Colour))
                {
                    color = Color.FromHex(Colour);
                    return color;
				}
                else
                {
					return color;
				}
			}
			set
			{
				if (color != value)
				{
					color = value.MultiplyAlpha(0.4);
					Colour = color.ToHex();
					OnPropertyChanged("Color");
					OnPropertyChanged("ButtonColor");
				}
			}
		}
		[JsonIgnore]
		[SQLite.Ignore]
		public Color ButtonColor
		{
			get
			{
				if (Color != null && Color.Equals(Color.Default))
					return Color.Transparent;
				else
					return Color;
			}
		}
		[JsonIgnore]
		[SQLite.Ignore]
		public bool HasColour
		{
			get
			{
				return (Color != null && !Color.Equals(Color.Default));
			}
		}
		[JsonIgnore] [SQLite.Ignore]
		public bool IsFocused 
		{ 
			get { return _isFocused; }
			set 
			{ 
				_isFocused = value;
				OnPropertyChanged(nameof(IsFocused));
			} 
		}
        #endregion
    }
}

/*
 * Resource dictionary filled from its XAML by InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
	public partial class SmallScreenStyle : ResourceDictionary
	{
		public SmallScreenStyle()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Built once, when the type initializes.
		/// </summary>
		public static SmallScreenStyle SharedInstance { get; } = new SmallScreenStyle();
	}
}

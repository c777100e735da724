// Stand-in for the Vapolia.WheelPickerForms package: the description of one wheel.
using Xamarin.Forms;

namespace Vapolia.WheelPickerForms
{
    /// <summary>Horizontal placement of a wheel's items ("Left" in XAML).</summary>
    public enum WheelItemAlignment
    {
        Left,
        Center,
        Right,
        Fill,
    }

    /// <summary>One wheel of a <see cref="WheelPicker"/>: its look. Nothing is drawn here.</summary>
    public class WheelDefinition : BindableObject
    {
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(
            nameof(RowHeight), typeof(double), typeof(WheelDefinition), 30d);

        public static readonly BindableProperty IsCircularProperty = BindableProperty.Create(
            nameof(IsCircular), typeof(bool), typeof(WheelDefinition), false);

        public static readonly BindableProperty WidthProperty = BindableProperty.Create(
            nameof(Width), typeof(GridLength), typeof(WheelDefinition), GridLength.Star);

        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(
            nameof(HorizontalOptions), typeof(WheelItemAlignment), typeof(WheelDefinition), WheelItemAlignment.Center);

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(WheelDefinition), null);

        public double RowHeight
        {
            get => (double)GetValue(RowHeightProperty);
            set => SetValue(RowHeightProperty, value);
        }

        /// <summary>Whether the wheel wraps round from the last row to the first.</summary>
        public bool IsCircular
        {
            get => (bool)GetValue(IsCircularProperty);
            set => SetValue(IsCircularProperty, value);
        }

        /// <summary>The wheel's width: "75", "*" or "Auto".</summary>
        public GridLength Width
        {
            get => (GridLength)GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }

        public WheelItemAlignment HorizontalOptions
        {
            get => (WheelItemAlignment)GetValue(HorizontalOptionsProperty);
            set => SetValue(HorizontalOptionsProperty, value);
        }

        /// <summary>The template for one row; its BindingContext is the item.</summary>
        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }
    }
}

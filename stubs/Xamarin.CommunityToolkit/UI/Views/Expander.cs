// Stand-in for the Xamarin.CommunityToolkit package: the expander, a header that shows or hides its content.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    /// <summary>
    /// Stand-in for the toolkit's Expander: a vertical StackLayout whose children are
    /// <see cref="Header"/> and <see cref="Content"/>. The content is visible only while
    /// <see cref="IsExpanded"/> is true (false by default); a TapGestureRecognizer that the
    /// Expander puts on the header toggles it.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class Expander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(
            nameof(Header), typeof(View), typeof(Expander), null,
            propertyChanged: (b, o, n) => ((Expander)b).OnHeaderChanged((View)o, (View)n));

        public static readonly BindableProperty ContentProperty = BindableProperty.Create(
            nameof(Content), typeof(View), typeof(Expander), null,
            propertyChanged: (b, o, n) => ((Expander)b).OnContentChanged((View)o, (View)n));

        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(
            nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Expander)b).UpdateContentVisibility());

        readonly TapGestureRecognizer headerTap;

        public Expander()
        {
            Orientation = StackOrientation.Vertical;
            Spacing = 0;
            headerTap = new TapGestureRecognizer();
            headerTap.Tapped += (s, e) => IsExpanded = !IsExpanded;
        }

        /// <summary>Always shown; tapping it toggles <see cref="IsExpanded"/>.</summary>
        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        /// <summary>Shown only while <see cref="IsExpanded"/>.</summary>
        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        void OnHeaderChanged(View oldHeader, View newHeader)
        {
            if (oldHeader != null)
            {
                oldHeader.GestureRecognizers.Remove(headerTap);
                Children.Remove(oldHeader);
            }
            if (newHeader != null)
            {
                newHeader.GestureRecognizers.Add(headerTap);
                Children.Insert(0, newHeader);
            }
        }

        void OnContentChanged(View oldContent, View newContent)
        {
            if (oldContent != null)
                Children.Remove(oldContent);
            if (newContent != null)
            {
                Children.Add(newContent);
                UpdateContentVisibility();
            }
        }

        void UpdateContentVisibility()
        {
            var content = Content;
            if (content != null)
                content.IsVisible = IsExpanded;
        }
    }
}

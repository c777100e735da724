// Stand-in for the Xamarin.CommunityToolkit package.
// The app's XAML (Controls/Charts/TagStats.xaml, ExpansionPlayStats.xaml) names the toolkit
// through this URI rather than a clr-namespace.
[assembly: Xamarin.Forms.XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]

[assembly: Xamarin.Forms.Xaml.XmlnsDefinition("PelveRa.Controls", "PelveRa.Controls")]

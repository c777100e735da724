[assembly: Xamarin.Forms.XmlnsDefinition("PelveRa.Controls", "PelveRa.Controls")]

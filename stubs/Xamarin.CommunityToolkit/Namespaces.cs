// Stand-in for the Xamarin.CommunityToolkit package.
// The app imports these toolkit namespaces in `using` lines without using anything from them.
// A namespace exists for a referencing project as soon as the assembly declares a type in it,
// even an internal one (checked with a compile), so each holds only an internal marker type.
// Each class below only marks its namespace; none of them is meant to be used.

namespace Xamarin.CommunityToolkit
{
    /// <summary>Only marks the namespace Xamarin.CommunityToolkit.</summary>
    internal static class NamespaceMarker { }
}

namespace Xamarin.CommunityToolkit.Helpers
{
    /// <summary>Only marks the namespace Xamarin.CommunityToolkit.Helpers.</summary>
    internal static class NamespaceMarker { }
}

namespace Xamarin.CommunityToolkit.ObjectModel
{
    /// <summary>Only marks the namespace Xamarin.CommunityToolkit.ObjectModel.</summary>
    internal static class NamespaceMarker { }
}

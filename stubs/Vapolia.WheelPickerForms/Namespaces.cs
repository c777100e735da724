// Stand-in for the Vapolia.WheelPickerForms package.
// Controls/PlayStats.xaml.cs imports Vapolia.Lib.Ui without using anything from it. A namespace
// exists for a referencing project as soon as the assembly declares a type in it, even an internal
// one (checked with a compile), so it holds only an internal marker type.

namespace Vapolia.Lib.Ui
{
    /// <summary>Only marks the namespace Vapolia.Lib.Ui; not meant to be used.</summary>
    internal static class NamespaceMarker { }
}

/*
 * Builds the visual cell for each row of the score sheet list: a ViewCell holding a styled Frame,
 * which holds a horizontal StackLayout with a colour button and a name entry. LoadDataTemplate
 * expects root and parentValues to be set first. It wires the button and entry events to handlers
 * on root, and hands parentValues to the resource and reference lookups. The layout's binding
 * context follows the row item, and the button's background and the entry's text bind to that
 * item's ButtonColor and Name. A FocusBehavior on the entry watches the item's IsFocused, so
 * setting it to true moves keyboard focus to that row's entry.
 */
using System;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa 
{
    public partial class GamePage : ContentPage
    {
        /// <summary>
        /// Static, so one generator is created for the type and shared by all GamePage instances.
        /// </summary>
        private static System.Random r = new System.Random ();
    }
}
namespace PelveRa 
{
    public partial class GamePage 
    {
        /// <summary>
        /// Builds one cell per call to LoadDataTemplate; the caller assigns root and parentValues
        /// before calling it.
        /// </summary>
        private sealed class ScoreSheetCellTemplate
        {  public ScoreSheetCellTemplate () { }

            /// <summary>
            /// Objects above the cell, appended after the cell's own ancestors in each lookup
            /// chain; it must not be null, because Concat enumerates it.
            /// </summary>
            internal object[] parentValues;
            /// <summary>
            /// Page whose handlers receive the button's Clicked and the entry's Completed and
            /// Focused events.
            /// </summary>
            internal GamePage root;
            
            /// <summary>
            /// Creates every element first, then sets properties, bindings and children from the
            /// innermost element outward, so each child is fully set up before it is placed into
            /// its parent; returns a new ViewCell on each call.
            /// </summary>
            internal object LoadDataTemplate() 
            {
                global::Xamarin.Forms.Xaml.StaticResourceExtension frameStyleExtension;
                // Each RegisterSourceInfo call records the markup file, line and column an object
                // comes from, for diagnostic tools; it does not change the object.
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (frameStyleExtension = new global::Xamarin.Forms.Xaml.StaticResourceExtension(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 150, 32);
                global::Xamarin.Forms.Xaml.BindingExtension rowContextExtension;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (rowContextExtension = new global::Xamarin.Forms.Xaml.BindingExtension(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 151, 60);
                global::Xamarin.Forms.Xaml.BindingExtension buttonColorExtension;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (buttonColorExtension = new global::Xamarin.Forms.Xaml.BindingExtension(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 152, 123);
                global::Xamarin.Forms.Button button;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (button = new global::Xamarin.Forms.Button(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 152, 34);
                global::Xamarin.Forms.Xaml.BindingExtension nameExtension;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (nameExtension = new global::Xamarin.Forms.Xaml.BindingExtension(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 153, 40);
                global::Xamarin.Forms.Xaml.ReferenceExtension rootGridExtension;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (rootGridExtension = new global::Xamarin.Forms.Xaml.ReferenceExtension(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 155, 61);
                global::Xamarin.Forms.Xaml.BindingExtension isFocusedExtension;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (isFocusedExtension = new global::Xamarin.Forms.Xaml.BindingExtension(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 155, 61);
                FocusBehavior behavior;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (behavior = new FocusBehavior(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 155, 42);
                global::Xamarin.Forms.Entry entry;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (entry = new global::Xamarin.Forms.Entry(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 153, 34);
                global::Xamarin.Forms.StackLayout RootGrid;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (RootGrid = new global::Xamarin.Forms.StackLayout(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 151, 30);
                global::Xamarin.Forms.Frame frame;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (frame = new global::Xamarin.Forms.Frame(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 150, 26);
                global::Xamarin.Forms.ViewCell view;
                global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (view = new global::Xamarin.Forms.ViewCell(), new global::System.Uri("Views\\Games\\GamePage.xaml" + ";assembly=" + "PelveRa", global::System.UriKind.RelativeOrAbsolute), 149, 22);
                // The namescope is attached to the cell, so the name RootGrid stays local to this
                // cell and each row's reference finds its own layout rather than another row's.
                global::Xamarin.Forms.Internals.NameScope namescope = new global::Xamarin.Forms.Internals.NameScope();
                global::Xamarin.Forms.Internals.NameScope.SetNameScope (view, namescope);
                ((global::Xamarin.Forms.Internals.INameScope)namescope).RegisterName ( "RootGrid", RootGrid );
                // StyleId takes the name only if nothing has set it already.
                if (RootGrid.StyleId == null) RootGrid.StyleId = "RootGrid";
                frameStyleExtension.Key = "scoreSheetFrame";
                global::Xamarin.Forms.Xaml.StaticResourceExtension frameStyleMarkup = frameStyleExtension;
                var frameStyleProvider = new global::Xamarin.Forms.Xaml.Internals.XamlServiceProvider ();
                // The lookup chain is frame, then view, then parentValues. The static resource
                // search walks these for a Resources entry with the key, so the style must be
                // defined in one of them or in the application resources.
                var frameStyleTarget = new global::Xamarin.Forms.Xaml.Internals.SimpleValueTargetProvider ( new object[]{frame,view,}.Concat( parentValues ).ToArray(), global::Xamarin.Forms.VisualElement.StyleProperty, namescope );
                frameStyleProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IProvideValueTarget ), frameStyleTarget  );
                frameStyleProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IReferenceProvider ), frameStyleTarget  );
                var frameStyleNamespaces = new global::Xamarin.Forms.Xaml.Internals.XmlNamespaceResolver ();
                frameStyleNamespaces.Add ( "", "http://xamarin.com/schemas/2014/forms" );
                frameStyleNamespaces.Add ( "x", "http://schemas.microsoft.com/winfx/2009/xaml" );
                frameStyleNamespaces.Add ( "root", "clr-namespace:PelveRa" );
                var frameStyleTypes = new global::Xamarin.Forms.Xaml.Internals.XamlTypeResolver ( frameStyleNamespaces, typeof ( GamePage ).GetTypeInfo ().Assembly );
                frameStyleProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IXamlTypeResolver ), frameStyleTypes );
                frameStyleProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IXmlLineInfoProvider ), new global::Xamarin.Forms.Xaml.Internals.XmlLineInfoProvider ( new global::Xamarin.Forms.Xaml.XmlLineInfo (  150, 32 ) ) );
                var frameStyle = ((global::Xamarin.Forms.Xaml.IMarkupExtension)frameStyleMarkup).ProvideValue ( frameStyleProvider );

                // The cast throws InvalidCastException if the resource under that key is not a
                // Style.
                frame.Style = (global::Xamarin.Forms.Style)frameStyle;
                // Local values, which take precedence over the same properties if the style sets
                // them.
                frame.SetValue ( global::Xamarin.Forms.Layout.PaddingProperty, new global::Xamarin.Forms.Thickness ( 0 ) );
                frame.SetValue ( global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness ( 0 ) );
                // No Path is set, so the binding uses the default self path, and RootGrid's
                // BindingContext tracks the context the cell receives, the row item.
                var rowContextBinding = ((global::Xamarin.Forms.Xaml.IMarkupExtension<global::Xamarin.Forms.BindingBase>)rowContextExtension).ProvideValue ( null );
                RootGrid.SetBinding ( global::Xamarin.Forms.StackLayout.BindingContextProperty, rowContextBinding );
                RootGrid.SetValue ( global::Xamarin.Forms.StackLayout.OrientationProperty, global::Xamarin.Forms.StackOrientation.Horizontal );
                RootGrid.SetValue ( global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.FillAndExpand );
                button.SetValue ( global::Xamarin.Forms.Button.TextProperty, "Colour..." );
                button.SetValue ( global::Xamarin.Forms.Button.TextColorProperty, global::Xamarin.Forms.Color.Black );
                button.SetValue ( global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness ( 3 ) );
                button.SetValue ( global::Xamarin.Forms.Button.BorderWidthProperty, 1.0 );
                button.SetValue ( global::Xamarin.Forms.Button.BorderColorProperty, global::Xamarin.Forms.Color.Black );
                buttonColorExtension.Path = "ButtonColor";
                var buttonColorBinding = ((global::Xamarin.Forms.Xaml.IMarkupExtension<global::Xamarin.Forms.BindingBase>)buttonColorExtension).ProvideValue ( null );
                // Background follows the row item's ButtonColor, so each row's button shows that
                // item's colour.
                button.SetBinding ( global::Xamarin.Forms.Button.BackgroundColorProperty, buttonColorBinding );
                // root is dereferenced here, so it must be assigned before the method runs.
                button.Clicked += root.ColourButton_Clicked;
                button.SetValue ( global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.Start );
                RootGrid.Children.Add ( button );
                nameExtension.Path = "Name";
                var nameBinding = ((global::Xamarin.Forms.Xaml.IMarkupExtension<global::Xamarin.Forms.BindingBase>)nameExtension).ProvideValue ( null );
                // Entry text binds to the row item's Name; an Entry's Text binds two-way by
                // default, so edits are written back to Name.
                entry.SetBinding ( global::Xamarin.Forms.Entry.TextProperty, nameBinding );
                entry.SetValue ( global::Xamarin.Forms.Entry.TextColorProperty, global::Xamarin.Forms.Color.Black );
                // The converter turns the invariant string into TextAlignment.Center.
                entry.SetValue ( global::Xamarin.Forms.Entry.VerticalTextAlignmentProperty, new global::Xamarin.Forms.TextAlignmentConverter ().ConvertFromInvariantString ( "Center" ) );
                entry.SetValue ( global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.FillAndExpand );
                entry.SetValue ( global::Xamarin.Forms.Entry.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent );
                entry.Completed += root.Entry_Completed;
                entry.Focused += root.Entry_Focused;
                // Shows a Next key on the keyboard; pressing it raises Completed, which goes to
                // root.Entry_Completed.
                entry.SetValue ( global::Xamarin.Forms.Entry.ReturnTypeProperty, global::Xamarin.Forms.ReturnType.Next );
                // This reference is resolved only after RootGrid has been registered in namescope,
                // otherwise the name lookup would find nothing.
                rootGridExtension.Name = "RootGrid";
                global::Xamarin.Forms.Xaml.ReferenceExtension rootGridMarkup = rootGridExtension;
                var rootGridProvider = new global::Xamarin.Forms.Xaml.Internals.XamlServiceProvider ();
                // The chain starts at the binding extension and climbs through behavior, entry and
                // layout to the cell, and the name is searched in the namescope passed here.
                var rootGridTarget = new global::Xamarin.Forms.Xaml.Internals.SimpleValueTargetProvider ( new object[]{isFocusedExtension,behavior,entry,RootGrid,frame,view,}.Concat( parentValues ).ToArray(), typeof ( global::Xamarin.Forms.Xaml.BindingExtension ).GetRuntimeProperty ( "Source" ), namescope );
                rootGridProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IProvideValueTarget ), rootGridTarget  );
                rootGridProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IReferenceProvider ), rootGridTarget  );
                var rootGridNamespaces = new global::Xamarin.Forms.Xaml.Internals.XmlNamespaceResolver ();
                rootGridNamespaces.Add ( "", "http://xamarin.com/schemas/2014/forms" );
                rootGridNamespaces.Add ( "x", "http://schemas.microsoft.com/winfx/2009/xaml" );
                rootGridNamespaces.Add ( "root", "clr-namespace:PelveRa" );
                var rootGridTypes = new global::Xamarin.Forms.Xaml.Internals.XamlTypeResolver ( rootGridNamespaces, typeof ( GamePage ).GetTypeInfo ().Assembly );
                rootGridProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IXamlTypeResolver ), rootGridTypes );
                rootGridProvider.Add ( typeof ( global::Xamarin.Forms.Xaml.IXmlLineInfoProvider ), new global::Xamarin.Forms.Xaml.Internals.XmlLineInfoProvider ( new global::Xamarin.Forms.Xaml.XmlLineInfo (  155, 61 ) ) );
                var rootGridReference = ((global::Xamarin.Forms.Xaml.IMarkupExtension)rootGridMarkup).ProvideValue ( rootGridProvider );
                // Behaviors do not inherit the entry's binding context, so the binding names
                // RootGrid as its explicit source and reaches the row item through RootGrid's
                // BindingContext.
                isFocusedExtension.Source = rootGridReference;
                isFocusedExtension.Path = "BindingContext.IsFocused";
                var isFocusedBinding = ((global::Xamarin.Forms.Xaml.IMarkupExtension<global::Xamarin.Forms.BindingBase>)isFocusedExtension).ProvideValue ( null );
                behavior.SetBinding ( FocusBehavior.IsFocusedProperty, isFocusedBinding );
                // Adding the behavior calls OnAttachedTo, which stores the entry that later focus
                // requests act on.
                entry.Behaviors.Add (behavior);
                RootGrid.Children.Add ( entry );
                // The finished layout becomes the frame's single child, and the frame becomes the
                // cell's view.
                frame.SetValue ( global::Xamarin.Forms.ContentView.ContentProperty, RootGrid );
                view.View = frame;
                return view;
            }
        }
    }
    
    /// <summary>
    /// Lets a bound bool move keyboard focus to the Entry it is attached to; it only gives focus
    /// and never takes it away.
    /// </summary>
    public class FocusBehavior : Behavior<Entry>
    {
        /// <summary>
        /// Entry captured in OnAttachedTo; OnIsFocusedChanged calls Focus on it.
        /// </summary>
        Entry _entry;

        /// <summary>
        /// Defaults to false with OneWay binding, so values flow from the source into the behavior.
        /// The change callback runs only when the stored value actually differs.
        /// </summary>
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create ( "IsFocused", typeof ( bool ), typeof ( FocusBehavior ), false, BindingMode.OneWay, propertyChanged: OnIsFocusedChanged );

        public bool IsFocused
        {
            get => (bool)GetValue ( IsFocusedProperty );
            set => SetValue ( IsFocusedProperty, value );
        }

        /// <summary>
        /// Keeps the entry so the static change callback can reach it through the behavior
        /// instance.
        /// </summary>
        protected override void OnAttachedTo ( Entry bindable )
        {
            base.OnAttachedTo ( bindable );

            _entry = bindable;
        }

        /// <summary>
        /// The property system passes the behavior whose IsFocused changed as bindable, so it is
        /// cast back to reach the stored entry.
        /// </summary>
        private static void OnIsFocusedChanged ( BindableObject bindable , object oldValue , object newValue )
        {
            var entry = bindable as FocusBehavior;

            // Only a false-to-true change requests focus, and going back to false leaves the entry
            // as it is. For example, if the item's IsFocused goes false, true, true, Focus is
            // called once, since the second true is no change.
            if ( (bool)newValue )
            {
                entry._entry.Focus ();
            }
        }
    }
}

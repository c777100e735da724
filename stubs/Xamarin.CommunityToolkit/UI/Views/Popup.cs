// Stand-in for the Xamarin.CommunityToolkit package: the popup base class.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    /// <summary>
    /// Stand-in for the toolkit's popup (real: <c>Popup : Popup&lt;object?&gt;</c>,
    /// <c>Popup&lt;T&gt; : BasePopup : VisualElement</c>). Nothing is drawn: a shown popup is
    /// listed in <see cref="Extensions.NavigationExtensions.OpenPopups"/> until
    /// <see cref="Dismiss"/> or <see cref="LightDismiss"/> closes it and completes the task that
    /// <see cref="Extensions.NavigationExtensions.ShowPopupAsync"/> returned.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class Popup : VisualElement
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(
            nameof(Content), typeof(View), typeof(Popup), null, propertyChanged: OnContentChanged);

        public static readonly BindableProperty SizeProperty = BindableProperty.Create(
            nameof(Size), typeof(Size), typeof(Popup), default(Size));

        readonly object gate = new object();
        TaskCompletionSource<object> pending;

        public Popup()
        {
        }

        /// <summary>The popup body. Like ContentView's content it is a logical child of the
        /// popup (its Parent is the popup, ChildAdded/DescendantAdded are raised) and inherits the
        /// popup's BindingContext. Element.LogicalChildren stays empty: Xamarin.Forms keeps the
        /// member behind it internal, so a walk down the tree goes through this property.</summary>
        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        /// <summary>Requested size; "w, h" in XAML. Default (0, 0) means sized to the content.</summary>
        public Size Size
        {
            get => (Size)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        /// <summary>Closes the popup; the task from ShowPopupAsync completes with <paramref name="result"/>.
        /// Does nothing when the popup is not shown.</summary>
        public void Dismiss(object result)
        {
            TaskCompletionSource<object> tcs;
            lock (gate)
            {
                tcs = pending;
                pending = null;
            }
            if (tcs == null)
                return;
            // Off the list first, so that code resumed by the result (which may show the next
            // popup) sees the popup as closed.
            Extensions.NavigationExtensions.Remove(this);
            tcs.TrySetResult(result);
        }

        /// <summary>What a tap outside the popup dismisses it with. Default null.</summary>
        protected virtual object GetLightDismissResult() => null;

        /// <summary>Host hook: a tap outside the popup. Dismisses with <see cref="GetLightDismissResult"/>.</summary>
        public void LightDismiss() => Dismiss(GetLightDismissResult());

        /// <summary>Marks the popup as shown and returns the task that its dismissal completes.
        /// Showing a popup that is already shown returns the same task.</summary>
        internal Task<object> Open(out bool opened)
        {
            lock (gate)
            {
                opened = pending == null;
                if (opened)
                    pending = new TaskCompletionSource<object>();
                return pending.Task;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var content = Content;
            if (content != null)
                SetInheritedBindingContext(content, BindingContext);
        }

        static void OnContentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var popup = (Popup)bindable;
            if (oldValue is View oldView)
                popup.OnChildRemoved(oldView, 0);
            if (newValue is View newView)
            {
                // Sets newView.Parent = popup and raises ChildAdded/DescendantAdded, as
                // ContentView does for its content.
                popup.OnChildAdded(newView);
                SetInheritedBindingContext(newView, popup.BindingContext);
            }
        }
    }
}

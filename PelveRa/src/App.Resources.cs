/*
 * Builds the whole application resource dictionary in code. It registers value converters, colour
 * and font values, keyed styles that views pick by name, and unkeyed styles that Xamarin.Forms
 * applies to every element of their target type (and its subclasses where ApplyToDerivedTypes is
 * set). PlatformValue chooses per-platform setter values once at startup. ThemeSetter turns a
 * light/dark pair into a theme binding, so the value follows the system theme. The same dictionary
 * is also stored in the dictionary field.
 */
using PelveRa;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace PelveRa
{
    public partial class App : Xamarin.Forms.Application
    {
        /// <summary>
        /// Resources are added in order because later styles read earlier colour keys through the
        /// indexer, which throws if the key is not yet present.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            dictionary = resources;
            Resources = resources;

            resources.Add("InverseBooleanConverter", new InverseBooleanConverter());
            resources.Add("StringNotEmptyConverter", new StringNotEmpty());
            resources.Add("TeamSelectConverter", new TeamSelect());
            resources.Add("PlayCountColourConverter", new PlayCountColour());
            resources.Add("ListViewIndexConverter", new ListViewIndexConverter());
            resources.Add("EnumToBooleanConverter", new EnumToBooleanConverter());
            resources.Add("NotNullConverter", new NotNullConverter());
            resources.Add("GreaterThanZeroConverter", new GreaterThanZero());
            resources.Add("BoolToColWidthConverter", new BoolToColWidthConverter());
            resources.Add("InverseBoolToColWidthConverter", new InverseBoolToColWidthConverter());

            resources.Add("fontScoreSheet", "Schoolbell-Regular");
            resources.Add("linkBlue", Color.FromRgb(103, 183, 220));
            resources.Add("colorPrimary", Color.FromRgb(33, 150, 243));
            resources.Add("colorPrimaryDark", Color.FromRgb(25, 118, 210));
            resources.Add("scoresheetBackground", Color.AntiqueWhite);
            resources.Add("scoresheetEdge", Color.NavajoWhite);
            resources.Add("scoresheetBackgroundDark", Color.NavajoWhite);
            resources.Add("scoresheetEdgeDark", Color.AntiqueWhite);
            resources.Add("colorPremium", Color.FromRgb(199, 103, 220));
            resources.Add("colorHighLight", Color.Gold);
            resources.Add("popupBorderDark", Color.White);
            resources.Add("popupBorderLight", Color.Black);
            resources.Add("popupBackgroundDark", Color.FromRgb(66, 66, 66));
            resources.Add("popupBackgroundDark2", Color.FromRgb(28, 28, 30));
            resources.Add("popupBackgroundLight", Color.White);
            resources.Add("popupFade", Color.FromRgba(128, 128, 128, 192));
            resources.Add("darkModeTextPrimary", Color.LightGray);
            resources.Add("darkModeBackground", Color.Black);
            resources.Add("darkModeEntryBackground", Color.DimGray);
            resources.Add("chartHighest", Color.FromRgb(179, 222, 105));
            resources.Add("chartAverage", Color.FromRgb(253, 180, 98));
            resources.Add("chartLowest", Color.FromRgb(251, 128, 114));

            resources.Add("popupButton", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.TextColorProperty, Value = resources["colorPrimary"] },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 40d },
                    new Setter { Property = Button.PaddingProperty, Value = new Thickness(0d) },
                    new Setter { Property = VisualElement.WidthRequestProperty, Value = 80d },
                    new Setter { Property = View.HorizontalOptionsProperty, Value = PlatformValue(LayoutOptions.Center, LayoutOptions.End) },
                    new Setter { Property = Button.FontSizeProperty, Value = PlatformValue(16d, 15d) },
                    new Setter { Property = Button.FontAttributesProperty, Value = PlatformValue(FontAttributes.Bold, FontAttributes.Bold) },
                    new Setter { Property = Button.TextTransformProperty, Value = PlatformValue(TextTransform.None, TextTransform.Uppercase) }
                }
            });

            resources.Add("popupGrid", new Style(typeof(Grid))
            {
                Setters =
                {
                    new Setter { Property = Layout.PaddingProperty, Value = PlatformValue(new Thickness(10, 10, 10, 0), new Thickness(10)) },
                    ThemeSetter(VisualElement.BackgroundColorProperty, Color.White, Color.FromHex("#424242"))
                }
            });

            resources.Add("popupStack", new Style(typeof(StackLayout))
            {
                Setters =
                {
                    ThemeSetter(VisualElement.BackgroundColorProperty, Color.White, Color.FromHex("#424242"))
                }
            });

            resources.Add(new Style(typeof(TabbedPage))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    new Setter { Property = TabbedPage.SelectedTabColorProperty, Value = Color.White },
                    new Setter { Property = TabbedPage.BarBackgroundColorProperty, Value = resources["colorPrimary"] },
                    new Setter { Property = TabbedPage.UnselectedTabColorProperty, Value = resources["darkModeTextPrimary"] }
                }
            });

            resources.Add("timer", new Style(typeof(Image))
            {
                Setters =
                {
                    ThemeSetter(Image.SourceProperty, ImageSource.FromFile("timer.png"), ImageSource.FromFile("timer_dark.png"))
                }
            });

            resources.Add("average", new Style(typeof(Image))
            {
                Setters =
                {
                    ThemeSetter(Image.SourceProperty, ImageSource.FromFile("avg.png"), ImageSource.FromFile("avg_dark.png"))
                }
            });

            resources.Add("calendar", new Style(typeof(Image))
            {
                Setters =
                {
                    ThemeSetter(Image.SourceProperty, ImageSource.FromFile("calendar.png"), ImageSource.FromFile("calendar_dark.png"))
                }
            });

            resources.Add("editButton", new Style(typeof(ImageButton))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                    ThemeSetter(ImageButton.SourceProperty, ImageSource.FromFile("edit.png"), ImageSource.FromFile("edit_dark.png"))
                }
            });

            resources.Add("copyButton", new Style(typeof(ImageButton))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                    ThemeSetter(ImageButton.SourceProperty, ImageSource.FromFile("copy.png"), ImageSource.FromFile("copy_dark.png"))
                }
            });

            resources.Add("copyToNewButton", new Style(typeof(ImageButton))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                    ThemeSetter(ImageButton.SourceProperty, ImageSource.FromFile("copytonew.png"), ImageSource.FromFile("copytonew_dark.png"))
                }
            });

            resources.Add("deleteButton", new Style(typeof(ImageButton))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                    ThemeSetter(ImageButton.SourceProperty, ImageSource.FromFile("delete.png"), ImageSource.FromFile("delete_dark.png"))
                }
            });

            resources.Add("scoreSheetFrame", new Style(typeof(Frame))
            {
                Setters =
                {
                    ThemeSetter(Frame.BorderColorProperty, resources["scoresheetEdge"], resources["scoresheetEdgeDark"]),
                    ThemeSetter(VisualElement.BackgroundColorProperty, resources["scoresheetBackground"], resources["scoresheetBackgroundDark"])
                }
            });

            resources.Add("popup", new Style(typeof(Frame))
            {
                Setters =
                {
                    ThemeSetter(Frame.BorderColorProperty, resources["popupBorderLight"], resources["popupBorderDark"]),
                    ThemeSetter(VisualElement.BackgroundColorProperty, resources["popupBackgroundLight"], resources["popupBackgroundDark"])
                }
            });

            resources.Add(new Style(typeof(Entry))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    ThemeSetter(Entry.TextColorProperty, Color.Black, Color.White),
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 48d },
                    new Setter { Property = Entry.PlaceholderColorProperty, Value = Color.DarkGray }
                }
            });

            resources.Add(new Style(typeof(Editor))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    ThemeSetter(Editor.TextColorProperty, Color.Black, Color.White),
                    ThemeSetter(Editor.PlaceholderColorProperty, Color.DarkGray, Color.LightGray)
                }
            });

            resources.Add(new Style(typeof(ListView))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    ThemeSetter(ListView.SeparatorColorProperty, Color.LightGray, Color.DimGray)
                }
            });

            resources.Add(new Style(typeof(BoxView))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    ThemeSetter(VisualElement.BackgroundColorProperty, Color.LightGray, Color.DimGray)
                }
            });

            resources.Add("headerLine", new Style(typeof(BoxView))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 2d },
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = resources["colorPrimary"] }
                }
            });

            resources.Add(new Style(typeof(Picker))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    ThemeSetter(Picker.TextColorProperty, Color.Black, resources["darkModeTextPrimary"]),
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent }
                }
            });

            resources.Add(new Style(typeof(DatePicker))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    ThemeSetter(DatePicker.TextColorProperty, Color.Black, resources["darkModeTextPrimary"]),
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent }
                }
            });

            resources.Add(new Style(typeof(ActivityIndicator))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = ActivityIndicator.ColorProperty, Value = resources["colorHighLight"] }
                }
            });

            resources.Add(new Style(typeof(Slider))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    new Setter { Property = Slider.MinimumTrackColorProperty, Value = resources["colorPrimary"] },
                    new Setter { Property = Slider.MaximumTrackColorProperty, Value = resources["colorPrimaryDark"] }
                }
            });
        }

        /// <summary>
        /// Picks the first argument on iOS and the second on Android; any other platform gets
        /// default(T), so a setter receives null or zero there.
        /// </summary>
        private static T PlatformValue<T>(T iOS, T android)
        {
            // RuntimePlatform is a string, so the cases compare it with the Device.iOS and
            // Device.Android name constants.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return iOS;
                case Device.Android:
                    return android;
                default:
                    return default(T);
            }
        }

        private static Setter ThemeSetter(BindableProperty property, object light, object dark)
        {
            var setter = new Setter { Property = property };
            var theme = new AppThemeBindingExtension { Light = light, Dark = dark };
            // Passing a target that exposes the setter and its property lets the theme extension
            // build a binding that follows system light/dark changes instead of a fixed value. The
            // XAML service provider adds the value converter, without which the extension leaves
            // both theme values out.
            var services = new Xamarin.Forms.Xaml.Internals.XamlServiceProvider();
            services.Add(typeof(IProvideValueTarget), new SetterTarget(setter));
            // The result is a binding rather than a colour or image, and the Style applies it as a
            // binding on each element it styles.
            setter.Value = ((IMarkupExtension<BindingBase>)theme).ProvideValue(services);
            return setter;
        }

        /// <summary>
        /// Minimal service provider: answers only IProvideValueTarget and returns null for every
        /// other service type.
        /// </summary>
        private sealed class SetterTarget : IServiceProvider, IProvideValueTarget
        {
            private readonly Setter setter;

            public SetterTarget(Setter setter)
            {
                this.setter = setter;
            }

            public object TargetObject => setter;

            public object TargetProperty => setter.Property;

            public object GetService(Type serviceType)
            {
                // Returning itself lets one object serve as both the provider and the target
                // service.
                return serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}

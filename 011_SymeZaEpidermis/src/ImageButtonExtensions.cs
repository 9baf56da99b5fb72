using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// Image sources for a button's states. Setting any of them on a Button gives it a template that
    /// shows the image of its current state.
    /// </summary>
    public static class ImageButtonExtensions
    {
        public static readonly DependencyProperty NormalImageSourceProperty = RegisterImageSource("NormalImageSource");
        public static readonly DependencyProperty PressedImageSourceProperty = RegisterImageSource("PressedImageSource");
        public static readonly DependencyProperty HoverImageSourceProperty = RegisterImageSource("HoverImageSource");
        public static readonly DependencyProperty DisabledImageSourceProperty = RegisterImageSource("DisabledImageSource");

        static ControlTemplate _imageButtonTemplate;

        static DependencyProperty RegisterImageSource(string name)
        {
            // Attached, defaulting to null; any of the four triggers the same callback.
            return DependencyProperty.RegisterAttached(name, typeof(ImageSource), typeof(ImageButtonExtensions),
                new PropertyMetadata(null, OnImageSourceChanged));
        }

        /// <summary>
        /// Non-Button targets are ignored. Setting any image, even back to null, assigns the shared
        /// template.
        /// </summary>
        static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Button button = d as Button;
            if (button == null)
                return;

            if (_imageButtonTemplate == null)
            {
                // Loaded once, on the first change, and shared by every button. The path and the
                // key must match the XAML resource, or the first change fails here.
                var resources = new ResourceDictionary { Source = new Uri("/SymeZa.Epidermis;component/src/ImageResources.xaml", UriKind.Relative) };
                _imageButtonTemplate = (ControlTemplate)resources["ImageButtonTemplate"];
            }
            button.Template = _imageButtonTemplate;
        }
    }
}

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// The program's copyright line, scrolling right to left; a click on it raises
    /// MouseDownOnMarquee.
    /// </summary>
    public partial class Marquee : UserControl
    {
        const double PixelsPerSecond = 40;

        public event RoutedEventHandler MouseDownOnMarquee;

        public Marquee()
        {
            InitializeComponent();

            Assembly program = Assembly.GetEntryAssembly();
            // GetEntryAssembly can be null; the text is then empty.
            var copyright = program == null ? null : (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(program, typeof(AssemblyCopyrightAttribute));
            marqueeText.Text = copyright == null ? "" : copyright.Copyright;

            // Waits for Loaded because ActualWidth is still 0 before layout.
            Loaded += StartScrolling;
        }

        private void StartScrolling(object sender, RoutedEventArgs e)
        {
            // Measuring with infinite room gives the text's full width on one line.
            marqueeText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double distance = ActualWidth + marqueeText.DesiredSize.Width;

            // Starts just past the right edge and ends once the text has left on the left. A
            // 400-wide control with 200-wide text covers 600 px, taking 15 s per pass.
            var scroll = new DoubleAnimation(ActualWidth, -marqueeText.DesiredSize.Width, TimeSpan.FromSeconds(distance / PixelsPerSecond));
            scroll.RepeatBehavior = RepeatBehavior.Forever;
            marqueeText.BeginAnimation(Canvas.LeftProperty, scroll);
        }

        /// <summary>
        /// Raised for any mouse button.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            RoutedEventHandler handler = MouseDownOnMarquee;
            if (handler != null)
                handler(this, new RoutedEventArgs());
        }
    }
}

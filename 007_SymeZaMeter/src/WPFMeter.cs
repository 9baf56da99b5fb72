/*
 * Draws an audio spectrum as columns of stacked coloured blocks in a WPF control. ActivateMeters
 * stores a Meters source and starts a timer. Every 30 ms the timer pulls a 25-value log spectrum
 * into _newResults and asks the UI thread to repaint. OnRender turns each value into a column of
 * up to nine gradient rectangles, coloured from the palette that _meterColor selects. ResetMeters
 * runs first in both ActivateMeters and DeactivateMeters, so at most one timer belongs to the
 * control. IncrementMeterColor cycles the palette index and uses -1 as the state that shows a
 * prompt text instead of coloured blocks.
 */
using System;
using System.Globalization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;

namespace SymeZa.Meter
{
    /// <summary>
    /// A custom Control that paints itself in OnRender rather than through child elements. It mixes
    /// timer-thread updates with UI-thread drawing.
    /// </summary>
    public class WPFMeter : Control
    {
        // delay in ms of the refresh timer
        private int _timerInterval = 30;
        //whether we are currently active, used to determine what we should draw
        private bool _isActive;

        // the number of cols in the spectrogram
        private int _horizontalSegments = 25;
        // the number of rows in the spectrogram
        private int _verticalSegments = 9;

		// the margin of the spectrogram in the X axis
        private int _marginX;
		// the margin of the spectrogram in the Y axis
        private int _marginY;

		/// <summary>
		/// Drawn centred whenever _meterColor is -1, whether or not the meters are active.
		/// </summary>
		private string _metersOffText = "Click for Visualizer";

        // Internal Meters object
        private Meters _theMeters;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on thread-pool threads, not the UI thread, which is
        /// why each tick goes through QueueRedraw to reach the dispatcher.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// The outer index is the palette chosen by _meterColor. The inner index is the row counted
        /// from the bottom, with nine entries per palette to match _verticalSegments.
        /// </summary>
        private List<List<Brush>> _brushes;

        /// <summary>
        /// Holds the spectrum from the previous tick: GetNewResults shifts _newResults into it
        /// before fetching a new one.
        /// </summary>
        private float[] _currentResults;

        /// <summary>
        /// The latest spectrum, one float per column. OnRender multiplies each value by the row
        /// count, so a value of 1 fills all nine rows.
        /// </summary>
        private float[] _newResults;

        static WPFMeter()
        {
            // Makes WPF look up the default style and template keyed by this type instead of
            // inheriting Control's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WPFMeter), new FrameworkPropertyMetadata(typeof(WPFMeter)));
        }

        public WPFMeter()
        {
            // The palettes must exist before the first render, because SegmentBrush indexes
            // straight into _brushes.
            CreateBrushes();
        }

		/// <summary>
		/// Index into _brushes. It starts at 0, the red palette, and -1 means "off", which shows
		/// the prompt text.
		/// </summary>
		private int _meterColor;
        /// <summary>
        /// The setter stores any value without a range check and without a redraw. A value that is
        /// neither -1 nor a valid index draws transparent blocks and no prompt text, because
        /// SegmentBrush checks the range while OnRender only tests for -1.
        /// </summary>
        public int MeterColor
        {
            get
            {
                return _meterColor;
            }
            set
            {
                this._meterColor = value;
            }
        }

        /// <summary>
        /// Builds eight palettes of nine vertical gradients each (angle 90). Each palette runs from
        /// darkest at index 0, the bottom row, to brightest at the top. The rainbow palette runs
        /// from violet at the bottom to red at the top. The order of the Add calls at the end fixes
        /// the palette numbers: 0 red, 1 orange, 2 yellow, 3 green, 4 blue, 5 purple, 6 white, 7
        /// rainbow.
        /// </summary>
        private void CreateBrushes()
        {
            _brushes = new List<List<Brush>>();
            var red = new List<Brush>();
            red.Add(new LinearGradientBrush(Color.FromRgb(66, 7, 0), Color.FromRgb(81, 11, 1), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(93, 14, 2), Color.FromRgb(117, 16, 2), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(140, 17, 3), Color.FromRgb(159, 19, 5), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(176, 20, 7), Color.FromRgb(192, 18, 9), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(207, 15, 10), Color.FromRgb(214, 13, 14), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(219, 15, 22), Color.FromRgb(223, 17, 30), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(228, 18, 36), Color.FromRgb(232, 19, 43), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(235, 20, 50), Color.FromRgb(241, 21, 57), 90));
            red.Add(new LinearGradientBrush(Color.FromRgb(240, 22, 61), Color.FromRgb(245, 22, 65), 90));

            var orange = new List<Brush>();
            orange.Add(new LinearGradientBrush(Color.FromRgb(104, 41, 0), Color.FromRgb(129, 51, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(155, 62, 0), Color.FromRgb(197, 78, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(228, 91, 0), Color.FromRgb(246, 101, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(255, 117, 0), Color.FromRgb(254, 129, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(255, 139, 0), Color.FromRgb(255, 148, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(255, 153, 0), Color.FromRgb(243, 150, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(247, 154, 0), Color.FromRgb(241, 153, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(244, 157, 0), Color.FromRgb(252, 165, 0), 90));
            orange.Add(new LinearGradientBrush(Color.FromRgb(252, 166, 0), Color.FromRgb(255, 170, 0), 90));

            var yellow = new List<Brush>();
            yellow.Add(new LinearGradientBrush(Color.FromRgb(66, 61, 0), Color.FromRgb(82, 75, 0), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(100, 92, 0), Color.FromRgb(122, 112, 0), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(142, 130, 0), Color.FromRgb(164, 150, 0), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(184, 169, 0), Color.FromRgb(204, 187, 0), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(218, 200, 0), Color.FromRgb(232, 213, 0), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(240, 220, 0), Color.FromRgb(246, 226, 0), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(250, 229, 0), Color.FromRgb(254, 233, 0), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(255, 234, 3), Color.FromRgb(255, 235, 7), 90));
            yellow.Add(new LinearGradientBrush(Color.FromRgb(255, 235, 9), Color.FromRgb(255, 235, 11), 90));

            var green = new List<Brush>();
            green.Add(new LinearGradientBrush(Color.FromRgb(17, 66, 0), Color.FromRgb(20, 81, 1), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(25, 99, 2), Color.FromRgb(31, 120, 2), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(36, 130, 3), Color.FromRgb(48, 159, 5), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(57, 178, 7), Color.FromRgb(68, 195, 9), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(75, 199, 10), Color.FromRgb(90, 219, 13), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(101, 226, 15), Color.FromRgb(109, 229, 17), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(117, 233, 18), Color.FromRgb(124, 236, 19), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(131, 238, 20), Color.FromRgb(138, 241, 21), 90));
            green.Add(new LinearGradientBrush(Color.FromRgb(143, 243, 22), Color.FromRgb(147, 245, 22), 90));

            var blue = new List<Brush>();
            blue.Add(new LinearGradientBrush(Color.FromRgb(0, 27, 66), Color.FromRgb(1, 32, 81), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(2, 39, 99), Color.FromRgb(2, 49, 120), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(3, 59, 140), Color.FromRgb(5, 71, 159), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(7, 82, 178), Color.FromRgb(9, 95, 195), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(10, 108, 209), Color.FromRgb(13, 120, 219), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(15, 132, 226), Color.FromRgb(17, 140, 229), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(18, 148, 233), Color.FromRgb(17, 140, 229), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(20, 163, 238), Color.FromRgb(21, 171, 241), 90));
            blue.Add(new LinearGradientBrush(Color.FromRgb(22, 176, 243), Color.FromRgb(22, 180, 245), 90));

            var purple = new List<Brush>();
            purple.Add(new LinearGradientBrush(Color.FromRgb(54, 0, 66), Color.FromRgb(68, 1, 81), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(84, 2, 99), Color.FromRgb(100, 2, 120), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(115, 3, 140), Color.FromRgb(128, 5, 159), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(141, 7, 178), Color.FromRgb(151, 9, 195), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(159, 10, 209), Color.FromRgb(159, 13, 219), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(157, 15, 226), Color.FromRgb(154, 17, 229), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(152, 18, 233), Color.FromRgb(149, 19, 236), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(144, 20, 238), Color.FromRgb(141, 21, 241), 90));
            purple.Add(new LinearGradientBrush(Color.FromRgb(138, 22, 242), Color.FromRgb(138, 22, 245), 90));

            var white = new List<Brush>();
            white.Add(new LinearGradientBrush(Color.FromRgb(56, 56, 56), Color.FromRgb(70, 70, 70), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(86, 86, 86), Color.FromRgb(104, 104, 104), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(122, 122, 122), Color.FromRgb(140, 140, 140), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(157, 157, 157), Color.FromRgb(175, 175, 175), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(187, 187, 187), Color.FromRgb(199, 199, 199), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(205, 205, 205), Color.FromRgb(211, 211, 211), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(214, 214, 214), Color.FromRgb(217, 217, 217), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(221, 221, 221), Color.FromRgb(224, 224, 224), 90));
            white.Add(new LinearGradientBrush(Color.FromRgb(226, 226, 226), Color.FromRgb(228, 228, 228), 90));


            var rainbow = new List<Brush>();
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(151, 0, 64), Color.FromRgb(114, 0, 186), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(49, 0, 225), Color.FromRgb(0, 57, 255), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(0, 233, 255), Color.FromRgb(0, 255, 187), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(0, 255, 66), Color.FromRgb(24, 255, 0), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(158, 255, 0), Color.FromRgb(228, 255, 0), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(255, 248, 0), Color.FromRgb(255, 220, 0), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(255, 185, 0), Color.FromRgb(255, 147, 0), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(246, 110, 0), Color.FromRgb(232, 67, 0), 90));
            rainbow.Add(new LinearGradientBrush(Color.FromRgb(217, 27, 0), Color.FromRgb(207, 0, 0), 90));

            this._brushes.Add(red);
            this._brushes.Add(orange);
            this._brushes.Add(yellow);
            this._brushes.Add(green);
            this._brushes.Add(blue);
            this._brushes.Add(purple);
            this._brushes.Add(white);
            this._brushes.Add(rainbow);

        }

        /// <summary>
        /// Steps to the next palette and wraps through -1. From 6, 7 &lt; 8, so the index becomes
        /// 7. From 7, 8 is not &lt; 8, so it becomes -1 (off). From -1, 0 &lt; 8, so it becomes 0.
        /// The method returns the new index and repaints so the change shows at once.
        /// </summary>
        public int IncrementMeterColor()
        {
            if ((_meterColor + 1) < _brushes.Count)
            {
                _meterColor++;
            }
            else
            {
               _meterColor = -1;
            }

            QueueRedraw();
            return _meterColor;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread has run the delegate. This lets
        /// the timer thread request a repaint, and InvalidateVisual then schedules a new OnRender
        /// pass.
        /// </summary>
        private void QueueRedraw()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.InvalidateVisual();
            }));
        }

        /// <summary>
        /// Stops the timer before disposing it and nulls the field so a second reset skips this
        /// block. Clearing _newResults makes OnRender skip the bars, so the repaint shows only the
        /// background and, if the colour is -1, the prompt.
        /// </summary>
        private void ResetMeters()
        {
            if(_timer != null)
            {
                this._timer.Stop();
                this._timer.Dispose();
                this._timer = null;
            }

            this._theMeters = null;
            this._currentResults = null;
            this._newResults = null;
            this.QueueRedraw();
        }


        /// <summary>
        /// Leaves _meterColor unchanged, so the chosen palette survives a deactivate/activate
        /// cycle.
        /// </summary>
        public void DeactivateMeters()
        {
            ResetMeters();
            _isActive = false;
        }

        /// <summary>
        /// Resetting first stops any timer left from an earlier call, so two timers never feed the
        /// control from different sources. The source is stored before the timer starts so the
        /// first tick already sees it. Until that first tick, about 30 ms later, _newResults is
        /// null and no bars are drawn.
        /// </summary>
        public void ActivateMeters(Meters audioMeters)
        {
            ResetMeters();
            _theMeters = audioMeters;
            _isActive = true;
			
			this.QueueRedraw();
            // setup timer used to run meter refresh
            this._timer = new Timer();
            this._timer.Elapsed += (object sender, ElapsedEventArgs e) =>
            {
                this.GetNewResults();
            };
            this._timer.Interval = this._timerInterval;
            this._timer.Start();
        }

        /// <summary>
        /// The null check covers a tick that still arrives after ResetMeters has cleared
        /// _theMeters.
        /// </summary>
        private void GetNewResults()
        {
            if(_theMeters == null)
            {
                return;
            }
            this._currentResults = this._newResults;
            // Asks for one value per column. OnRender reads indexes 0 to 24, so the returned array
            // must hold at least _horizontalSegments entries.
            this._newResults = this._theMeters.GetLogSpectrum(this._horizontalSegments);
            this.QueueRedraw();
        }

        /// <summary>
        /// Picks the brush for a row by its height, not by the value being shown, so every column
        /// shares the same colour at the same row. When no palette is selected, it allocates a new
        /// fully transparent brush on each call.
        /// </summary>
        private Brush SegmentBrush(int segmentNumber)
        {
            // Fallback to a clear color
            Brush brush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            if (this._meterColor > -1 && this._meterColor < this._brushes.Count)
            {
                brush = this._brushes[this._meterColor][segmentNumber];
            }
            return brush;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Paints the whole control with an almost invisible fill (alpha 1). The control then
            // receives mouse hits anywhere in its bounds, not only where blocks are drawn.
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0)),
                null,
                new Rect(0, 0, ActualWidth, ActualHeight));
            if (this._meterColor == -1)
            {
                var text = new FormattedText(
                    this._metersOffText,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                    14,
                    new SolidColorBrush(Color.FromRgb(0x71, 0x70, 0x71))
                );
                // Centres the text. For example, with ActualWidth 200 and a text width of 120, x =
                // 100 − 60 = 40.
                var point = new Point((ActualWidth/2) - (text.Width/2), (ActualHeight/2) - (text.Height/2));
                dc.DrawText(text, point);
            }

            if (_isActive && this._newResults != null)
            {
                // Any exception while drawing the bars is written to the console and ends bar
                // drawing for this frame. The background and prompt are already drawn, and
                // base.OnRender still runs.
                try
                {
                    // Each column is a bar plus an equal gap, so 25 columns fill the width
                    // exactly. With ActualWidth 500, a bar is 10 px, the gap is 10 px, and column
                    // i starts at x = 20·i, so the last bar spans 480 to 490.
                    var segmentWidth = this.ActualWidth / (this._horizontalSegments * 2);
                    var segmentMargin = segmentWidth;

                    // Each row is a block plus a half-height gap, so nine rows fill the height
                    // exactly. With ActualHeight 270, a block is 20 px, the gap is 10 px and one
                    // row step is 30 px. Row 0 then sits at y 240 to 260, with its gap below it.
                    var segmentHeight = this.ActualHeight / (this._verticalSegments * (1.5));
                    var segmentHeightMargin = (segmentHeight / 2);

                    for (int i = 0; i < this._horizontalSegments; i++)
                    {
                        // Reads 0 rows for the column if the array reference is null.
                        var result = _newResults?[i] ?? 0.0f;
                        // Math.Round uses round-half-to-even by default. A value of 0.6 gives 5.4
                        // and draws 5 rows, and 0.5 gives 4.5, which rounds to 4.
                        var verticalSegments = (int)Math.Round(result * this._verticalSegments);

                        var x = (segmentWidth + segmentMargin) * i;
                        for (int currentSegment = 0; currentSegment < verticalSegments; currentSegment++)
                        {
                            // Rows stack upward from the bottom edge, one segment-plus-gap step
                            // per row, the bottom row starting one step above ActualHeight.
                            var y = this.ActualHeight - ((segmentHeight + segmentHeightMargin) * (currentSegment + 1));
                            var rect = new System.Windows.Rect(x, y, segmentWidth, segmentHeight);

                            // The row index doubles as the index into the palette's nine brushes.
                            var brush = SegmentBrush(currentSegment);
                            dc.DrawRectangle(brush, null, rect);
                        }
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine("Exception {0}", err);
                }
            }

            // Calls the Control's own rendering after the custom drawing.
            base.OnRender(dc);
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreLio.Desktop.Controls
{
    /// <summary>
    /// Optimized WaveformProgressBar with caching and reduced redraws.
    /// Features:
    /// - Cached waveform rendering to avoid redraw on every progress update
    /// - Efficient mouse interaction handling
    /// </summary>
    public class OptimizedWaveformProgressBar : Control
    {
        /// <summary>
        /// Dependency property for progress value (0-100)
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value), 
                typeof(double), 
                typeof(OptimizedWaveformProgressBar), 
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnValueChanged));

        /// <summary>
        /// Dependency property for foreground brush (progress color)
        /// </summary>
        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.Register(
                nameof(ForegroundBrush), 
                typeof(Brush), 
                typeof(OptimizedWaveformProgressBar), 
                new FrameworkPropertyMetadata(Brushes.Cyan, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Dependency property for background brush (unplayed color)
        /// </summary>
        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(
                nameof(BackgroundBrush), 
                typeof(Brush), 
                typeof(OptimizedWaveformProgressBar), 
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender, OnBackgroundBrushChanged));

        /// <summary>
        /// Dependency property for thumb brush
        /// </summary>
        public static readonly DependencyProperty ThumbBrushProperty =
            DependencyProperty.Register(
                nameof(ThumbBrush), 
                typeof(Brush), 
                typeof(OptimizedWaveformProgressBar), 
                new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the progress value (0-100)
        /// </summary>
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Gets or sets the foreground brush for played portion
        /// </summary>
        public Brush ForegroundBrush
        {
            get => (Brush)GetValue(ForegroundBrushProperty);
            set => SetValue(ForegroundBrushProperty, value);
        }

        /// <summary>
        /// Gets or sets the background brush for unplayed portion
        /// </summary>
        public Brush BackgroundBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        /// <summary>
        /// Gets or sets the thumb brush
        /// </summary>
        public Brush ThumbBrush
        {
            get => (Brush)GetValue(ThumbBrushProperty);
            set => SetValue(ThumbBrushProperty, value);
        }

        /// <summary>
        /// Event raised when user seeks to a new position
        /// </summary>
        public event EventHandler<double>? SeekRequested;

        /// <summary>
        /// Waveform sample count for consistent rendering
        /// </summary>
        private const int WaveformSampleCount = 60;

        /// <summary>
        /// Thumb radius for consistent sizing
        /// </summary>
        private const double ThumbRadius = 7d;

        /// <summary>
        /// Minimum and maximum values
        /// </summary>
        private const double MinimumValue = 0d;
        private const double MaximumValue = 100d;

        /// <summary>
        /// Cached bitmap for waveform rendering
        /// </summary>
        private WriteableBitmap? cachedWaveformBitmap;

        /// <summary>
        /// Last rendered dimensions for cache invalidation
        /// </summary>
        private double lastRenderedWidth;
        private double lastRenderedHeight;

        /// <summary>
        /// Flag to track if user is dragging
        /// </summary>
        private bool isDragging;

        /// <summary>
        /// Pending seek value during drag
        /// </summary>
        private double? pendingSeekValue;

        public OptimizedWaveformProgressBar()
        {
        }

        /// <summary>
        /// Called when Value dependency property changes
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OptimizedWaveformProgressBar progressBar && !progressBar.isDragging)
            {
                // Invalidate visual to trigger redraw
                progressBar.InvalidateVisual();
            }
        }

        /// <summary>
        /// Called when BackgroundBrush dependency property changes - drops the bars cached with the old brush
        /// </summary>
        private static void OnBackgroundBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OptimizedWaveformProgressBar progressBar)
            {
                progressBar.cachedWaveformBitmap = null;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Layers are drawn back to front: bars, then the translucent played overlay, then the
            // thumb. Reordering would hide the bars or the thumb.
            var width = ActualWidth;
            var height = ActualHeight;

            // A collapsed or not yet measured control draws nothing.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Render using cached bitmap if available and still valid
            RenderWaveform(dc, width, height);

            // Render progress overlay
            RenderProgress(dc, width, height);

            // Render thumb
            RenderThumb(dc, width, height);
        }

        /// <summary>
        /// Render waveform with caching to avoid redraw on every update
        /// </summary>
        private void RenderWaveform(DrawingContext dc, double width, double height)
        {
            // Check if we can use cached bitmap
            if (cachedWaveformBitmap != null && 
                Math.Abs(lastRenderedWidth - width) < 1 && 
                Math.Abs(lastRenderedHeight - height) < 1)
            {
                // Draw cached waveform
                dc.DrawImage(cachedWaveformBitmap, new Rect(0, 0, width, height));
                return;
            }

            // Calculate DPI-aware dimensions
            var dpi = VisualTreeHelper.GetDpi(this);
            // Reached only when there is no cached bitmap or the size differs by a DIP or more. At
            // 150% scaling, 300 DIP becomes 450 device pixels.
            var pixelWidth = (int)(width * dpi.DpiScaleX);
            var pixelHeight = (int)(height * dpi.DpiScaleY);

            // The integer cast truncates, so a size under one device pixel becomes zero and
            // nothing is drawn.
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return;
            }

            // Create new cached bitmap
            cachedWaveformBitmap = new WriteableBitmap(
                pixelWidth, 
                pixelHeight, 
                dpi.PixelsPerInchX, 
                dpi.PixelsPerInchY, 
                PixelFormats.Pbgra32, 
                null);

            // Render waveform to the cached bitmap using DrawingVisual
            var drawingVisual = new DrawingVisual();
            // Bars are drawn in DIPs. Rendering at the screen's pixels per inch maps them one to
            // one onto device pixels.
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                DrawWaveformBars(drawingContext, width, height);
            }

            // Render to bitmap
            var renderTargetBitmap = new RenderTargetBitmap(
                pixelWidth, 
                pixelHeight, 
                dpi.PixelsPerInchX, 
                dpi.PixelsPerInchY, 
                PixelFormats.Pbgra32);
            // Both bitmaps use Pbgra32, so the bytes copy across unchanged.
            renderTargetBitmap.Render(drawingVisual);

            // Copy to cached bitmap
            cachedWaveformBitmap.Lock();
            // Back buffer writes and AddDirtyRect must happen between Lock and Unlock. The finally
            // block keeps Unlock paired even if the copy throws.
            try
            {
                // The buffer size is stride times rows, which is the whole back buffer.
                renderTargetBitmap.CopyPixels(
                    new Int32Rect(0, 0, pixelWidth, pixelHeight), 
                    cachedWaveformBitmap.BackBuffer, 
                    cachedWaveformBitmap.BackBufferStride * pixelHeight, 
                    cachedWaveformBitmap.BackBufferStride);
                cachedWaveformBitmap.AddDirtyRect(new Int32Rect(0, 0, pixelWidth, pixelHeight));
            }
            finally
            {
                cachedWaveformBitmap.Unlock();
            }

            // A rebuild happens only on these size checks or after OnRenderSizeChanged or a
            // BackgroundBrush change clears the bitmap.
            lastRenderedWidth = width;
            lastRenderedHeight = height;

            // Draw the cached waveform
            dc.DrawImage(cachedWaveformBitmap, new Rect(0, 0, width, height));
        }

        /// <summary>
        /// Draw waveform bars to cached bitmap
        /// </summary>
        private void DrawWaveformBars(DrawingContext dc, double width, double height)
        {
            // Generate consistent waveform pattern using pseudo-random but deterministic values
            var samples = GenerateWaveformSamples();
            
            // A width of 300 gives 5 DIP slots, each with a 4 DIP bar and a 1 DIP gap. A bar is
            // never narrower than 1 DIP.
            var barWidth = width / WaveformSampleCount;
            var baseline = height / 2;

            for (int i = 0; i < WaveformSampleCount; i++)
            {
                // Samples lie in [0.3, 1.0), so bars span 24% to 80% of the height, centred on the
                // middle line.
                var sample = samples[i] * height * 0.8;
                var left = i * barWidth;
                var top = baseline - (sample / 2);
                
                var rect = new Rect(left, top, Math.Max(barWidth - 1, 1), sample);
                dc.DrawRectangle(BackgroundBrush, null, rect);
            }
        }

        /// <summary>
        /// Render progress overlay showing played portion
        /// </summary>
        private void RenderProgress(DrawingContext dc, double width, double height)
        {
            var ratio = NormalizeValue(Value);
            // Value 50 on a width of 300 covers 150 DIP over the full height of the bars.
            var progressWidth = width * ratio;

            if (progressWidth > 0)
            {
                // Area covering the played portion
                var playedRect = new Rect(0, 0, progressWidth, height);
                
                // Draw played portion with foreground brush
                var playedBrush = ForegroundBrush.Clone();
                playedBrush.Opacity = 0.7;
                dc.DrawRectangle(playedBrush, null, playedRect);
            }
        }

        /// <summary>
        /// Render thumb at current position
        /// </summary>
        private void RenderThumb(DrawingContext dc, double width, double height)
        {
            var ratio = NormalizeValue(Value);
            // The thumb is centred on the progress edge, so at 0 or 100 half of the circle, 7 DIP in
            // radius, extends past the control.
            var thumbX = width * ratio;
            var thumbY = height / 2;

            // Draw thumb circle
            dc.DrawEllipse(ThumbBrush, null, new Point(thumbX, thumbY), ThumbRadius, ThumbRadius);
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            isDragging = true;
            // Capture keeps move and release events arriving when the pointer leaves the control
            // mid-drag.
            CaptureMouse();
            // A click without movement still sets a pending value, so a single click seeks.
            UpdateSeekPosition(e.GetPosition(this).X);
            e.Handled = true;
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (isDragging)
            {
                UpdateSeekPosition(e.GetPosition(this).X);
                e.Handled = true;
            }
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (isDragging)
            {
                isDragging = false;
                ReleaseMouseCapture();
                
                // Raise seek event with final position
                if (pendingSeekValue.HasValue)
                {
                    // Raised once per press, on release, with the last position. Moves during the
                    // drag only update Value.
                    SeekRequested?.Invoke(this, pendingSeekValue.Value);
                    pendingSeekValue = null;
                }
                e.Handled = true;
            }
        }

        protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture lost before the release (for example the window was deactivated) ends the
            // drag without a seek. The release itself clears the flag before it lets capture go.
            if (isDragging)
            {
                isDragging = false;
                pendingSeekValue = null;
            }
        }

        /// <summary>
        /// Update seek position during drag without raising event
        /// </summary>
        private void UpdateSeekPosition(double x)
        {
            var width = ActualWidth;
            if (width <= 0)
            {
                return;
            }

            // With a width of 300, x = -20 gives 0 and x = 150 gives 0.5, which is Value 50.
            var ratio = Math.Clamp(x / width, 0, 1);
            // With the minimum at 0, this maps the ratio onto 0–100.
            var newValue = MinimumValue + ratio * MaximumValue;
            
            pendingSeekValue = newValue;
            
            // Update Value property directly (this will trigger redraw due to FrameworkPropertyMetadataOptions)
            Value = newValue;
        }

        /// <summary>
        /// Normalize value to 0-1 range
        /// </summary>
        private double NormalizeValue(double value)
        {
            var range = MaximumValue - MinimumValue;
            if (range <= 0)
            {
                return 0;
            }

            // Out-of-range values are pinned: 150 gives 1 and -5 gives 0.
            return Math.Clamp((value - MinimumValue) / range, 0, 1);
        }

        /// <summary>
        /// Generate waveform samples with consistent deterministic pattern
        /// </summary>
        private static double[] GenerateWaveformSamples()
        {
            var samples = new double[WaveformSampleCount];
            // A fixed seed yields the same sequence on every call, so rebuilds after a resize keep
            // the same shape.
            var random = new Random(42); // Fixed seed for consistent pattern

            for (int i = 0; i < WaveformSampleCount; i++)
            {
                // Generate varying heights for waveform visualization
                var noise = random.NextDouble();
                // Maps [0, 1) onto [0.3, 1.0).
                var baseHeight = 0.3 + (noise * 0.7);
                samples[i] = baseHeight;
            }

            return samples;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Invalidate cached bitmap on size change
            cachedWaveformBitmap = null;
        }
    }
}

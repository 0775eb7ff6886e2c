/*
 * Shows a GIF file as an animation by decoding every frame once and then animating this Image's
 * Source through a looping sequence of discrete key frames. A change to SourcePath,
 * IsAnimationEnabled or NormalizeFrameCanvas, or the Loaded event, runs RefreshAnimation, and
 * Unloaded stops playback. Decoded frames and delays are kept in a static cache shared by every
 * instance, so they are frozen before being stored. In normalize mode each output frame is a full
 * logical-screen bitmap composed from the frame offsets and the disposal codes; otherwise the raw
 * decoder frames are used as they are.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ZalreLio.Desktop.Controls;

/// <summary>
/// Any animation is applied with BeginAnimation on SourceProperty, so while it runs it takes
/// precedence over the local Source value set here.
/// </summary>
public sealed class AnimatedGifImage : Image
{
    /// <summary>
    /// Path of the GIF on disk; an empty string, whitespace or a missing file leaves Source null.
    /// </summary>
    public static readonly DependencyProperty SourcePathProperty =
        DependencyProperty.Register(
            nameof(SourcePath),
            typeof(string),
            typeof(AnimatedGifImage),
            new PropertyMetadata(string.Empty, OnSourcePathChanged));

    /// <summary>
    /// When false, RefreshAnimation sets Source to null rather than showing a still first frame.
    /// </summary>
    public static readonly DependencyProperty IsAnimationEnabledProperty =
        DependencyProperty.Register(
            nameof(IsAnimationEnabled),
            typeof(bool),
            typeof(AnimatedGifImage),
            new PropertyMetadata(true, OnAnimationEnabledChanged));

    /// <summary>
    /// Chooses composed full-canvas frames (true) or raw decoder frames (false); each mode has its
    /// own cache entry.
    /// </summary>
    public static readonly DependencyProperty NormalizeFrameCanvasProperty =
        DependencyProperty.Register(
            nameof(NormalizeFrameCanvas),
            typeof(bool),
            typeof(AnimatedGifImage),
            new PropertyMetadata(false, OnNormalizeFrameCanvasChanged));

    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in case share one entry. A null
    /// value records a failed or empty decode, and later refreshes for that key reuse it without
    /// reading the file again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GifAnimationData?> AnimationCache =
        new(StringComparer.OrdinalIgnoreCase);

    public string SourcePath
    {
        get => (string)GetValue(SourcePathProperty);
        set => SetValue(SourcePathProperty, value);
    }

    public bool IsAnimationEnabled
    {
        get => (bool)GetValue(IsAnimationEnabledProperty);
        set => SetValue(IsAnimationEnabledProperty, value);
    }

    public bool NormalizeFrameCanvas
    {
        get => (bool)GetValue(NormalizeFrameCanvasProperty);
        set => SetValue(NormalizeFrameCanvasProperty, value);
    }

    /// <summary>
    /// Handlers are attached here, so loading a control whose properties are already set still
    /// starts playback.
    /// </summary>
    public AnimatedGifImage()
    {
        Loaded += OnAnimatedGifImageLoaded;
        Unloaded += OnAnimatedGifImageUnloaded;
    }

    private static void OnSourcePathChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is AnimatedGifImage image)
        {
            image.RefreshAnimation();
        }
    }

    private static void OnAnimationEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is AnimatedGifImage image)
        {
            image.RefreshAnimation();
        }
    }

    private static void OnNormalizeFrameCanvasChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is AnimatedGifImage image)
        {
            image.RefreshAnimation();
        }
    }

    private void OnAnimatedGifImageLoaded(object sender, RoutedEventArgs e)
    {
        RefreshAnimation();
    }

    private void OnAnimatedGifImageUnloaded(object sender, RoutedEventArgs e)
    {
        StopAnimation();
    }

    /// <summary>
    /// Rebuilds playback from the current property values; every trigger goes through here.
    /// </summary>
    private void RefreshAnimation()
    {
        // The running animation is removed first, so no early return below leaves an old animation
        // overriding Source.
        StopAnimation();

        // While unloaded nothing is decoded, so property changes made before Loaded only clear
        // Source.
        if (!IsLoaded ||
            !IsAnimationEnabled ||
            string.IsNullOrWhiteSpace(SourcePath) ||
            !File.Exists(SourcePath))
        {
            Source = null;
            return;
        }

        var sourcePath = SourcePath;
        var normalizeFrameCanvas = NormalizeFrameCanvas;
        var cacheKey = GetCacheKey(sourcePath, normalizeFrameCanvas);
        // ConcurrentDictionary may run the factory more than once for one key under contention,
        // but only one result is stored.
        var animationData = AnimationCache.GetOrAdd(cacheKey, _ => LoadAnimationData(sourcePath, normalizeFrameCanvas));
        if (animationData is null || animationData.Frames.Count == 0)
        {
            Source = null;
            return;
        }

        // The first frame is set as the local value so it shows even when no animation starts.
        Source = animationData.Frames[0];
        // A one-frame GIF is shown as a still image and no animation is started.
        if (animationData.Frames.Count == 1)
        {
            return;
        }

        // CreateAnimation builds a new timeline on each call around the shared cached frames.
        BeginAnimation(SourceProperty, animationData.CreateAnimation());
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the animation, so Source falls back to its local
    /// value.
    /// </summary>
    private void StopAnimation()
    {
        BeginAnimation(SourceProperty, null);
    }

    /// <summary>
    /// Any exception while opening or decoding gives null, which the caller caches and shows as no
    /// image.
    /// </summary>
    private static GifAnimationData? LoadAnimationData(string filePath, bool normalizeFrameCanvas)
    {
        try
        {
            // FileShare.ReadWrite lets the file be opened while another process holds it open for
            // writing.
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // BitmapCacheOption.OnLoad reads the pixels during decoding, so the frames stay usable
            // after the stream is disposed at the end of the using scope.
            var decoder = new GifBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);

            if (decoder.Frames.Count == 0)
            {
                return null;
            }

            if (normalizeFrameCanvas)
            {
                return LoadStableAnimationData(decoder);
            }

            var frames = new List<BitmapSource>(decoder.Frames.Count);
            var delays = new List<TimeSpan>(decoder.Frames.Count);

            // Freezing makes each frame immutable, which lets the cached frames be shared across
            // instances.
            foreach (var frame in decoder.Frames)
            {
                if (frame.CanFreeze)
                {
                    frame.Freeze();
                }

                frames.Add(frame);
                delays.Add(ReadFrameDelay(frame));
            }

            return new GifAnimationData(frames, delays);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For example, "C:\a.gif" in normalize mode gives "stable::C:\a.gif".
    /// </summary>
    private static string GetCacheKey(string sourcePath, bool normalizeFrameCanvas)
    {
        return (normalizeFrameCanvas ? "stable" : "raw") + "::" + sourcePath;
    }

    /// <summary>
    /// Turns each decoded frame into a bitmap the size of the whole logical screen, so frames whose
    /// offsets or sizes differ still line up when shown in turn.
    /// </summary>
    internal static GifAnimationData? LoadStableAnimationData(GifBitmapDecoder decoder)
    {
        var logicalCanvasBounds = ReadLogicalCanvasBounds(decoder);
        var sourceFrames = new List<GifFrameData>(decoder.Frames.Count);

        foreach (var frame in decoder.Frames)
        {
            if (frame.CanFreeze)
            {
                frame.Freeze();
            }

            BitmapSource frameImage = frame;
            // Example: on a 100x100 canvas, a 40x40 frame at X=80 is clipped to X=80, width 20,
            // and the check below crops its image to 20 pixels wide.
            var frameBounds = CoerceBounds(ReadFrameBounds(frame), logicalCanvasBounds);
            // A frame lying wholly outside the canvas is given the full canvas rectangle and is
            // drawn over the whole canvas.
            if (IsEmpty(frameBounds))
            {
                frameBounds = logicalCanvasBounds;
            }
            else if (frameBounds.Width < frame.PixelWidth || frameBounds.Height < frame.PixelHeight)
            {
                // A frame running past the canvas edge keeps only its part inside the canvas, so
                // it is cropped rather than squeezed into the clipped rectangle.
                frameImage = new CroppedBitmap(frame, new Int32Rect(
                    0,
                    0,
                    Math.Min(frameBounds.Width, frame.PixelWidth),
                    Math.Min(frameBounds.Height, frame.PixelHeight)));
            }

            // Each frame keeps its own disposal code; ComposeStableFrames applies it before the
            // next frame is drawn.
            sourceFrames.Add(new GifFrameData(
                frameImage,
                ReadFrameDelay(frame),
                frameBounds,
                ReadDisposalMethod(frame)));
        }

        if (sourceFrames.Count == 0)
        {
            return null;
        }

        var stableFrames = ComposeStableFrames(sourceFrames, logicalCanvasBounds);
        if (stableFrames.Count == 0)
        {
            return null;
        }

        // Composition yields one bitmap per source frame, so the delay list lines up index by
        // index with the frames.
        return new GifAnimationData(
            stableFrames,
            sourceFrames.ConvertAll(frame => frame.Delay));
    }

    /// <summary>
    /// Replays the GIF disposal rules in order: the previous frame's disposal is applied to the
    /// canvas, then the current frame is drawn onto the result, and a snapshot of that result is
    /// stored.
    /// </summary>
    private static List<BitmapSource> ComposeStableFrames(
        IReadOnlyList<GifFrameData> sourceFrames,
        Int32Rect logicalCanvasBounds)
    {
        var composedFrames = new List<BitmapSource>(sourceFrames.Count);
        BitmapSource? currentCanvas = null;
        BitmapSource? restorePoint = null;
        var previousBounds = Int32Rect.Empty;
        var previousDisposal = GifDisposalMethod.None;

        foreach (var frame in sourceFrames)
        {
            // The disposal that applies here is the one stored for the previous frame; on the
            // first pass the canvas is null and stays null.
            currentCanvas = ApplyDisposal(
                currentCanvas,
                logicalCanvasBounds,
                previousBounds,
                previousDisposal,
                restorePoint);

            // Captured after disposal and before drawing, so a RestoreToPrevious frame is undone
            // on the next pass. If the first frame uses it, the snapshot is null and the next
            // frame starts on an empty canvas.
            restorePoint = frame.Disposal == GifDisposalMethod.RestoreToPrevious ? currentCanvas : null;
            // Every pass renders a new bitmap, so earlier composed frames and snapshots are never
            // altered.
            currentCanvas = RenderCanvas(currentCanvas, logicalCanvasBounds, frame.Frame, frame.Bounds, null);

            var composedFrame = currentCanvas ?? CreateTransparentBitmap(logicalCanvasBounds);
            if (composedFrame.CanFreeze && !composedFrame.IsFrozen)
            {
                composedFrame.Freeze();
            }

            composedFrames.Add(composedFrame);
            previousBounds = frame.Bounds;
            previousDisposal = frame.Disposal;
        }

        return composedFrames;
    }

    /// <summary>
    /// Returns the canvas the next frame is drawn on. RestoreToBackground makes the previous
    /// frame's rectangle transparent rather than painting a background colour, and other codes keep
    /// the canvas as it is.
    /// </summary>
    private static BitmapSource? ApplyDisposal(
        BitmapSource? canvas,
        Int32Rect logicalCanvasBounds,
        Int32Rect previousBounds,
        GifDisposalMethod previousDisposal,
        BitmapSource? restorePoint)
    {
        if (canvas is null)
        {
            return null;
        }

        // An empty previous rectangle leaves nothing to clear, so the canvas passes through
        // unchanged.
        return previousDisposal switch
        {
            GifDisposalMethod.RestoreToBackground when !IsEmpty(previousBounds) =>
                RenderCanvas(canvas, logicalCanvasBounds, null, Int32Rect.Empty, previousBounds),
            GifDisposalMethod.RestoreToPrevious => restorePoint,
            _ => canvas
        };
    }

    /// <summary>
    /// Draws the optional old canvas, minus the optional clear rectangle, and then the optional
    /// frame into one new frozen bitmap the size of the logical screen.
    /// </summary>
    private static BitmapSource RenderCanvas(
        BitmapSource? canvas,
        Int32Rect logicalCanvasBounds,
        BitmapSource? frame,
        Int32Rect frameBounds,
        Int32Rect? clearBounds)
    {
        // The bitmap is rendered at 96 DPI, so one device-independent unit maps to one pixel and
        // frame offsets can be used as drawing coordinates.
        var logicalRect = new Rect(0d, 0d, logicalCanvasBounds.Width, logicalCanvasBounds.Height);
        var visual = new DrawingVisual();

        using (var dc = visual.RenderOpen())
        {
            if (canvas is not null)
            {
                // Clipping to the canvas minus the clear rectangle leaves that area transparent in
                // the new bitmap.
                if (clearBounds.HasValue && !IsEmpty(clearBounds.Value))
                {
                    var clipGeometry = new CombinedGeometry(
                        GeometryCombineMode.Exclude,
                        new RectangleGeometry(logicalRect),
                        new RectangleGeometry(ToRect(clearBounds.Value)));

                    dc.PushClip(clipGeometry);
                    dc.DrawImage(canvas, logicalRect);
                    dc.Pop();
                }
                else
                {
                    dc.DrawImage(canvas, logicalRect);
                }
            }

            if (frame is not null && !IsEmpty(frameBounds))
            {
                // The frame is stretched to its bounds rectangle, whatever its own DPI.
                dc.DrawImage(frame, ToRect(frameBounds));
            }
        }

        // Pbgra32 keeps transparency, so cleared areas and the areas a frame does not cover stay
        // see-through.
        var bitmap = new RenderTargetBitmap(
            logicalCanvasBounds.Width,
            logicalCanvasBounds.Height,
            96d,
            96d,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A RenderTargetBitmap that has nothing rendered into it is fully transparent.
    /// </summary>
    private static BitmapSource CreateTransparentBitmap(Int32Rect logicalCanvasBounds)
    {
        var bitmap = new RenderTargetBitmap(
            logicalCanvasBounds.Width,
            logicalCanvasBounds.Height,
            96d,
            96d,
            PixelFormats.Pbgra32);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Uses the logical screen size from the file header when both values are positive. Otherwise
    /// it takes the union of the frame rectangles, extended to the origin. For example, frames at
    /// (10,5,20,20) and (0,0,15,15) give a 30x25 canvas.
    /// </summary>
    private static Int32Rect ReadLogicalCanvasBounds(GifBitmapDecoder decoder)
    {
        var logicalScreenMetadata = decoder.Metadata;
        if (TryReadMetadataInt(logicalScreenMetadata, "/logscrdesc/Width", out var screenWidth) &&
            TryReadMetadataInt(logicalScreenMetadata, "/logscrdesc/Height", out var screenHeight) &&
            screenWidth > 0 &&
            screenHeight > 0)
        {
            return new Int32Rect(0, 0, screenWidth, screenHeight);
        }

        var union = Int32Rect.Empty;
        foreach (var frame in decoder.Frames)
        {
            union = UnionBounds(union, ReadFrameBounds(frame));
        }

        if (IsEmpty(union))
        {
            // If no frame has usable bounds, the first frame's pixel size is used, at least 1x1.
            var firstFrame = decoder.Frames[0];
            return new Int32Rect(
                0,
                0,
                Math.Max(1, firstFrame.PixelWidth),
                Math.Max(1, firstFrame.PixelHeight));
        }

        return new Int32Rect(0, 0, Math.Max(1, union.X + union.Width), Math.Max(1, union.Y + union.Height));
    }

    /// <summary>
    /// Negative offsets are raised to 0. A missing or non-positive width or height falls back to
    /// the frame's pixel size, at least 1.
    /// </summary>
    private static Int32Rect ReadFrameBounds(BitmapFrame frame)
    {
        var metadata = frame.Metadata as BitmapMetadata;
        var left = TryReadMetadataInt(metadata, "/imgdesc/Left", out var metadataLeft)
            ? Math.Max(0, metadataLeft)
            : 0;
        var top = TryReadMetadataInt(metadata, "/imgdesc/Top", out var metadataTop)
            ? Math.Max(0, metadataTop)
            : 0;
        var width = TryReadMetadataInt(metadata, "/imgdesc/Width", out var metadataWidth) && metadataWidth > 0
            ? metadataWidth
            : Math.Max(1, frame.PixelWidth);
        var height = TryReadMetadataInt(metadata, "/imgdesc/Height", out var metadataHeight) && metadataHeight > 0
            ? metadataHeight
            : Math.Max(1, frame.PixelHeight);

        return new Int32Rect(left, top, width, height);
    }

    /// <summary>
    /// GIF disposal codes 2 and 3 are mapped. A missing value, 0, 1 or any other code is treated as
    /// None, which leaves the frame on the canvas.
    /// </summary>
    private static GifDisposalMethod ReadDisposalMethod(BitmapFrame frame)
    {
        var metadata = frame.Metadata as BitmapMetadata;
        if (!TryReadMetadataInt(metadata, "/grctlext/Disposal", out var rawDisposal))
        {
            return GifDisposalMethod.None;
        }

        return rawDisposal switch
        {
            2 => GifDisposalMethod.RestoreToBackground,
            3 => GifDisposalMethod.RestoreToPrevious,
            _ => GifDisposalMethod.None
        };
    }

    /// <summary>
    /// Returns true with value 0 when the query exists but holds a type not listed, including a
    /// uint above int.MaxValue. Callers therefore check for positive values or clamp the result.
    /// </summary>
    private static bool TryReadMetadataInt(BitmapMetadata? metadata, string query, out int value)
    {
        value = 0;

        try
        {
            if (metadata is null || !metadata.ContainsQuery(query))
            {
                return false;
            }

            var rawValue = metadata.GetQuery(query);
            value = rawValue switch
            {
                byte b => b,
                sbyte sb => sb,
                ushort us => us,
                short s => s,
                uint ui when ui <= int.MaxValue => (int)ui,
                int i => i,
                _ => 0
            };

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clamps a rectangle to the canvas; a result with no area comes back as Int32Rect.Empty.
    /// </summary>
    private static Int32Rect CoerceBounds(Int32Rect bounds, Int32Rect canvasBounds)
    {
        if (IsEmpty(bounds) || IsEmpty(canvasBounds))
        {
            return Int32Rect.Empty;
        }

        // Clamping right and bottom to at least left and top keeps the width and height from going
        // negative.
        var left = Math.Clamp(bounds.X, 0, canvasBounds.Width);
        var top = Math.Clamp(bounds.Y, 0, canvasBounds.Height);
        var right = Math.Clamp(bounds.X + bounds.Width, left, canvasBounds.Width);
        var bottom = Math.Clamp(bounds.Y + bounds.Height, top, canvasBounds.Height);

        if (right <= left || bottom <= top)
        {
            return Int32Rect.Empty;
        }

        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Empty inputs are ignored, so folding from Int32Rect.Empty yields the bounding box of the
    /// non-empty rectangles only.
    /// </summary>
    private static Int32Rect UnionBounds(Int32Rect currentBounds, Int32Rect nextBounds)
    {
        if (IsEmpty(nextBounds))
        {
            return currentBounds;
        }

        if (IsEmpty(currentBounds))
        {
            return nextBounds;
        }

        var left = Math.Min(currentBounds.X, nextBounds.X);
        var top = Math.Min(currentBounds.Y, nextBounds.Y);
        var right = Math.Max(currentBounds.X + currentBounds.Width, nextBounds.X + nextBounds.Width);
        var bottom = Math.Max(currentBounds.Y + currentBounds.Height, nextBounds.Y + nextBounds.Height);

        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Treats zero or negative width or height as empty, so Int32Rect.Empty counts as empty.
    /// </summary>
    private static bool IsEmpty(Int32Rect rect)
    {
        return rect.Width <= 0 || rect.Height <= 0;
    }

    private static Rect ToRect(Int32Rect rect)
    {
        return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
    }

    /// <summary>
    /// GIF delays are stored in hundredths of a second; a missing, zero or unreadable delay falls
    /// back to 100 ms.
    /// </summary>
    private static TimeSpan ReadFrameDelay(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata metadata && metadata.ContainsQuery("/grctlext/Delay"))
            {
                var rawDelay = metadata.GetQuery("/grctlext/Delay");
                var delayInHundredths = rawDelay switch
                {
                    ushort us => us,
                    byte b => b,
                    _ => 0
                };

                if (delayInHundredths > 0)
                {
                    // For example, a raw delay of 4 becomes 40 ms.
                    return TimeSpan.FromMilliseconds(Math.Max(10, delayInHundredths * 10));
                }
            }
        }
        catch
        {
        }

        return TimeSpan.FromMilliseconds(100);
    }

    /// <summary>
    /// Values match the GIF graphic control extension disposal codes.
    /// </summary>
    private enum GifDisposalMethod
    {
        None = 0,
        RestoreToBackground = 2,
        RestoreToPrevious = 3
    }

    private sealed record GifFrameData(
        BitmapSource Frame,
        TimeSpan Delay,
        Int32Rect Bounds,
        GifDisposalMethod Disposal)
    {
    }

    /// <summary>
    /// Holds the frames and their delays in matching order; both lists are read-only, so one
    /// instance can back many controls.
    /// </summary>
    internal sealed class GifAnimationData
    {
        public GifAnimationData(IReadOnlyList<BitmapSource> frames, IReadOnlyList<TimeSpan> frameDelays)
        {
            Frames = frames;
            FrameDelays = frameDelays;
            // The sum of all delays is the length of one loop; if it is zero or the list is empty,
            // 100 ms is used.
            TotalDuration = frameDelays.Aggregate(TimeSpan.Zero, (total, delay) => total + delay);
            if (TotalDuration <= TimeSpan.Zero)
            {
                TotalDuration = TimeSpan.FromMilliseconds(100);
            }
        }

        public IReadOnlyList<BitmapSource> Frames { get; }
        public IReadOnlyList<TimeSpan> FrameDelays { get; }
        public TimeSpan TotalDuration { get; }

        /// <summary>
        /// With delays of 100, 50 and 200 ms, the key times are 0, 100 and 150 ms and the duration
        /// is 350 ms, so the last frame holds for 200 ms before the loop restarts.
        /// </summary>
        public ObjectAnimationUsingKeyFrames CreateAnimation()
        {
            var animation = new ObjectAnimationUsingKeyFrames
            {
                Duration = new Duration(TotalDuration),
                RepeatBehavior = RepeatBehavior.Forever
            };

            var elapsed = TimeSpan.Zero;
            for (var index = 0; index < Frames.Count; index++)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(Frames[index], KeyTime.FromTimeSpan(elapsed)));
                elapsed += FrameDelays[index];
            }

            return animation;
        }
    }
}

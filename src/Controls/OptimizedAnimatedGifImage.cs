using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ZalreLio.Desktop.Controls
{
    /// <summary>
    /// Optimized GIF image control with pause/resume support and shared frame cache.
    /// Features:
    /// - Automatic pause when not visible
    /// - Shared frame cache across instances for better memory management
    /// - Proper cleanup on unload
    /// </summary>
    public class OptimizedAnimatedGifImage : Image
    {
        /// <summary>
        /// Dependency property for GIF source path
        /// </summary>
        public static readonly DependencyProperty SourcePathProperty =
            DependencyProperty.Register(
                nameof(SourcePath), 
                typeof(string), 
                typeof(OptimizedAnimatedGifImage), 
                new PropertyMetadata(null, OnSourcePathChanged));

        /// <summary>
        /// Dependency property to enable/disable animation
        /// </summary>
        public static readonly DependencyProperty IsAnimationEnabledProperty =
            DependencyProperty.Register(
                nameof(IsAnimationEnabled),
                typeof(bool),
                typeof(OptimizedAnimatedGifImage),
                new PropertyMetadata(true, OnAnimationEnabledChanged));

        /// <summary>
        /// Gets or sets the path to the GIF file
        /// </summary>
        public string SourcePath
        {
            get => (string)GetValue(SourcePathProperty);
            set => SetValue(SourcePathProperty, value);
        }

        /// <summary>
        /// Gets or sets whether animation is enabled
        /// </summary>
        public bool IsAnimationEnabled
        {
            get => (bool)GetValue(IsAnimationEnabledProperty);
            set => SetValue(IsAnimationEnabledProperty, value);
        }

        /// <summary>
        /// Shared cache for GIF frame data to avoid reloading the same file
        /// </summary>
        private static readonly ConcurrentDictionary<string, WeakReference<GifAnimationData>> AnimationCache = 
            new ConcurrentDictionary<string, WeakReference<GifAnimationData>>();

        /// <summary>
        /// LRU cache to track recently accessed GIFs
        /// </summary>
        private static readonly LinkedList<string> CacheAccessOrder = new LinkedList<string>();
        private static readonly object CacheLock = new object();

        /// <summary>
        /// Maximum number of GIFs to keep in cache
        /// </summary>
        private const int MaxCacheSize = 10;

        /// <summary>
        /// Maximum number of concurrent GIF animations
        /// </summary>
        private const int MaxConcurrentGifs = 3;

        /// <summary>
        /// Counter for active GIF animations
        /// </summary>
        private static int ActiveGifCount = 0;

        private ObjectAnimationUsingKeyFrames? currentAnimation;
        private bool isLoaded;
        private bool isVisible = true;

        public OptimizedAnimatedGifImage()
        {
            // Subscribe to lifecycle events
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// Called when SourcePath dependency property changes
        /// </summary>
        private static void OnSourcePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OptimizedAnimatedGifImage gifImage)
            {
                gifImage.RefreshAnimation();
            }
        }

        /// <summary>
        /// Called when IsAnimationEnabled dependency property changes
        /// </summary>
        private static void OnAnimationEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OptimizedAnimatedGifImage gifImage)
            {
                gifImage.RefreshAnimation();
            }
        }

        /// <summary>
        /// Handle control loaded event
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            isLoaded = true;
            RefreshAnimation();
        }

        /// <summary>
        /// Handle control unloaded event - stop animation to free resources
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            isLoaded = false;
            // Frees the slot so another instance can animate.
            StopAnimation();
        }

        /// <summary>
        /// Handle visibility changes - pause/resume animation based on visibility
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            isVisible = (bool)e.NewValue;
            
            if (isVisible)
            {
                // Becoming visible restarts from the first frame and competes for a slot again.
                RefreshAnimation();
            }
            else
            {
                PauseAnimation();
            }
        }

        /// <summary>
        /// Refresh animation based on current state
        /// </summary>
        private void RefreshAnimation()
        {
            // Releases this instance's slot before a new one is taken, so a refresh never counts
            // the same control twice.
            StopAnimation();

            // When not loaded, hidden, disabled or without a path, nothing is shown and no slot is
            // held.
            if (!isLoaded || !isVisible || !IsAnimationEnabled || string.IsNullOrWhiteSpace(SourcePath))
            {
                Source = null;
                return;
            }

            // Check if we've exceeded max concurrent GIFs
            if (Interlocked.Increment(ref ActiveGifCount) > MaxConcurrentGifs)
            {
                Interlocked.Decrement(ref ActiveGifCount);
                // Load as static image instead
                LoadStaticFrame();
                return;
            }

            try
            {
                var animationData = GetOrLoadAnimationData(SourcePath);
                if (animationData == null)
                {
                    // A missing or undecodable file gives the slot back and leaves Source empty.
                    Interlocked.Decrement(ref ActiveGifCount);
                    return;
                }

                // Create animation using cached frame data
                currentAnimation = animationData.CreateAnimation();
                currentAnimation.RepeatBehavior = RepeatBehavior.Forever;
                BeginAnimation(SourceProperty, currentAnimation);
            }
            catch
            {
                Interlocked.Decrement(ref ActiveGifCount);
                // Any failure while loading or starting the animation gives the slot back and
                // falls back to a still image.
                LoadStaticFrame();
            }
        }

        /// <summary>
        /// Load a static frame when animation limit is reached
        /// </summary>
        private void LoadStaticFrame()
        {
            // Also reached when the limit is hit, so this path never touches the animation
            // counter.
            if (string.IsNullOrWhiteSpace(SourcePath) || !File.Exists(SourcePath))
            {
                return;
            }

            try
            {
                // Load only the first frame to save memory
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(Path.GetFullPath(SourcePath), UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Only the width is set, so the height scales to keep the aspect
                // ratio.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 200; // Reduce memory usage
                bitmap.EndInit();
                bitmap.Freeze();
                Source = bitmap;
            }
            catch
            {
                Source = null;
            }
        }

        /// <summary>
        /// Stop and cleanup animation
        /// </summary>
        private void StopAnimation()
        {
            // The counter is decremented only while an animation is running, matching the one
            // increment RefreshAnimation kept for it.
            if (currentAnimation != null)
            {
                // Removing the animation lets the local Source value show again.
                BeginAnimation(SourceProperty, null);
                currentAnimation = null;
                Interlocked.Decrement(ref ActiveGifCount);
            }
            Source = null;
        }

        /// <summary>
        /// Pause animation (keeps current frame)
        /// </summary>
        private void PauseAnimation()
        {
            if (currentAnimation != null)
            {
                // The shown frame stays as the local value while the running animation is
                // removed, so it stops ticking and gives its slot back until it is visible again.
                var currentFrame = Source;
                StopAnimation();
                Source = currentFrame;
            }
        }

        /// <summary>
        /// Get or load animation data with caching
        /// </summary>
        private static GifAnimationData? GetOrLoadAnimationData(string sourcePath)
        {
            // The linked list is not thread-safe, so every read and write of both collections
            // happens under this lock, even though the dictionary is concurrent.
            lock (CacheLock)
            {
                if (AnimationCache.TryGetValue(sourcePath, out var weakRef) && weakRef.TryGetTarget(out var cachedData))
                {
                    // Move to end of LRU list
                    CacheAccessOrder.Remove(sourcePath);
                    CacheAccessOrder.AddLast(sourcePath);
                    return cachedData;
                }

                // Load new animation data
                var newData = LoadAnimationData(sourcePath);
                if (newData == null)
                {
                    return null;
                }

                // Add to cache
                AnimationCache[sourcePath] = new WeakReference<GifAnimationData>(newData);
                // A path whose data was collected is still listed, so it is moved rather than added twice.
                CacheAccessOrder.Remove(sourcePath);
                CacheAccessOrder.AddLast(sourcePath);

                // Evict old entries if cache is too large
                while (CacheAccessOrder.Count > MaxCacheSize)
                {
                    var oldestPath = CacheAccessOrder.First!.Value;
                    CacheAccessOrder.RemoveFirst();
                    AnimationCache.TryRemove(oldestPath, out _);
                }

                return newData;
            }
        }

        /// <summary>
        /// Load GIF animation data from file
        /// </summary>
        private static GifAnimationData? LoadAnimationData(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // OnLoad decodes every frame before the stream is disposed at the end of the
                    // using block.
                    var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    var frames = new List<BitmapSource>();
                    var frameDelays = new List<TimeSpan>();
                    // Partial frames are composed onto the full canvas with their offsets and
                    // disposal, so each cached frame is a whole picture.
                    var composedFrames = AnimatedGifImage.LoadStableAnimationData(decoder)?.Frames;

                    foreach (var frame in decoder.Frames)
                    {
                        // Scale down frames to reduce memory usage (50% of original)
                        var scaledFrame = new TransformedBitmap(composedFrames![frames.Count], new ScaleTransform(0.5, 0.5));
                        scaledFrame.Freeze();
                        frames.Add(scaledFrame);

                        // Get frame delay
                        frameDelays.Add(ReadFrameDelay(frame));
                    }

                    return new GifAnimationData(frames, frameDelays);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Read frame delay from GIF metadata
        /// </summary>
        private static TimeSpan ReadFrameDelay(BitmapFrame frame)
        {
            try
            {
                if (frame.Metadata is BitmapMetadata metadata)
                {
                    // Try to read delay from metadata
                    if (TryReadMetadataInt(metadata, "/grctlext/Delay", out int delayValue))
                    {
                        // GIF delays are in hundredths of a second, so 5 becomes 50 ms. A delay of
                        // 0 or 1 is raised to 20 ms so zero-delay files do not spin.
                        return TimeSpan.FromMilliseconds(Math.Max(delayValue * 10, 20));
                    }
                }
            }
            catch
            {
                // Ignore metadata reading errors
            }

            // Used when the frame has no readable delay.
            return TimeSpan.FromMilliseconds(100); // Default 10 FPS
        }

        /// <summary>
        /// Read integer value from bitmap metadata
        /// </summary>
        private static bool TryReadMetadataInt(BitmapMetadata metadata, string query, out int value)
        {
            value = 0;
            if (metadata == null)
            {
                return false;
            }

            try
            {
                var rawValue = metadata.GetQuery(query);
                // The query may return the delay as ushort or int; any other type is treated as
                // missing.
                if (rawValue is ushort ushortValue)
                {
                    value = ushortValue;
                    return true;
                }

                if (rawValue is int intValue)
                {
                    value = intValue;
                    return true;
                }
            }
            catch
            {
                // Ignore metadata reading errors
            }

            return false;
        }

        /// <summary>
        /// Cached animation data for a GIF
        /// </summary>
        private class GifAnimationData
        {
            private readonly IReadOnlyList<BitmapSource> frames;
            private readonly IReadOnlyList<TimeSpan> frameDelays;

            public GifAnimationData(IReadOnlyList<BitmapSource> frames, IReadOnlyList<TimeSpan> frameDelays)
            {
                this.frames = frames;
                this.frameDelays = frameDelays;
            }

            /// <summary>
            /// Create animation from cached frames
            /// </summary>
            public ObjectAnimationUsingKeyFrames CreateAnimation()
            {
                var animation = new ObjectAnimationUsingKeyFrames();
                var accumulatedTime = TimeSpan.Zero;

                for (int i = 0; i < frames.Count; i++)
                {
                    // Each frame starts once all earlier delays have elapsed. Delays of 100, 100
                    // and 50 ms give key times 0, 100 and 200 ms and a 250 ms duration.
                    animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frames[i], KeyTime.FromTimeSpan(accumulatedTime)));
                    accumulatedTime += frameDelays[i];
                }

                animation.Duration = accumulatedTime;
                return animation;
            }
        }
    }
}

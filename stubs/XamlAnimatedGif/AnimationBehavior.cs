// Stands in for XamlAnimatedGif.AnimationBehavior (XamlAnimatedGif package): SourceUri shows an animated GIF
// in an Image; with AutoStart its frames play in a loop, otherwise the first frame stays.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        public static readonly DependencyProperty SourceUriProperty = DependencyProperty.RegisterAttached(
            "SourceUri", typeof(Uri), typeof(AnimationBehavior), new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty AutoStartProperty = DependencyProperty.RegisterAttached(
            "AutoStart", typeof(bool), typeof(AnimationBehavior), new PropertyMetadata(false, OnChanged));

        public static Uri GetSourceUri(Image image) => (Uri) image.GetValue(SourceUriProperty);

        public static void SetSourceUri(Image image, Uri value) => image.SetValue(SourceUriProperty, value);

        public static bool GetAutoStart(Image image) => (bool) image.GetValue(AutoStartProperty);

        public static void SetAutoStart(Image image, bool value) => image.SetValue(AutoStartProperty, value);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image) d;
            image.BeginAnimation(Image.SourceProperty, null);
            Uri uri = GetSourceUri(image);
            if (uri == null)
            {
                image.Source = null;
                return;
            }
            // A relative URI names a resource of the application.
            if (!uri.IsAbsoluteUri)
            {
                uri = new Uri(new Uri("pack://application:,,,/"), uri);
            }
            var delays = new List<TimeSpan>();
            List<BitmapSource> frames = ComposeFrames(BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad), delays);
            image.Source = frames[0];
            if (!GetAutoStart(image) || frames.Count < 2)
            {
                return;
            }
            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            TimeSpan time = TimeSpan.Zero;
            for (int i = 0; i < frames.Count; i++)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frames[i], KeyTime.FromTimeSpan(time)));
                time += delays[i];
            }
            animation.Duration = time;
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        /// <summary>
        /// A GIF frame only holds the part of the picture that changed, at its own offset; each frame
        /// is drawn over the picture left by the previous one to get the full image shown at that time.
        /// </summary>
        private static List<BitmapSource> ComposeFrames(BitmapDecoder decoder, List<TimeSpan> delays)
        {
            BitmapFrame first = decoder.Frames[0];
            int width = Query(() => decoder.Metadata, "/logscrdesc/Width", first.PixelWidth);
            int height = Query(() => decoder.Metadata, "/logscrdesc/Height", first.PixelHeight);
            var full = new Rect(0, 0, width, height);
            var frames = new List<BitmapSource>();
            BitmapSource previous = null;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                Func<ImageMetadata> metadata = () => frame.Metadata;
                var area = new Rect(Query(metadata, "/imgdesc/Left", 0), Query(metadata, "/imgdesc/Top", 0), frame.PixelWidth, frame.PixelHeight);
                BitmapSource composed = Render(width, height, dc =>
                {
                    if (previous != null)
                    {
                        dc.DrawImage(previous, full);
                    }
                    dc.DrawImage(frame, area);
                });
                frames.Add(composed);
                // The delay is in hundredths of a second; browsers treat 0 as 100 ms.
                int delay = Query(metadata, "/grctlext/Delay", 0);
                delays.Add(TimeSpan.FromMilliseconds(delay > 0 ? delay * 10 : 100));
                // Disposal method 2 restores the frame's area to the background before the next frame.
                previous = Query(metadata, "/grctlext/Disposal", 0) == 2
                    ? Render(width, height, dc =>
                    {
                        dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(area)));
                        dc.DrawImage(composed, full);
                        dc.Pop();
                    })
                    : composed;
            }
            return frames;
        }

        private static BitmapSource Render(int width, int height, Action<DrawingContext> draw)
        {
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                draw(dc);
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private static int Query(Func<ImageMetadata> metadata, string query, int fallback)
        {
            try
            {
                return metadata() is BitmapMetadata bitmapMetadata && bitmapMetadata.ContainsQuery(query)
                    ? Convert.ToInt32(bitmapMetadata.GetQuery(query))
                    : fallback;
            }
            catch (NotSupportedException)
            {
                // Formats other than GIF carry no such entries.
                return fallback;
            }
        }
    }
}

// Stand-in for the phone platform: System.Windows.Input, .Media, .Media.Imaging and .Media.Animation.
// Images carry their bytes unchanged; storyboards complete at once and apply no animated value.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Input
{
    public enum Key
    {
        Back,
        Enter
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; private set; }
        public bool Handled { get; set; }
    }

    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Windows.Media
{
    public class FontFamily
    {
    }

    public class Transform : DependencyObject
    {
    }

    public class CompositeTransform : Transform
    {
        public static readonly DependencyProperty RotationProperty = new DependencyProperty();
    }

    public class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None,
        DelayCreation
    }

    public class BitmapSource : ImageSource
    {
        // The image's bytes, as they were read.
        internal byte[] Bytes;

        public void SetSource(Stream streamSource)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                streamSource.CopyTo(copy);
                Bytes = copy.ToArray();
            }
        }
    }

    public class BitmapImage : BitmapSource
    {
        BitmapCreateOptions createOptions = BitmapCreateOptions.DelayCreation;

        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; private set; }

        public event EventHandler<RoutedEventArgs> ImageOpened;

        // With None, an image made from a URI loads at once rather than when shown, and raises
        // ImageOpened.
        public BitmapCreateOptions CreateOptions
        {
            get { return createOptions; }
            set
            {
                createOptions = value;
                if (value == BitmapCreateOptions.None && UriSource != null)
                    Dispatcher.BeginInvoke(Open);
            }
        }

        void Open()
        {
            using (Stream stream = Application.GetResource(UriSource))
            {
                SetSource(stream);
            }
            if (ImageOpened != null)
                ImageOpened(this, new RoutedEventArgs());
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            Bytes = source.Bytes;
        }

        // Nothing is decoded, so the image's bytes are written out as they are.
        public void SaveJpeg(Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            targetStream.Write(Bytes, 0, Bytes.Length);
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public TimeSpan Duration { get; set; }
        public bool AutoReverse { get; set; }
    }

    public class Storyboard : Timeline
    {
        readonly List<Timeline> children = new List<Timeline>();

        public List<Timeline> Children
        {
            get { return children; }
        }

        public event EventHandler Completed;

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
        }

        // Nothing is drawn, so the storyboard completes as soon as the UI thread is free.
        public void Begin()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (Completed != null)
                    Completed(this, EventArgs.Empty);
            });
        }

        public void Stop()
        {
        }
    }
}

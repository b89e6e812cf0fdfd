// Stand-in for the Windows.UI.Xaml MediaElement: nothing is decoded; a source that opens plays for DRALEREL_MEDIA_DURATION seconds (default 3) in real time on the UI thread.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml.Controls
{
    public sealed class MediaElement : FrameworkElement
    {
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        private readonly Stopwatch clock = new Stopwatch();
        private Uri source;
        private bool opened;
        private bool playRequested;

        public MediaElement()
        {
            timer.Tick += (s, e) => Advance();
        }

        public bool AutoPlay { get; set; } = true;
        public bool IsMuted { get; set; }
        public double Volume { get; set; } = 0.5;
        /// <summary>
        /// Position is a plain value in this stub: setting it moves no media and only changes where
        /// Advance next adds the elapsed time, whereas in Windows setting Position seeks the media.
        /// </summary>
        public TimeSpan Position { get; set; }
        public Duration NaturalDuration { get; private set; }
        public MediaElementState CurrentState { get; private set; } = MediaElementState.Closed;

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event ExceptionRoutedEventHandler MediaFailed;
        public event RoutedEventHandler CurrentStateChanged;

        /// <summary>
        /// Opens on the UI thread: a local file (path, file:// or ms-appdata:///local/) that
        /// exists, or a stream (http(s), unchecked); a missing local file raises MediaFailed.
        /// </summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                timer.Stop();
                opened = false;
                Position = TimeSpan.Zero;
                NaturalDuration = default(Duration);
                SetState(value == null ? MediaElementState.Closed : MediaElementState.Opening);
                if (value != null)
                {
                    CoreDispatcher.PostToUI(() => Open(value));
                }
            }
        }

        public void Play()
        {
            if (!opened)
            {
                playRequested = true;
                return;
            }
            if (Position >= NaturalDuration.TimeSpan)
            {
                Position = TimeSpan.Zero;
            }
            clock.Restart();
            timer.Start();
            SetState(MediaElementState.Playing);
        }

        public void Pause()
        {
            playRequested = false;
            timer.Stop();
            if (opened)
            {
                SetState(MediaElementState.Paused);
            }
        }

        public void Stop()
        {
            playRequested = false;
            timer.Stop();
            Position = TimeSpan.Zero;
            if (opened)
            {
                SetState(MediaElementState.Stopped);
            }
        }

        private void Open(Uri uri)
        {
            if (uri != source)
            {
                return;
            }
            var path = LocalPath(uri);
            if (path != null && !File.Exists(path))
            {
                SetState(MediaElementState.Closed);
                MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs("MF_MEDIA_ENGINE_ERR_SRC_NOT_SUPPORTED: file not found: " + path));
                return;
            }
            opened = true;
            var seconds = Environment.GetEnvironmentVariable("DRALEREL_MEDIA_DURATION");
            NaturalDuration = new Duration(TimeSpan.FromSeconds(seconds == null ? 3 : double.Parse(seconds, CultureInfo.InvariantCulture)));
            // The opened media is paused until played; a handler of MediaOpened may play it.
            SetState(MediaElementState.Paused);
            MediaOpened?.Invoke(this, new RoutedEventArgs());
            if ((AutoPlay || playRequested) && CurrentState != MediaElementState.Playing)
            {
                Play();
            }
        }

        /// <summary>
        /// The file a local source names (ms-appdata:///local/ maps into the local folder), null for a stream.
        /// </summary>
        private static string LocalPath(Uri uri)
        {
            if (!uri.IsAbsoluteUri)
            {
                return uri.OriginalString;
            }
            if (uri.IsFile)
            {
                return uri.LocalPath;
            }
            if (uri.Scheme == "ms-appdata")
            {
                return Path.Combine(ApplicationData.Current.LocalFolder.Path, Uri.UnescapeDataString(uri.AbsolutePath).Substring("/local/".Length));
            }
            return null;
        }

        private void Advance()
        {
            Position += clock.Elapsed;
            clock.Restart();
            if (Position >= NaturalDuration.TimeSpan)
            {
                Position = NaturalDuration.TimeSpan;
                timer.Stop();
                SetState(MediaElementState.Stopped);
                MediaEnded?.Invoke(this, new RoutedEventArgs());
            }
        }

        private void SetState(MediaElementState state)
        {
            if (state != CurrentState)
            {
                CurrentState = state;
                CurrentStateChanged?.Invoke(this, new RoutedEventArgs());
            }
        }
    }
}

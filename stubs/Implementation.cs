// Stand-in for the libVLC wrapper's implementation: each call that PlayForm makes is handed on to
// LibVLCSharp, which drives the machine's libVLC 3. Its events arrive on libVLC's threads.

using System;
using System.Drawing;
using System.Linq;
using Declarations;
using Declarations.Events;
using Declarations.Media;
using Declarations.Players;
using LibVLCSharp.Shared;

namespace Implementation
{
    public class MediaPlayerFactory : IMediaPlayerFactory
    {
        private readonly LibVLC m_libVlc;

        /// <summary>
        /// Creates libVLC with the given arguments. The two flags have no counterpart in
        /// LibVLCSharp and are not used.
        /// </summary>
        public MediaPlayerFactory(string[] args, bool flag1, bool flag2)
        {
            Core.Initialize();

            // On X11 libVLC's OpenGL outputs draw underneath the child controls of the window it is
            // given; its X11 output draws in a child window of its own, above them, as on Windows.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                args = args.Concat(new[] { "--gl=none", "--gles2=none" }).ToArray();
            }
            m_libVlc = new LibVLC(args);
        }

        public T CreatePlayer<T>()
        {
            return (T)(object)new DiskPlayer(new MediaPlayer(m_libVlc));
        }

        public T CreateMedia<T>(string input)
        {
            return (T)(object)new MediaFromFile(new LibVLCSharp.Shared.Media(m_libVlc, input));
        }
    }

    internal class DiskPlayer : IDiskPlayer
    {
        private readonly MediaPlayer m_player;

        public DiskPlayer(MediaPlayer player)
        {
            m_player = player;
            Events = new PlayerEvents(player);
            Deinterlace = new DeinterlaceFilter(player);
        }

        public IMediaPlayerEvents Events { get; private set; }

        public IDeinterlaceFilter Deinterlace { get; private set; }

        /// <summary>
        /// The window the video is drawn in: an X window id under Mono on X11, an HWND on Windows.
        /// </summary>
        public IntPtr WindowHandle
        {
            set
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    m_player.XWindow = (uint)value.ToInt64();
                }
                else
                {
                    m_player.Hwnd = value;
                }
            }
        }

        public bool CanPause => m_player.CanPause;

        public bool IsPlaying => m_player.IsPlaying;

        public float Position
        {
            get => m_player.Position;
            set => m_player.Position = value;
        }

        public long Time => m_player.Time;

        public int Volume
        {
            get => m_player.Volume;
            set => m_player.Volume = value;
        }

        /// <summary>
        /// Loads a subtitle file over the video; null loads none.
        /// </summary>
        public void SetSubtitleFile(string path)
        {
            if (path != null)
            {
                m_player.AddSlave(MediaSlaveType.Subtitle, new Uri(path).AbsoluteUri, true);
            }
        }

        public void Open(IMediaFromFile media)
        {
            m_player.Media = ((MediaFromFile)media).Media;
        }

        public void Play()
        {
            m_player.Play();
        }

        /// <summary>
        /// Pauses, or resumes when paused.
        /// </summary>
        public void Pause()
        {
            m_player.Pause();
        }

        public void Stop()
        {
            m_player.Stop();
        }

        public void Dispose()
        {
            m_player.Dispose();
        }

        public void ToggleMute()
        {
            m_player.ToggleMute();
        }

        /// <summary>
        /// Zero until the video stream is known.
        /// </summary>
        public Size GetVideoSize(uint stream)
        {
            uint width = 0, height = 0;
            m_player.Size(stream, ref width, ref height);
            return new Size((int)width, (int)height);
        }

        /// <summary>
        /// Writes the current frame to the file, in the video's own size, and returns once it is
        /// written.
        /// </summary>
        public void TakeSnapShot(uint stream, string path)
        {
            m_player.TakeSnapshot(stream, path, 0, 0);
        }
    }

    internal class DeinterlaceFilter : IDeinterlaceFilter
    {
        private readonly MediaPlayer m_player;

        public DeinterlaceFilter(MediaPlayer player)
        {
            m_player = player;
        }

        public bool Enabled
        {
            set => m_player.SetDeinterlace(value ? "blend" : "");
        }
    }

    internal class PlayerEvents : IMediaPlayerEvents
    {
        public event EventHandler<MediaPlayerPositionChanged> PlayerPositionChanged;
        public event EventHandler<MediaPlayerTimeChanged> TimeChanged;
        public event EventHandler MediaEnded;
        public event EventHandler PlayerStopped;

        public PlayerEvents(MediaPlayer player)
        {
            player.PositionChanged += (s, e) => PlayerPositionChanged?.Invoke(this, new MediaPlayerPositionChanged(e.Position));
            player.TimeChanged += (s, e) => TimeChanged?.Invoke(this, new MediaPlayerTimeChanged(e.Time));
            player.EndReached += (s, e) => MediaEnded?.Invoke(this, EventArgs.Empty);
            player.Stopped += (s, e) => PlayerStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    internal class MediaFromFile : IMediaFromFile
    {
        public MediaFromFile(LibVLCSharp.Shared.Media media)
        {
            Media = media;
            Events = new MediaEvents(media);
        }

        public LibVLCSharp.Shared.Media Media { get; private set; }

        public IMediaEvents Events { get; private set; }

        public MediaState State => (MediaState)Media.State;

        /// <summary>
        /// Reads the file's details, such as its duration; synchronously returns once they are read.
        /// </summary>
        public void Parse(bool synchronous)
        {
            var parsing = Media.Parse(MediaParseOptions.ParseLocal);
            if (synchronous)
            {
                parsing.Wait();
            }
        }

        public void Dispose()
        {
            Media.Dispose();
        }
    }

    internal class MediaEvents : IMediaEvents
    {
        public event EventHandler<MediaDurationChange> DurationChanged;
        public event EventHandler<MediaStateChange> StateChanged;

        public MediaEvents(LibVLCSharp.Shared.Media media)
        {
            media.DurationChanged += (s, e) => DurationChanged?.Invoke(this, new MediaDurationChange(e.Duration));
            media.StateChanged += (s, e) => StateChanged?.Invoke(this, new MediaStateChange((MediaState)e.State));
        }
    }
}

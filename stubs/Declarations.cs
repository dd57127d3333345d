// Stand-in for the libVLC wrapper's declarations: the types and members that PlayForm uses, in the
// namespaces it names. Implementation.cs hands each call on to LibVLCSharp.

using System;
using System.Drawing;
using Declarations.Events;
using Declarations.Media;

namespace Declarations
{
    public interface IMediaPlayerFactory
    {
        T CreatePlayer<T>();
        T CreateMedia<T>(string input);
    }

    /// <summary>
    /// libVLC's media states, in libVLC's order.
    /// </summary>
    public enum MediaState
    {
        NothingSpecial,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Ended,
        Error
    }

    public interface IDeinterlaceFilter
    {
        bool Enabled { set; }
    }
}

namespace Declarations.Players
{
    public interface IDiskPlayer : IDisposable
    {
        IMediaPlayerEvents Events { get; }
        IntPtr WindowHandle { set; }
        IDeinterlaceFilter Deinterlace { get; }
        bool CanPause { get; }
        bool IsPlaying { get; }
        float Position { get; set; }
        long Time { get; }
        int Volume { get; set; }

        void SetSubtitleFile(string path);
        void Open(IMediaFromFile media);
        void Play();
        void Pause();
        void Stop();
        void ToggleMute();
        Size GetVideoSize(uint stream);
        void TakeSnapShot(uint stream, string path);
    }
}

namespace Declarations.Media
{
    public interface IMediaFromFile : IDisposable
    {
        IMediaEvents Events { get; }
        MediaState State { get; }

        void Parse(bool synchronous);
    }
}

namespace Declarations.Events
{
    public interface IMediaPlayerEvents
    {
        event EventHandler<MediaPlayerPositionChanged> PlayerPositionChanged;
        event EventHandler<MediaPlayerTimeChanged> TimeChanged;
        event EventHandler MediaEnded;
        event EventHandler PlayerStopped;
    }

    public interface IMediaEvents
    {
        event EventHandler<MediaDurationChange> DurationChanged;
        event EventHandler<MediaStateChange> StateChanged;
    }

    public class MediaPlayerPositionChanged : EventArgs
    {
        public MediaPlayerPositionChanged(float newPosition)
        {
            NewPosition = newPosition;
        }

        /// <summary>
        /// From 0 to 1.
        /// </summary>
        public float NewPosition { get; private set; }
    }

    public class MediaPlayerTimeChanged : EventArgs
    {
        public MediaPlayerTimeChanged(long newTime)
        {
            NewTime = newTime;
        }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public long NewTime { get; private set; }
    }

    public class MediaDurationChange : EventArgs
    {
        public MediaDurationChange(long newDuration)
        {
            NewDuration = newDuration;
        }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public long NewDuration { get; private set; }
    }

    public class MediaStateChange : EventArgs
    {
        public MediaStateChange(MediaState newState)
        {
            NewState = newState;
        }

        public MediaState NewState { get; private set; }
    }
}

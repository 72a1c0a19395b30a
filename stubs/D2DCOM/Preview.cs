// Stand-in for the disc engine (D2DCOM); see README.
// The preview keeps a play position that advances with the clock while playing and stops at the
// item's length. It renders nothing: a renderer is not rebuilt.
using System;
using System.Diagnostics;

namespace D2DCOM
{
    public interface ID2DPreview
    {
        void Play();
        void Pause();
        void Stop();
        /// <summary>(PreviewState)0 while playing.</summary>
        PreviewState State { get; }
        /// <summary>TimeSpan ticks.</summary>
        long Position { get; set; }
        tagSIZE DisplayArea { get; set; }
        bool Muted { get; set; }
        float Volume { get; set; }
        int AUDIO { get; set; }
    }

    internal class Preview : ID2DPreview
    {
        private readonly object _lock = new object();
        private readonly long _length;
        private readonly Stopwatch _clock = new Stopwatch();
        private long _start;
        private PreviewState _state = PreviewState.PreviewState_Stopped;

        public Preview(TimeSpan length)
        {
            _length = length.Ticks;
        }

        public tagSIZE DisplayArea { get; set; }
        public bool Muted { get; set; }
        public float Volume { get; set; }
        public int AUDIO { get; set; }

        public void Play()
        {
            lock (_lock)
            {
                Update();
                if (_state == PreviewState.PreviewState_Playing)
                {
                    return;
                }
                if (_start >= _length)
                {
                    _start = 0;
                }
                _clock.Restart();
                _state = PreviewState.PreviewState_Playing;
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                Update();
                if (_state == PreviewState.PreviewState_Playing)
                {
                    _start = Current();
                    _clock.Reset();
                    _state = PreviewState.PreviewState_Paused;
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _clock.Reset();
                _start = 0;
                _state = PreviewState.PreviewState_Stopped;
            }
        }

        public PreviewState State
        {
            get
            {
                lock (_lock)
                {
                    Update();
                    return _state;
                }
            }
        }

        public long Position
        {
            get
            {
                lock (_lock)
                {
                    Update();
                    return Current();
                }
            }
            set
            {
                lock (_lock)
                {
                    _start = Math.Max(0, Math.Min(value, _length));
                    if (_state == PreviewState.PreviewState_Playing)
                    {
                        _clock.Restart();
                    }
                }
            }
        }

        private long Current()
        {
            return Math.Min(_start + _clock.Elapsed.Ticks, _length);
        }

        /// <summary>At the end of the item playing stops there.</summary>
        private void Update()
        {
            if (_state == PreviewState.PreviewState_Playing && _start + _clock.Elapsed.Ticks >= _length)
            {
                _start = _length;
                _clock.Reset();
                _state = PreviewState.PreviewState_Stopped;
            }
        }
    }
}

// Stand-in for the Windows Runtime media editing surface WebPreview.Encode calls
// (Windows.Media.Editing, Windows.Media.MediaProperties, Windows.Media.Transcoding). The OS
// media decoders and encoder are not rebuilt: opening a clip fails as the API does for a file no
// decoder reads, and a render answers CodecNotFound, so the caller's fallback runs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Windows.Media.Editing
{
    public sealed class MediaClip
    {
        // MF_E_UNSUPPORTED_BYTESTREAM_TYPE, the error the API gives when no decoder reads the file.
        const int UnsupportedByteStreamType = unchecked((int)0xC00D36C4);

        MediaClip() { }

        public static IAsyncOperation<MediaClip> CreateFromFileAsync(StorageFile file)
        {
            return new AsyncOperation<MediaClip>(() => { throw new COMException("The byte stream type of the given URL is unsupported.", UnsupportedByteStreamType); });
        }

        public TimeSpan OriginalDuration { get; }
        public TimeSpan TrimTimeFromStart { get; set; }
        public TimeSpan TrimTimeFromEnd { get; set; }
        public double Volume { get; set; }
        public IReadOnlyList<EmbeddedAudioTrack> EmbeddedAudioTracks { get; } = new EmbeddedAudioTrack[0];
        public VideoEncodingProperties GetVideoEncodingProperties() { return new VideoEncodingProperties(); }
    }

    public sealed class EmbeddedAudioTrack
    {
        EmbeddedAudioTrack() { }
    }

    public sealed class MediaComposition
    {
        public IList<MediaClip> Clips { get; } = new List<MediaClip>();

        // No encoder stands behind the stand-in, so every render fails with CodecNotFound.
        public IAsyncOperation<TranscodeFailureReason> RenderToFileAsync(StorageFile destination, MediaTrimmingPreference trimmingPreference, MediaEncodingProfile encodingProfile)
        {
            return new AsyncOperation<TranscodeFailureReason>(() => TranscodeFailureReason.CodecNotFound);
        }
    }

    public enum MediaTrimmingPreference { Fast = 0 }
}

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { Vga = 6 }

    public sealed class MediaEncodingProfile
    {
        // The profile carries only what the caller sets; no encoder reads the quality.
        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality)
        {
            return new MediaEncodingProfile { Video = new VideoEncodingProperties() };
        }

        public VideoEncodingProperties Video { get; set; }
        public AudioEncodingProperties Audio { get; set; }
    }

    public sealed class VideoEncodingProperties
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint Bitrate { get; set; }
        public MediaRatio FrameRate { get; } = new MediaRatio();
    }

    public sealed class MediaRatio
    {
        public uint Numerator { get; set; }
        public uint Denominator { get; set; }
    }

    public sealed class AudioEncodingProperties
    {
        public static AudioEncodingProperties CreateAac(uint sampleRate, uint channelCount, uint bitrate)
        {
            return new AudioEncodingProperties { SampleRate = sampleRate, ChannelCount = channelCount, Bitrate = bitrate };
        }

        public uint SampleRate { get; private set; }
        public uint ChannelCount { get; private set; }
        public uint Bitrate { get; private set; }
    }
}

namespace Windows.Media.Transcoding
{
    public enum TranscodeFailureReason { None = 0, CodecNotFound = 3 }
}

/*
 * Groups a stream's direction with its video, audio and image profiles in default sequential
 * layout.
 */
namespace garvafen.Model
{
    public struct StreamProperties
    {
        public StreamDirection direction;
        public VideoProfile video_profile;
        public AudioProfile audio_profile;
        public ImageProfile image_profile;
    }
}

/*
 * YouTube section; it is inactive by default and prefers an MP4 stream when one is available.
 */
namespace MultiMediaCenter
{
    public class YouTubeConfiguration
    {
        public YouTubeConfiguration()
        {
            UseMp4StreamIfAvailable = true;
        }
        
        public bool IsActive { get; set; }
        public bool UseMp4StreamIfAvailable { get; set; }
    }
}

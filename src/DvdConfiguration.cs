/*
 * DVD section; a null DvdPlayer means no external DVD player is chosen.
 */
namespace MultiMediaCenter
{
    public class DvdConfiguration
    {
        public ExternalVideoPlayer? DvdPlayer { get; set; }
        public DvdConfiguration()
        {
            DvdPlayer = null;
        }
        
        public bool IsActive { get; set; }
    }
}

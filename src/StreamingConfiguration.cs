/*
 * Streaming section with one IsActive flag, off by default.
 */
namespace MultiMediaCenter
{
    public class StreamingConfiguration
    {
        public StreamingConfiguration()
        {
            this.IsActive = false;
        }
        
        public bool IsActive { get; set; }
    }
}

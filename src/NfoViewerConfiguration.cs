/*
 * NFO viewer section holding one ConversionString, null by default.
 */
namespace MultiMediaCenter
{

    public class NfoViewerConfiguration
    {
        public string ConversionString { get; set; }
    }
}

/*
 * Main menu section; ExitAction defaults to the string "None".
 */
namespace MultiMediaCenter
{
    public class MainMenuConfiguration
    {
        public string ExitAction { get; set; }

        public MainMenuConfiguration()
        {
            ExitAction = "None";
        }
    }
}

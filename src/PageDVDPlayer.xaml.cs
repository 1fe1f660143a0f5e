/*
 * Drives a DVD player element on a WPF page from remote-control or keyboard buttons and from a
 * right-click menu, and shows a fading label naming each action. The constructor gives the player
 * and the main grid each their own menu, with entries to go back, minimize or exit. Start must be
 * called before button presses reach the handler, which maps each button to a player call and a
 * message. ShowMessage fades the label in, and its completion handler then fades it out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MultiMediaCenter.RemoteControl;
using WPFMediaKit.DirectShow.Controls;
using WPFMediaKit.DirectShow.MediaPlayers;
using System.Windows.Threading;
using System.Timers;

namespace MultiMediaCenter
{
    /// <summary>
    /// Interaction logic for PageDVDPlayer.xaml
    /// </summary>
    public partial class PageDVDPlayer : Page
    {
        public PageDVDPlayer()
        {
            this.InitializeComponent();
            // MakeContextMenu is called once per element, so the player and the grid each get a
            // separate menu instance.
            this.dvdPlayer.ContextMenu = this.MakeContextMenu();
            this.GridMain.ContextMenu = this.MakeContextMenu();
        }

        private ContextMenu MakeContextMenu()
        {
            var contextMenu = Utility.GetContextMenu();

            MenuItem menuItem = Utility.MakeMenuItem("Main menu");
            menuItem.Click += (sender, e) =>
            {
                // Playback is stopped before going back, the same order the Clear and Back buttons
                // use.
                this.dvdPlayer.Stop();
                StateNavigator.NavigateBack();
            };
            contextMenu.Items.Add(menuItem);

            menuItem = Utility.MakeMenuItem("Minimize");
            menuItem.Click += (sender, e) => StateNavigator.Minimize();
            contextMenu.Items.Add(menuItem);

            menuItem = Utility.MakeMenuItem("Exit");
            menuItem.Click += (sender, e) => StateNavigator.Exit();
            contextMenu.Items.Add(menuItem);

            return contextMenu;
        }


        public void Start()
        {
            // The handler is registered here, not in the constructor, so button presses only reach
            // this page after Start runs.
            StateNavigator.AddRemoteButtonPressedEvent(this.RemoteOrKeyboard_ButtonPressed);
        }

        private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
        {
            // Buttons not matched by any branch below are ignored.
            if (e.Button == MediaCenterButton.Play)
            {
                this.dvdPlayer.Play();
                this.ShowMessage("Play");
            }
            else if (e.Button == MediaCenterButton.Pause)
            {
                this.dvdPlayer.Pause();
                this.ShowMessage("Pause");
            }
            else if (e.Button == MediaCenterButton.Stop)
            {
                this.dvdPlayer.Stop();
                this.ShowMessage("Stop");
            }
            else if (e.Button == MediaCenterButton.PreviousTrack)
            {
                this.dvdPlayer.PlayPreviousChapter();
                this.ShowMessage("Previous chapter");
            }
            else if (e.Button == MediaCenterButton.NextTrack)
            {
                this.dvdPlayer.PlayNextChapter();
                this.ShowMessage("Next chapter");
            }
            else if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
            {
                this.dvdPlayer.Stop();
                StateNavigator.NavigateBack();
            }
            else if (e.Button == MediaCenterButton.VolumeUp || e.Button == MediaCenterButton.Up)
            {
                // Volume moves in steps of 0.01 and is held at 1; at 0.995, adding 0.01 would pass
                // 1, so it is set to exactly 1.
                if (this.dvdPlayer.Volume + 0.01 < 1)
                    this.dvdPlayer.Volume += 0.01;
                else
                    this.dvdPlayer.Volume = 1;
                // The message shows the volume as a percentage, so 0.5 is shown as "50%".
                this.ShowMessage("Volume: " + (this.dvdPlayer.Volume * 100.0).ToString() + "%");
            }
            else if (e.Button == MediaCenterButton.VolumeDown || e.Button == MediaCenterButton.Down)
            {
                // Volume is held at 0; at 0.005, subtracting 0.01 would go below 0, so it is set
                // to 0.
                if (this.dvdPlayer.Volume - 0.01 > 0)
                    this.dvdPlayer.Volume -= 0.01;
                else 
                    this.dvdPlayer.Volume = 0;
                this.ShowMessage("Volume: " + (this.dvdPlayer.Volume * 100.0).ToString() + "%");
            }
        }

        private void ShowMessage(string message)
        {
            this.LabelMessage.Content = message;
            // The fade-in always starts from 0, so a new message restarts the fade even if an
            // earlier one is still showing.
            var fadein = new System.Windows.Media.Animation.DoubleAnimation(0.0, 0.8, new Duration(TimeSpan.FromSeconds(1)));
            fadein.Completed += this.ShowMessage_Completed;
            this.LabelMessage.BeginAnimation(System.Windows.Controls.Label.OpacityProperty, fadein);
        }

        void ShowMessage_Completed(object sender, EventArgs e)
        {
            // Only a target value is given, so the fade-out starts from the label's current
            // opacity, which is 0.8 after the fade-in, and reaches 0 over 2.5 seconds.
            var fadeout = new System.Windows.Media.Animation.DoubleAnimation(0.0, new Duration(TimeSpan.FromSeconds(2.5)));
            this.LabelMessage.BeginAnimation(System.Windows.Controls.Label.OpacityProperty, fadeout);
        }
    }
}

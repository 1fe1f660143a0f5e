/*
 * On-screen keyboard page that builds text in TextBoxInput from button presses and edits it with
 * delete, case, clear and copy buttons. Letter and digit keys append whatever caption they
 * currently show, so caps lock changes what they type by rewriting those captions rather than by
 * keeping a separate flag. Symbol keys append fixed strings. The close button and the remote's
 * Back and Clear buttons return to the previous page through StateNavigator, but the remote
 * buttons only do so once Start has been called, because the constructor wires only the on-screen
 * keys.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MultiMediaCenter.RemoteControl;

namespace MultiMediaCenter
{
    public partial class PageKeyboard : Page 
    {
        public PageKeyboard()
        {
            // This must run before the handler wiring below, because it creates the ButtonKey
            // fields; wiring them first would hit null references.
            InitializeComponent();

            // All the button event handles
            ButtonKey0.Click += (b, c) => { InputAdd(ButtonKey0); };
            // Letter and digit keys pass the button itself rather than a fixed string, so what
            // they type is read from the caption at click time and follows the caps lock state.
            ButtonKey1.Click += (b, c) => { InputAdd(ButtonKey1); };
            ButtonKey2.Click += (b, c) => { InputAdd(ButtonKey2); };
            ButtonKey3.Click += (b, c) => { InputAdd(ButtonKey3); };
            ButtonKey4.Click += (b, c) => { InputAdd(ButtonKey4); };
            ButtonKey5.Click += (b, c) => { InputAdd(ButtonKey5); };
            ButtonKey6.Click += (b, c) => { InputAdd(ButtonKey6); };
            ButtonKey7.Click += (b, c) => { InputAdd(ButtonKey7); };
            ButtonKey8.Click += (b, c) => { InputAdd(ButtonKey8); };
            ButtonKey9.Click += (b, c) => { InputAdd(ButtonKey9); };
            ButtonKeyA.Click += (b, c) => { InputAdd(ButtonKeyA); };
            ButtonKeyB.Click += (b, c) => { InputAdd(ButtonKeyB); };
            ButtonKeyC.Click += (b, c) => { InputAdd(ButtonKeyC); };
            ButtonKeyD.Click += (b, c) => { InputAdd(ButtonKeyD); };
            ButtonKeyE.Click += (b, c) => { InputAdd(ButtonKeyE); };
            ButtonKeyF.Click += (b, c) => { InputAdd(ButtonKeyF); };
            ButtonKeyG.Click += (b, c) => { InputAdd(ButtonKeyG); };
            ButtonKeyH.Click += (b, c) => { InputAdd(ButtonKeyH); };
            ButtonKeyI.Click += (b, c) => { InputAdd(ButtonKeyI); };
            ButtonKeyJ.Click += (b, c) => { InputAdd(ButtonKeyJ); };
            ButtonKeyK.Click += (b, c) => { InputAdd(ButtonKeyK); };
            ButtonKeyL.Click += (b, c) => { InputAdd(ButtonKeyL); };
            ButtonKeyM.Click += (b, c) => { InputAdd(ButtonKeyM); };
            ButtonKeyN.Click += (b, c) => { InputAdd(ButtonKeyN); };
            ButtonKeyO.Click += (b, c) => { InputAdd(ButtonKeyO); };
            ButtonKeyP.Click += (b, c) => { InputAdd(ButtonKeyP); };
            ButtonKeyQ.Click += (b, c) => { InputAdd(ButtonKeyQ); };
            ButtonKeyR.Click += (b, c) => { InputAdd(ButtonKeyR); };
            ButtonKeyS.Click += (b, c) => { InputAdd(ButtonKeyS); };
            ButtonKeyT.Click += (b, c) => { InputAdd(ButtonKeyT); };
            ButtonKeyU.Click += (b, c) => { InputAdd(ButtonKeyU); };
            ButtonKeyV.Click += (b, c) => { InputAdd(ButtonKeyV); };
            ButtonKeyW.Click += (b, c) => { InputAdd(ButtonKeyW); };
            ButtonKeyX.Click += (b, c) => { InputAdd(ButtonKeyX); };
            ButtonKeyY.Click += (b, c) => { InputAdd(ButtonKeyY); };
            ButtonKeyZ.Click += (b, c) => { InputAdd(ButtonKeyZ); };
            // Symbol keys pass fixed strings, so their output does not depend on their captions
            // and caps lock never touches them.
            ButtonKeyUnderscore.Click += (b, c) => { InputAdd("_"); };
            ButtonKeyLine.Click += (b, c) => { InputAdd("-"); };
            ButtonKeyQuestion.Click += (b, c) => { InputAdd("?"); };
            ButtonKeyEx.Click += (b, c) => { InputAdd("!"); };
            ButtonKeyComma.Click += (b, c) => { InputAdd(","); };
            ButtonKeyDot.Click += (b, c) => { InputAdd("."); };
            ButtonKeySpace.Click += (b, c) => { InputAdd(" "); };
        }
         
        /// <summary>
        /// Text is always appended at the end of the box, whatever the caret position inside
        /// TextBoxInput.
        /// </summary>
        public void InputAdd(string input)
        {
            TextBoxInput.Text += input;
        }

        public void InputAdd(Button inputButton)
        {
            // The caption is read on each click, so after caps lock ButtonKeyA types "A" instead
            // of "a" without any other state being consulted.
            TextBoxInput.Text += inputButton.Content.ToString();
        }

        private void ButtonKeyDel_Click(object sender, RoutedEventArgs e)
        {
            // The guard stops Substring from being called with length -1 on empty text, which
            // would throw; with text "abc" the result is "ab".
            if (TextBoxInput.Text.Length > 0)
            {
                TextBoxInput.Text = TextBoxInput.Text.Substring(0, TextBoxInput.Text.Length - 1);
            }
        }

        private void ButtonLowercase_Click(object sender, RoutedEventArgs e)
        {
            // Only the existing text is changed; keys pressed afterwards still type in whatever
            // case their captions show.
            TextBoxInput.Text = TextBoxInput.Text.ToLower();
        }

        private void ButtonUppercase_Click(object sender, RoutedEventArgs e)
        {
            TextBoxInput.Text = TextBoxInput.Text.ToUpper();
        }

        private void ButtonCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // The whole current text is placed on the clipboard as plain text, including when it
            // is empty.
            Clipboard.SetData(DataFormats.Text, TextBoxInput.Text);
        }

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            TextBoxInput.Text = string.Empty;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Same result as the remote's Back or Clear button once Start has hooked the remote
            // handler.
            StateNavigator.NavigateBack();
        }

        /// <summary>
        /// The constructor does not do this, so the remote handler is only active after the owner
        /// of the page calls Start.
        /// </summary>
        public void Start()
        {
            StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);
        }

        void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
        {
            // The remote's Clear leaves the page instead of emptying the text, unlike the
            // on-screen Clear button; every other remote button is ignored here.
            if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
            {
                StateNavigator.NavigateBack();
            }
        }

        private void ButtonCapsLock_Click(object sender, RoutedEventArgs e)
        {
            // The caps state is judged from ButtonKeyA's caption alone: "a" means lower case, so
            // all 26 letters switch to upper; any other caption switches all of them to lower.
            if (ButtonKeyA.Content.ToString() == "a")
            {
                ButtonKeyA.Content = ButtonKeyA.Content.ToString().ToUpper();
                ButtonKeyB.Content = ButtonKeyB.Content.ToString().ToUpper();
                ButtonKeyC.Content = ButtonKeyC.Content.ToString().ToUpper();
                ButtonKeyD.Content = ButtonKeyD.Content.ToString().ToUpper();
                ButtonKeyE.Content = ButtonKeyE.Content.ToString().ToUpper();
                ButtonKeyF.Content = ButtonKeyF.Content.ToString().ToUpper();
                ButtonKeyG.Content = ButtonKeyG.Content.ToString().ToUpper();
                ButtonKeyH.Content = ButtonKeyH.Content.ToString().ToUpper();
                ButtonKeyI.Content = ButtonKeyI.Content.ToString().ToUpper();
                ButtonKeyJ.Content = ButtonKeyJ.Content.ToString().ToUpper();
                ButtonKeyK.Content = ButtonKeyK.Content.ToString().ToUpper();
                ButtonKeyL.Content = ButtonKeyL.Content.ToString().ToUpper();
                ButtonKeyM.Content = ButtonKeyM.Content.ToString().ToUpper();
                ButtonKeyN.Content = ButtonKeyN.Content.ToString().ToUpper();
                ButtonKeyO.Content = ButtonKeyO.Content.ToString().ToUpper();
                ButtonKeyP.Content = ButtonKeyP.Content.ToString().ToUpper();
                ButtonKeyQ.Content = ButtonKeyQ.Content.ToString().ToUpper();
                ButtonKeyR.Content = ButtonKeyR.Content.ToString().ToUpper();
                ButtonKeyS.Content = ButtonKeyS.Content.ToString().ToUpper();
                ButtonKeyT.Content = ButtonKeyT.Content.ToString().ToUpper();
                ButtonKeyU.Content = ButtonKeyU.Content.ToString().ToUpper();
                ButtonKeyV.Content = ButtonKeyV.Content.ToString().ToUpper();
                ButtonKeyW.Content = ButtonKeyW.Content.ToString().ToUpper();
                ButtonKeyX.Content = ButtonKeyX.Content.ToString().ToUpper();
                ButtonKeyY.Content = ButtonKeyY.Content.ToString().ToUpper();
                ButtonKeyZ.Content = ButtonKeyZ.Content.ToString().ToUpper();
            }
            else
            {
                // This branch lowers every letter, which also brings the keys back in line if some
                // captions were upper and others lower.
                ButtonKeyA.Content = ButtonKeyA.Content.ToString().ToLower();
                ButtonKeyB.Content = ButtonKeyB.Content.ToString().ToLower();
                ButtonKeyC.Content = ButtonKeyC.Content.ToString().ToLower();
                ButtonKeyD.Content = ButtonKeyD.Content.ToString().ToLower();
                ButtonKeyE.Content = ButtonKeyE.Content.ToString().ToLower();
                ButtonKeyF.Content = ButtonKeyF.Content.ToString().ToLower();
                ButtonKeyG.Content = ButtonKeyG.Content.ToString().ToLower();
                ButtonKeyH.Content = ButtonKeyH.Content.ToString().ToLower();
                ButtonKeyI.Content = ButtonKeyI.Content.ToString().ToLower();
                ButtonKeyJ.Content = ButtonKeyJ.Content.ToString().ToLower();
                ButtonKeyK.Content = ButtonKeyK.Content.ToString().ToLower();
                ButtonKeyL.Content = ButtonKeyL.Content.ToString().ToLower();
                ButtonKeyM.Content = ButtonKeyM.Content.ToString().ToLower();
                ButtonKeyN.Content = ButtonKeyN.Content.ToString().ToLower();
                ButtonKeyO.Content = ButtonKeyO.Content.ToString().ToLower();
                ButtonKeyP.Content = ButtonKeyP.Content.ToString().ToLower();
                ButtonKeyQ.Content = ButtonKeyQ.Content.ToString().ToLower();
                ButtonKeyR.Content = ButtonKeyR.Content.ToString().ToLower();
                ButtonKeyS.Content = ButtonKeyS.Content.ToString().ToLower();
                ButtonKeyT.Content = ButtonKeyT.Content.ToString().ToLower();
                ButtonKeyU.Content = ButtonKeyU.Content.ToString().ToLower();
                ButtonKeyV.Content = ButtonKeyV.Content.ToString().ToLower();
                ButtonKeyW.Content = ButtonKeyW.Content.ToString().ToLower();
                ButtonKeyX.Content = ButtonKeyX.Content.ToString().ToLower();
                ButtonKeyY.Content = ButtonKeyY.Content.ToString().ToLower();
                ButtonKeyZ.Content = ButtonKeyZ.Content.ToString().ToLower();
            }
        }

        /// <summary>
        /// Trims, lowers everything, then upper-cases the first character and each one that follows
        /// a space; "  hELLo  wORLD " becomes "Hello  World". Only spaces count as word breaks, so
        /// "foo-bar" becomes "Foo-bar", and empty or all-space text yields an empty string because
        /// the loop never runs.
        /// </summary>
        private void ButtonPropercase_Click(object sender, RoutedEventArgs e)
        {
            string input = TextBoxInput.Text.Trim().ToLower();

            string outPut = string.Empty;
            for (int i = 0; i < input.Length; i++)
            {
                if (i == 0)
                {
                    // The first character is assigned rather than appended, which starts outPut
                    // fresh from the trimmed input.
                    outPut = input[i].ToString().ToUpper();
                }
                else if (input[i - 1] == ' ')
                {
                    // A repeated space is upper-cased to itself, so the first letter after a run
                    // of spaces is still capitalised, as with "hello  world".
                    outPut = outPut + input[i].ToString().ToUpper();
                }
                else
                {
                    outPut = outPut + input[i].ToString();
                }
            }

            TextBoxInput.Text = outPut;
        }
    }
}

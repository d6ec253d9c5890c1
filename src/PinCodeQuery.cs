/*
 * Builds a popup in code with a localized title, a password box and an OK button. Show opens it.
 * OK copies the typed password into Passcode, closes the popup and raises PasscodeUpdate so a
 * listener can then read Passcode. The same popup and box are reused, so showing it again keeps
 * what was typed before.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Switch.Resources;

namespace SwitchUtils
{
    /// <summary>
    /// Asks for the OBEX passcode that the old phone challenges with: a popup with a title, a password box and
    /// an OK button.
    /// </summary>
    public class PinCodeQuery
    {
        private readonly Popup mPopup = new Popup();
        private readonly PasswordBox mPasscodeBox = new PasswordBox { Name = "PasscodeBox" };

        public PinCodeQuery()
        {
            Button okButton = new Button { Name = "OkButton", Content = "OK" };
            okButton.Click += OkButton_Click;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Name = "PinCodeTitle", Text = L10n.text_switch_obex_pin });
            panel.Children.Add(mPasscodeBox);
            panel.Children.Add(okButton);
            mPopup.Child = panel;
        }

        public string Passcode { get; private set; }

        public event RoutedEventHandler PasscodeUpdate;

        public void Show()
        {
            mPopup.IsOpen = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Before the first OK, Passcode is null. After that it holds the last confirmed text,
            // which may be empty.
            Passcode = mPasscodeBox.Password;
            mPopup.IsOpen = false;
            if (PasscodeUpdate != null)
            {
                PasscodeUpdate(this, e);
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Torritix.AddIns.ViewAddIn.CalsaRo;

namespace Torritix.AddIns.TorritixAddIn.Security
{
    /// <summary>
    /// The window that asks the user for the appliance password.
    /// </summary>
    public class Login : Window
    {
        /// <summary>
        /// This starts true and only LoginClick sets it to false.
        /// </summary>
        public bool loginWindowRequired = true;
        public string tejasPassword;
        public PasswordBox PasswordBox = new PasswordBox();
        public event EventHandler ThrowEvent;
        private TextBlock message = new TextBlock();

        /// <summary>
        /// Builds the window for the user; its title names the appliance of the handler.
        /// </summary>
        public Login(string userName, PowershellHandlerClass powershellHandler)
        {
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Button loginButton = new Button { Content = "Log in", IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
            loginButton.Click += LoginClick;
            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "User name: " + userName });
            panel.Children.Add(new TextBlock { Text = "Appliance password:" });
            panel.Children.Add(PasswordBox);
            panel.Children.Add(message);
            panel.Children.Add(loginButton);
            Content = panel;
            // The title is set on every activation rather than in the constructor. It is empty
            // until the window is first activated, and it shows serverPath as it is at that
            // moment.
            Activated += (sender, args) =>
            {
                Title = "Log in to OpenManage Integration appliance " + powershellHandler.serverPath;
            };
        }

        /// <summary>
        /// Keeps the password, hides the window and tells the plugin; an empty password is refused.
        /// </summary>
        private void LoginClick(object sender, RoutedEventArgs e)
        {
            // Only an empty password is refused. A password of spaces is accepted.
            if (PasswordBox.Password.Length == 0)
            {
                message.Text = "Enter the appliance password.";
                return;
            }
            Helper.log.Info("Password entered; logging in to the appliance");
            message.Text = string.Empty;
            // The password and the flag are set before ThrowEvent so that handlers see them.
            tejasPassword = PasswordBox.Password;
            loginWindowRequired = false;
            Hide();
            // With no subscriber, the login ends silently.
            if (ThrowEvent != null)
            {
                ThrowEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Hides the window instead of closing it, so that the plugin can show it again for the next scope.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Close() also lands here, so the same window is reused. Its PasswordBox still holds
            // the previous password when it is shown again.
            e.Cancel = true;
            Hide();
        }
    }
}

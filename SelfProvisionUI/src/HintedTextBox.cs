/*
 * Shows either an inner TextBox or an inner PasswordBox and mirrors it with the Text or Password
 * dependency property, both two-way by default. Typing pushes the box's value into the property,
 * and a property change calls ShowText or ShowPassword, which touch the box only when needed.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SelfProvisionUI
{
    /// <summary>
    /// A text entry box: a password box when its Password is bound (the secret stays in a
    /// SecureString), else a text box for Text. Setting the bound value from outside (null or
    /// empty) clears the box.
    /// </summary>
    public class HintedTextBox : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text",
            typeof(string), typeof(HintedTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((HintedTextBox)d).ShowText()));

        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password",
            typeof(SecureString), typeof(HintedTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((HintedTextBox)d).ShowPassword()));

        readonly TextBox textBox = new TextBox();
        readonly PasswordBox passwordBox = new PasswordBox();

        public HintedTextBox()
        {
            // The control itself takes no focus and no tab stop, leaving both to the inner box.
            Focusable = false;
            IsTabStop = false;
            Content = textBox;
            // Setting Text here runs ShowText, which finds the box already equal and leaves its
            // text and caret alone.
            textBox.TextChanged += (sender, e) => Text = textBox.Text;
            passwordBox.PasswordChanged += (sender, e) => Password = passwordBox.SecurePassword;
            Loaded += (sender, e) =>
            {
                // This is checked only at Loaded, so a Password binding made later leaves the text
                // box showing.
                if (BindingOperations.IsDataBound(this, PasswordProperty))
                    Content = passwordBox;
            };
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public SecureString Password
        {
            get { return (SecureString)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        void ShowText()
        {
            if (textBox.Text != (Text ?? ""))
                textBox.Text = Text ?? "";
        }

        void ShowPassword()
        {
            // Only clearing reaches the box: a non-empty SecureString set from outside is not
            // shown.
            if (Password == null || Password.Length == 0)
                passwordBox.Clear();
        }
    }
}

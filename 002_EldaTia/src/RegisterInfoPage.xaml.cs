/*
 * The registration form inside a BasePopup. On load it finds the popup and, for a QQ user, fills
 * in the nickname and gender from RegUserPrefs. On register it checks the e-mail, password and
 * nickname locally and sends every field to userRegister. On success it logs in and moves to
 * RegisterOverPage with the e-mail.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>
    /// The registration form, for an e-mail account or for a QQ login that has no account yet
    /// (QQLoginPage has then put the QQ nickname and gender in the preferences).
    /// </summary>
    public partial class RegisterInfoPage : UserControl
    {
        private DependencyObject baseParent;

        public RegisterInfoPage()
        {
            InitializeComponent();
        }

        private void controlLoaded(object sender, RoutedEventArgs e)
        {
            baseParent = this;
            while (!(baseParent is BasePopup))
            {
                baseParent = LogicalTreeHelper.GetParent(baseParent);
            }
            // Only QQ has given a nickname and gender; userType is set after the page is built.
            if (RegUserPrefs.Instance.userType == UserType.qq.ToString())
            {
                nicknameBox.Text = RegUserPrefs.Instance.userNickName;
                // Gender 0 is male and 1 is female; any other value leaves both unchecked.
                maleRadio.IsChecked = RegUserPrefs.Instance.gender == 0;
                femaleRadio.IsChecked = RegUserPrefs.Instance.gender == 1;
            }
        }

        private void registerClick(object sender, RoutedEventArgs e)
        {
            string email = emailBox.Text;
            if (!AccountMangement.IsValidEmail(email))
            {
                showError("EmailFormatError");
                return;
            }
            // Only the length is checked: at least 6 characters.
            if (passwordBox.Password.Length < 6)
            {
                showError("PasswordLengthError");
                return;
            }
            // The nickname needs 1 to 24 characters.
            if (nicknameBox.Text.Length == 0 || nicknameBox.Text.Length > 24)
            {
                showError("NicknameLengthError");
                return;
            }
            // Turns the radios back into the same codes: 0, 1, or -1 when neither is checked.
            int gender = maleRadio.IsChecked.Value ? 0 : femaleRadio.IsChecked.Value ? 1 : -1;
            // Each combo is sent as its selected index, -1 when nothing is chosen; the account
            // type comes from the preferences.
            int result = UserDataAPI.Instance.userRegister(email, passwordBox.Password, nicknameBox.Text,
                realnameBox.Text, phoneBox.Text, addressBox.Text, RegUserPrefs.Instance.userType,
                ageCombo.SelectedIndex.ToString(), gender.ToString(), professionCombo.SelectedIndex.ToString(),
                educationCombo.SelectedIndex.ToString(), salaryCombo.SelectedIndex.ToString(), locationCombo.SelectedIndex.ToString(),
                listOf(infoChannelBox.Text), listOf(suggestionBox.Text));
            // 2 is a network error, 3 an e-mail already taken and 0 success; any other code leaves
            // the form as it is.
            if (result == 2)
            {
                UserDataAPI.Instance.showNetworkError();
            }
            else if (result == 3)
            {
                showError("EmailAlreadyRegister");
            }
            else if (result == 0)
            {
                // userRegister stores only the token; logging in fills and saves the rest.
                UserDataAPI.Instance.userLogin(email, passwordBox.Password);
                // Called after userLogin has filled the account.
                MainWindow.Instance.loginEvent();
                ((BasePopup)baseParent).openOtherPage(new RegisterOverPage(), null, 370, 270, new Dictionary<string, object>() { { "Email", email } });
            }
        }

        private void showError(string key)
        {
            // A later error replaces the text; nothing here hides the block again.
            errorBlock.Text = (string)FindResource(key);
            errorBlock.Visibility = Visibility.Visible;
        }

        private static List<string> listOf(string text)
        {
            // An empty box sends an empty list, otherwise a list with one item.
            return text.Equals("") ? new List<string>() : new List<string>() { text };
        }
    }
}

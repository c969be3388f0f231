/*
 * Shows and edits the signed-in user's profile, which is stored in RegUserPrefs. The control swaps
 * between a read-only info region, a password-change region and an edit region. Each change
 * (password, profile edit, refresh after a QQ binding, verification mail) shows LoadingGrid and
 * runs a UserDataAPI call on a BackgroundWorker. The completion handler then reads the integer
 * result: 2 shows a network error, 1 returns quietly, some handlers check one extra code, and any
 * other value counts as success. New values are written into RegUserPrefs, saved and redrawn
 * through readUserPref only after that success, so local prefs follow the server call rather than
 * lead it.
 */
namespace EldaTia
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// AccountMangement.xaml 的交互逻辑
    /// </summary>
    public partial class AccountMangement : System.Windows.Controls.UserControl
    {
        public AccountMangement()
        {
            this.InitializeComponent();
            // The serial is read from element 1 of getPCSimpleInfo before the device check. It is
            // shown only when isMULCANDevice holds and the element is not an empty string;
            // otherwise the RecognizeFail resource text is shown.
            string serial = HardwareInfoCollect.Instance.getPCSimpleInfo()[1];
            if (!HardwareInfoCollect.isMULCANDevice)
            {
                this.serialBlock.Text = (string)this.FindResource("RecognizeFail");
            }
            else
            {
                this.serialBlock.Text = serial;
                if (serialBlock.Text.CompareTo("") == 0)
                {
                    this.serialBlock.Text = (string)this.FindResource("RecognizeFail");
                }
            }
            // readUserPref runs after InitializeComponent because it writes into named elements
            // and looks up resources that the XAML load creates.
            this.readUserPref();
        }

        /// <summary>
        /// Fills the read-only info region from RegUserPrefs. Text fields are copied directly,
        /// while five coded fields are indices into string arrays taken from resources. Depending
        /// on stored state it also hides the QQ bind and mail buttons or disables password change.
        /// It is called again after each successful edit or bind so the display matches the saved
        /// prefs.
        /// </summary>
        private void readUserPref()
        {
            this.emailBlock.Text = RegUserPrefs.Instance.userEmail;
            this.nicknameBlock.Text = RegUserPrefs.Instance.userNickName;
            this.realnameBlock.Text = RegUserPrefs.Instance.userRealName;
            this.phoneBlock.Text = RegUserPrefs.Instance.userPhone;
            this.addressBlock.Text = RegUserPrefs.Instance.userAddress;
            string[] salaryList = (string[])this.FindResource("SalaryList");
            string[] locationList = (string[])this.FindResource("LocationList");
            string[] ageList = (string[])this.FindResource("AgeList");
            string[] professionList = (string[])this.FindResource("ProfessionList");
            string[] educationList = (string[])this.FindResource("EducationList");
            string unfill = (string)this.FindResource("Unfilled");
            int gender = RegUserPrefs.Instance.gender;
            int salary = RegUserPrefs.Instance.salary;
            int location = RegUserPrefs.Instance.location;
            int age = RegUserPrefs.Instance.age;
            int profession = RegUserPrefs.Instance.profession;
            int education = RegUserPrefs.Instance.education;
            // Gender code: any negative value shows the Unfilled text, 0 shows Male, and every
            // positive value shows Female, so a stored 1 or 7 both read as Female.
            if (gender < 0)
            {
                this.genderBlock.Text = unfill;
            }
            else if (gender == 0)
            {
                this.genderBlock.Text = (string)this.FindResource("Male");
            }
            else
            {
                this.genderBlock.Text = (string)this.FindResource("Female");
            }
            // ElementAtOrDefault returns null for any index outside the array, negative ones
            // included, and null displays as Unfilled. With a five-entry SalaryList, salary -1 or
            // 5 both give Unfilled, while salary 2 shows the third entry.
            this.salaryBlock.Text = salaryList.ElementAtOrDefault(salary) == null ? unfill : salaryList.ElementAtOrDefault(salary);
            this.locationBlock.Text = locationList.ElementAtOrDefault(location) == null ? unfill : locationList.ElementAtOrDefault(location);
            this.ageBlock.Text = ageList.ElementAtOrDefault(age) == null ? unfill : ageList.ElementAtOrDefault(age);
            this.professionBLock.Text = professionList.ElementAtOrDefault(profession) == null ? unfill : professionList.ElementAtOrDefault(profession);
            this.educationBlock.Text = educationList.ElementAtOrDefault(education) == null ? unfill : educationList.ElementAtOrDefault(education);

            // A non-empty qqID marks the account as already bound, so the QQ field shows the Bound
            // text and the bind button is hidden.
            if (!RegUserPrefs.Instance.qqID.Equals(""))
            {
                this.qqIDBlock.Text = (string)this.FindResource("Bound");
                this.qqBindBtn.Visibility = Visibility.Hidden;
            }
            // Accounts whose userType equals the text of UserType.qq cannot change their password
            // here.
            if (RegUserPrefs.Instance.userType.Equals(UserType.qq.ToString()))
            {
                this.pwdChangeBtn.IsEnabled = false;
            }
            // Only the exact status "ok" counts as verified. Any other status keeps the send-mail
            // button and appends the Uncheck label in parentheses after the email.
            if (RegUserPrefs.Instance.EmailCheckStatus.Equals("ok"))
            {
                this.sendMailBtn.Visibility = Visibility.Hidden;
            }
            else
            {
                this.emailBlock.Text = RegUserPrefs.Instance.userEmail + " ( " + (string)this.FindResource("Uncheck") + " )";
            }
        }

        /************************ change password region ****************************/

        private void pwdChangeClick(object sender, RoutedEventArgs e)
        {
            this.infoDisplayRegion.Visibility = Visibility.Hidden;
            this.pwdChangeRegion.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Prefills the edit controls from stored prefs each time the region opens, so edits
        /// discarded on an earlier visit are overwritten.
        /// </summary>
        private void infoEditClick(object sender, RoutedEventArgs e)
        {
            this.infoDisplayRegion.Visibility = Visibility.Hidden;
            this.editInfoRegion.Visibility = Visibility.Visible;

            this.setHistoryInfo();
        }

        /// <summary>
        /// Shared handler for the save and cancel buttons of the password region. The sender is
        /// compared with savePwdBtn, so any other button acts as cancel and clears the boxes. Save
        /// starts the background update only when checkPasswordInfo passes, and the new password is
        /// the sole item in the worker argument.
        /// </summary>
        private void pwdEndEvent(object sender, RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.Button).Equals(this.savePwdBtn))
            {
                if (this.checkPasswordInfo())
                {
                    this.LoadingGrid.Visibility = Visibility.Visible;
                    List<object> list = new List<object>();
                    list.Add(this.newPwdBox.Password);
                    BackgroundWorker TaskThread = new BackgroundWorker();
                    TaskThread.DoWork += new DoWorkEventHandler(this.processChangePwd);
                    TaskThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.changePwdComplete);
                    TaskThread.RunWorkerAsync(list);
                }
            }
            else
            {
                this.clearPwdBlocks();
                this.infoDisplayRegion.Visibility = Visibility.Visible;
                this.pwdChangeRegion.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shared handler for the edit region's save and cancel buttons. On save, values go to the
        /// worker in a fixed order that processEdit reads by index: 0 email, 1 nickname, 2 age, 3
        /// gender, 4 profession, 5 education, 6 salary, 7 location, 8 real name, 9 phone, 10
        /// address. Cancel only swaps regions, and the edited text is replaced by setHistoryInfo on
        /// the next open.
        /// </summary>
        private void editEndEvent(object sender, RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.Button).Equals(this.saveEditBtn))
            {
                if (this.checkEditInfo())
                {
                    this.LoadingGrid.Visibility = Visibility.Visible;
                    // Gender stays -1 when neither radio button is checked, which readUserPref
                    // shows as Unfilled.
                    int gender = -1;
                    if (this.maleRadio.IsChecked.Value)
                    {
                        gender = 0;
                    }
                    else if (this.femaleRadio.IsChecked.Value)
                    {
                        gender = 1;
                    }

                    List<object> list = new List<object>();
                    list.Add(this.editEmail.Text);
                    list.Add(this.editNickName.Text);
                    list.Add(this.ageCombo.SelectedIndex.ToString());
                    list.Add(gender.ToString());
                    list.Add(this.professionCombo.SelectedIndex.ToString());
                    list.Add(this.educationCombo.SelectedIndex.ToString());
                    list.Add(this.salaryCombo.SelectedIndex.ToString());
                    list.Add(this.locationCombo.SelectedIndex.ToString());
                    list.Add(this.editRealName.Text);
                    list.Add(this.editPhone.Text);
                    list.Add(this.editAddress.Text);

                    BackgroundWorker TaskThread = new BackgroundWorker();
                    TaskThread.DoWork += new DoWorkEventHandler(this.processEdit);
                    TaskThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.editWorkComplete);
                    TaskThread.RunWorkerAsync(list);


                }
               
            }
            else
            {
                this.infoDisplayRegion.Visibility = Visibility.Visible;
                this.editInfoRegion.Visibility = Visibility.Hidden;

            }
        }

        /// <summary>
        /// Runs all three checks without stopping early, so every failing box gets its error text
        /// and a 1-pixel border at once, and boxes that now pass have theirs cleared. The old
        /// password must equal the stored userPassword. The new one needs at least 6 characters, so
        /// a 5-character entry fails, and the confirmation must match it exactly.
        /// </summary>
        private bool checkPasswordInfo()
        {
            bool checkPass = true;

            if (!this.oldPwdBox.Password.Equals(RegUserPrefs.Instance.userPassword))
            {
                this.pwdErrorBlock.Visibility = Visibility.Visible;
                this.oldPwdBox.BorderThickness = new Thickness(1, 1, 1, 1);
                checkPass = false;
            }
            else
            {
                this.pwdErrorBlock.Visibility = Visibility.Hidden;
                this.oldPwdBox.BorderThickness = new Thickness(0, 0, 0, 0);
            }

            if (this.newPwdBox.Password.Length < 6)
            {
                this.pwdLenErrorBlock.Visibility = Visibility.Visible;
                this.newPwdBox.BorderThickness = new Thickness(1, 1, 1, 1);
                checkPass = false;
            }
            else
            {
                this.pwdLenErrorBlock.Visibility = Visibility.Hidden;
                this.newPwdBox.BorderThickness = new Thickness(0, 0, 0, 0);
            }

            if (!this.newPwdBox.Password.Equals(this.reEnterPwdBox.Password))
            {
                this.pwdConErrorBLock.Visibility = Visibility.Visible;
                this.reEnterPwdBox.BorderThickness = new Thickness(1, 1, 1, 1);
                checkPass = false;
            }
            else
            {
                this.pwdConErrorBLock.Visibility = Visibility.Hidden;
                this.reEnterPwdBox.BorderThickness = new Thickness(0, 0, 0, 0);
            }

            return checkPass;
        }

        /// <summary>
        /// Enables save only while all three boxes are non-empty. The null checks cover events
        /// fired while InitializeComponent is still connecting named elements.
        /// </summary>
        private void passwordBoxChanged(object sender, RoutedEventArgs e)
        {
            if (this.oldPwdBox != null && this.newPwdBox != null && this.reEnterPwdBox != null)
            {
                if (!this.oldPwdBox.Password.Equals("") && !this.newPwdBox.Password.Equals("") && !this.reEnterPwdBox.Password.Equals(""))
                {
                    this.savePwdBtn.IsEnabled = true;
                }
                else
                {
                    this.savePwdBtn.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Sends a full profile update built from stored prefs, taking only the password from the
        /// worker argument; every other field is resent unchanged.
        /// </summary>
        private void processChangePwd(object sender, DoWorkEventArgs e)
        {
            var temp = e.Argument as List<object>;
            e.Result = UserDataAPI.Instance.userUpdateInfo(RegUserPrefs.Instance.userEmail, temp[0] as string, RegUserPrefs.Instance.userNickName,
                    RegUserPrefs.Instance.userRealName, RegUserPrefs.Instance.userPhone, RegUserPrefs.Instance.userAddress,
                RegUserPrefs.Instance.userType, RegUserPrefs.Instance.age.ToString(), RegUserPrefs.Instance.gender.ToString(),
                RegUserPrefs.Instance.profession.ToString(), RegUserPrefs.Instance.education.ToString(), RegUserPrefs.Instance.salary.ToString(), RegUserPrefs.Instance.location.ToString());
         
        }

        /// <summary>
        /// On success the new password is written to prefs before clearPwdBlocks runs. Clearing
        /// empties newPwdBox, so reading it afterwards would store an empty string.
        /// </summary>
        private void changePwdComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = (int)e.Result;
            this.LoadingGrid.Visibility = Visibility.Hidden;
            if (result.Equals(2))
            {
                //when error as network error
                UserDataAPI.Instance.showNetworkError();
                return;
            }
            else if (result.Equals(1))
            {
                return;
            }

            RegUserPrefs.Instance.userPassword = this.newPwdBox.Password;
            RegUserPrefs.Instance.Save();
            this.infoDisplayRegion.Visibility = Visibility.Visible;
            this.pwdChangeRegion.Visibility = Visibility.Hidden;
            this.clearPwdBlocks();
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property, so clearing the boxes does not by
        /// itself refresh the multi-bindings that drive hint visibility; UpdateTarget forces them
        /// to re-evaluate. Both hints must carry a MultiBinding on Visibility for these calls to
        /// work.
        /// </summary>
        void clearPwdBlocks()
        {
            this.oldPwdBox.Clear();
            this.newPwdBox.Clear();
            this.reEnterPwdBox.Clear();
            var binding1 = BindingOperations.GetMultiBindingExpression(this.newPwdHint, UIElement.VisibilityProperty);
            var binding2 = BindingOperations.GetMultiBindingExpression(this.confirmPwdHint, UIElement.VisibilityProperty);
            binding1.UpdateTarget();
            binding2.UpdateTarget();
        }

        /********************** Edit Info logic ******************/
        void setHistoryInfo()
        {
            // Any exception while prefilling is swallowed, leaving the remaining controls as they
            // were. Gender 0 checks the male button, 1 checks the female button, and any other
            // value leaves both unchecked. Combo indices are taken straight from prefs.
            try
            {
                this.editEmail.Text = RegUserPrefs.Instance.userEmail;
                this.editNickName.Text = RegUserPrefs.Instance.userNickName;
                this.editRealName.Text = RegUserPrefs.Instance.userRealName;
                this.editPhone.Text = RegUserPrefs.Instance.userPhone;
                this.editAddress.Text = RegUserPrefs.Instance.userAddress;

                int gender = RegUserPrefs.Instance.gender;
                this.maleRadio.IsChecked = gender == 0;
                this.femaleRadio.IsChecked = gender == 1;
                this.salaryCombo.SelectedIndex = RegUserPrefs.Instance.salary;
                this.locationCombo.SelectedIndex = RegUserPrefs.Instance.location;
                this.ageCombo.SelectedIndex = RegUserPrefs.Instance.age;
                this.professionCombo.SelectedIndex = RegUserPrefs.Instance.profession;
                this.educationCombo.SelectedIndex = RegUserPrefs.Instance.education;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the edit controls back into RegUserPrefs and saves them. It is only called from
        /// editWorkComplete after the server accepted the same values, and it must run before
        /// readUserPref so the display shows them. Gender is derived the same way as in
        /// editEndEvent.
        /// </summary>
        void saveEditInfo()
        {
            RegUserPrefs.Instance.userEmail = this.editEmail.Text;
            RegUserPrefs.Instance.userNickName = this.editNickName.Text;
            RegUserPrefs.Instance.userRealName = this.editRealName.Text;
            RegUserPrefs.Instance.userPhone = this.editPhone.Text;
            RegUserPrefs.Instance.userAddress = this.editAddress.Text;

            int gender = -1;
            if (this.maleRadio.IsChecked.Value)
            {
                gender = 0;
            }
            else if (this.femaleRadio.IsChecked.Value)
            {
                gender = 1;
            }
            RegUserPrefs.Instance.gender = gender;
            RegUserPrefs.Instance.salary = this.salaryCombo.SelectedIndex;
            RegUserPrefs.Instance.location = this.locationCombo.SelectedIndex;
            RegUserPrefs.Instance.age = this.ageCombo.SelectedIndex;
            RegUserPrefs.Instance.profession = this.professionCombo.SelectedIndex;
            RegUserPrefs.Instance.education = this.educationCombo.SelectedIndex;
            RegUserPrefs.Instance.Save();
        }

        /// <summary>
        /// Save stays disabled while the nickname or email is empty. The null checks cover
        /// TextChanged firing during XAML load.
        /// </summary>
        void requiredBlockChange(object sender, TextChangedEventArgs e)
        {
            if(this.editEmail != null && this.editNickName != null)
            {
                if (this.editNickName.Text.Equals("") || this.editEmail.Text.Equals(""))
                {
                    this.saveEditBtn.IsEnabled = false;
                }
                else
                {
                    this.saveEditBtn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Checks content rather than presence: the email must pass IsValidEmail and the nickname
        /// may have at most 24 characters, so a 25-character name is rejected. Both checks always
        /// run, and each one sets or clears its own highlight.
        /// </summary>
        bool checkEditInfo()
        { 
            bool flag = true;
            if (!IsValidEmail(this.editEmail.Text))
            {
                flag = false;
                this.editEmail.BorderThickness = new Thickness(1, 1, 1, 1);
                this.editEmailError.Visibility = Visibility.Visible;
                // The error text is set here because editWorkComplete reuses the same block for
                // the already-registered message.
                this.editEmailError.Text = (string)this.FindResource("EmailFormatError");
            }
            else
            {
                this.editEmail.BorderThickness = new Thickness(0, 0, 0, 0);
                this.editEmailError.Visibility = Visibility.Hidden;
            }

            if (this.editNickName.Text.Length > 24)
            {
                flag = false;
                this.editNickName.BorderThickness = new Thickness(1, 1, 1, 1);
                this.editNickNameError.Visibility = Visibility.Visible;
            }
            else
            {
                this.editNickName.BorderThickness = new Thickness(0, 0, 0, 0);
                this.editNickNameError.Visibility = Visibility.Hidden;
            }

            return flag;
        }

        /// <summary>
        /// Maps the worker list into userUpdateInfo's argument order: email from index 0, the
        /// stored password, nickname from 1, real name, phone and address from 8 to 10, and the
        /// stored userType. Then come age, gender, profession, education, salary and location from
        /// 2 to 7. Both editEndEvent and bindCallback must build their lists in this layout.
        /// </summary>
        private void processEdit(object sender, DoWorkEventArgs e)
        {
            var temp = e.Argument as List<object>;
            e.Result = UserDataAPI.Instance.userUpdateInfo(temp[0] as string, RegUserPrefs.Instance.userPassword, temp[1] as string, 
                temp[8] as string, temp[9] as string, temp[10] as string, RegUserPrefs.Instance.userType,
                temp[2] as string, temp[3] as string, temp[4] as string, temp[5] as string, temp[6] as string, temp[7] as string);
        }

        /// <summary>
        /// Result 3 marks the email as already registered and reuses the email error block. On
        /// success the order matters: saveEditInfo stores the values, readUserPref redraws from
        /// them, and the main window refreshes its nickname.
        /// </summary>
        private void editWorkComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = (int)e.Result;
            this.LoadingGrid.Visibility = Visibility.Hidden;
            if (result.Equals(2))
            {
                //when error as network error
                UserDataAPI.Instance.showNetworkError();
                return;
            }
            else if (result.Equals(3))
            {
                this.editEmail.BorderThickness = new Thickness(1, 1, 1, 1);
                this.editEmailError.Visibility = Visibility.Visible;
                this.editEmailError.Text = (string)this.FindResource("EmailAlreadyRegister");
                return;
            }
            else if (result.Equals(1))
            {
                return;
            }

            this.saveEditInfo();
            this.readUserPref();
            MainWindow.Instance.updateNickName();
            this.infoDisplayRegion.Visibility = Visibility.Visible;
            this.editInfoRegion.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Accepts a quoted local part or one made of letters, digits and listed symbols that
        /// starts and ends with a letter or digit and has no doubled dots. The domain is a
        /// bracketed four-part dotted number or dot-separated labels ending in a 2 to 6 letter
        /// suffix. A new Regex is built on every call.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            Regex emailValid = new Regex(@"^(?(\"")(\"".+?\""@)|(([0-9a-zA-Z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-zA-Z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,6}))$");
            if (emailValid.Match(email).Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears stored prefs first, then climbs the logical tree to the nearest BasePopup and
        /// closes it, then logs out through the main window. The control must be hosted inside a
        /// BasePopup for this walk to end.
        /// </summary>
        private void dropAccountClick(object sender, RoutedEventArgs e)
        {
            RegUserPrefs.Instance.clear();
            DependencyObject parent = this;
            while (!(parent is BasePopup))
            {
                parent = System.Windows.LogicalTreeHelper.GetParent(parent);
            }
            (parent as BasePopup).closeBtnClick(sender, e);
            MainWindow.Instance.logoutEvent();
        }

        //bind qq number logic
        private void bindQQClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens a QQ login page in bind mode inside a new popup added to the main window's
            // PopupGrid. When that page raises callbackEvent, bindCallback refreshes the account.
            QQLoginPage qqLoginPage = new QQLoginPage();
            qqLoginPage.Margin = new System.Windows.Thickness(2.0, 40.0, 2.0, 0.0);
            qqLoginPage.setIsBind(true);
            qqLoginPage.callbackEvent += this.bindCallback;
            BasePopup qqPanel = new BasePopup(885, 600);
            qqPanel.addContentPage(qqLoginPage);
            qqPanel.closeEvent += closeQQ;
            MainWindow.Instance.PopupGrid.Children.Add(qqPanel);
        }

        /// <summary>
        /// Static so it can be attached to any popup's closeEvent. It removes the sender from
        /// PopupGrid only when the PageClose type is "close", so the sender must be the popup
        /// UserControl and e must be a PageClose.
        /// </summary>
        public static void closeQQ(object sender, EventArgs e)
        {
            if ((e as PageClose).type.Equals("close"))
            {
                MainWindow.Instance.PopupGrid.Children.Remove((System.Windows.Controls.UserControl)sender);
            }
        }

        void bindCallback(object sender, EventArgs e)
        {
            // Resends the whole stored profile through processEdit, so the list must keep
            // processEdit's index layout even though every value comes from prefs. Only the
            // completion handler differs from a normal edit.
            this.LoadingGrid.Visibility = Visibility.Visible;
            var list = new List<object>();
            list.Add(RegUserPrefs.Instance.userEmail);
            list.Add(RegUserPrefs.Instance.userNickName);
            list.Add(RegUserPrefs.Instance.age.ToString());
            list.Add(RegUserPrefs.Instance.gender.ToString());
            list.Add(RegUserPrefs.Instance.profession.ToString());
            list.Add(RegUserPrefs.Instance.education.ToString());
            list.Add(RegUserPrefs.Instance.salary.ToString());
            list.Add(RegUserPrefs.Instance.location.ToString());
            list.Add(RegUserPrefs.Instance.userRealName.ToString());
            list.Add(RegUserPrefs.Instance.userPhone.ToString());
            list.Add(RegUserPrefs.Instance.userAddress.ToString());

            BackgroundWorker TaskThread = new BackgroundWorker();
            TaskThread.DoWork += new DoWorkEventHandler(this.processEdit);
            TaskThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bindComplete);
            TaskThread.RunWorkerAsync(list);
        }

        /// <summary>
        /// Result 6 means the QQ account is already used elsewhere and shows that message. On
        /// success prefs are saved and readUserPref redraws, which hides the bind button once qqID
        /// is non-empty.
        /// </summary>
        private void bindComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = (int)e.Result;
            this.LoadingGrid.Visibility = Visibility.Hidden;
            if (result.Equals(2))
            {
                //when error as network error
                UserDataAPI.Instance.showNetworkError();
                return;
            }
            else if (result.Equals(6))
            {
                UserDataAPI.Instance.showError((string)this.FindResource("QQAlreadyUsed"));
                return;
            }
            else if (result.Equals(1))
            {
                return;
            }

            RegUserPrefs.Instance.Save();
            this.readUserPref();
            MainWindow.Instance.updateNickName();
        }

        /********************** email check logic **************/
        void sendMailClick(object sender, RoutedEventArgs e)
        {
            // Sends the verification mail in the background; no worker argument is passed because
            // sendCheckMail takes none.
            this.LoadingGrid.Visibility = Visibility.Visible;
            BackgroundWorker TaskThread = new BackgroundWorker();
            TaskThread.DoWork += new DoWorkEventHandler(this.processSend);
            TaskThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.sendComplete);
            TaskThread.RunWorkerAsync();
        }

        private void processSend(object sender, DoWorkEventArgs e)
        {
            e.Result = UserDataAPI.Instance.sendCheckMail();

        }

        /// <summary>
        /// Any result other than 2 or 1 shows a success message. The mail button stays visible
        /// until a later readUserPref finds the "ok" status.
        /// </summary>
        private void sendComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = (int)e.Result;
            this.LoadingGrid.Visibility = Visibility.Hidden;
            if (result.Equals(2))
            {
                //when error as network error
                UserDataAPI.Instance.showNetworkError();
                return;
            }
            else if (result.Equals(1))
            {
                return;
            }

          
            UserDataAPI.Instance.showSuccess();
        }
    }
}

/*
 * Keeps the current user's profile and update-check settings as values under one key in
 * HKEY_CURRENT_USER, and mirrors them in public fields of a lazily created shared instance.
 * Construction opens the key for writing and loads every value into the fields. When the key is
 * absent, construction creates it and writes only the update-check defaults. Callers edit the
 * fields and then call Save to write the profile values back, or call clear to blank them. The
 * password is the one value kept encrypted, through Crypt and Decrypt, while NewerVersionExist and
 * OTAVersion read the open key on each access.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;

namespace EldaTia
{
    public class RegUserPrefs
    {
        /// <summary>
        /// Names of the registry values; each value field below is read from and written to the
        /// value named here.
        /// </summary>
        private string UserEmailField = "UserEmail";

        private string UserNickNameField = "UserNickname";

        private string UserRealNameField = "UserRealName";

        private string UserPhoneField = "UserPhone";

        private string UserAddressField = "UserAddress";

        private string UserPasswordField = "UserPassword";

        private string UserTokenField = "UserToken";

        private string SerialNumberField = "SerialNumber";

        private string QQIDField = "QQID";

        private string QQTokenField = "QQToken";

        private string UserTypeField = "UserField";

        private string CheckStatusField = "CheckStatus";

        private string UserIDField = "UserID";

        private string GenderField = "Gender";

        private string SalaryField = "Salary";

        private string LocationField = "Location";

        private string AgeField = "Age";

        private string ProfessionField = "Profession";

        private string EducationField = "Education";

        private string DriverWaitUpdateField = "DriverWaitUpdate";

        private string NextCheckTimeField = "NextCheckTime";

        private string NewerVersionExistField = "NewerVersionExist";

        private string CheckIntervalField = "CheckInterval";

        private string OTAVersionField = "OTAVersion";

        /// <summary>
        /// Strings default to empty and integers to -1, which clear also writes, so -1 marks a
        /// value that is not set.
        /// </summary>
        public string userEmail = "";

        public string userNickName = "";

        public string userRealName = "";

        public string userAddress = "";

        public string userPhone = "";

        public string userPassword = "";

        public string userToken = "";

        public string serialNumber = "";

        public string qqID = "";

        public string qqToken = "";

        /// <summary>
        /// The constructor replaces this whenever the key exists, with an empty string if the value
        /// is absent.
        /// </summary>
        public string userType = UserType.torretro.ToString();

        public string EmailCheckStatus = "";

        public string group = "";

        public int userID = -1;

        public int gender = -1;

        public int salary = -1;

        public int location = -1;

        public int age = -1;

        public int profession = -1;

        public int education = -1;

        public int driverWaitUpdate = -1;

        /// <summary>
        /// The constructor reads this, but neither Save nor clear writes it; only the constructor's
        /// new-key branch stores its default.
        /// </summary>
        public int CheckInterval = 7;

        /// <summary>
        /// Left at construction time when the key is new, so NextCheckTimeExpire turns true as soon
        /// as the clock moves past that moment.
        /// </summary>
        private DateTime NextCheckTime = DateTime.Now;

        public bool NewerVersionExist
        {
            get
            {
                // Reads the key on every access rather than caching; a stored value that is not a
                // bool string makes bool.Parse throw FormatException.
                return bool.Parse(UserPrefs.GetValue(NewerVersionExistField, "false")
                    .ToString());
            }
        }

        public string OTAVersion
        {
            get
            {
                // Yields "ERROR" when the value is absent, the same text the constructor writes
                // for a new key.
                return UserPrefs.GetValue(OTAVersionField, "ERROR")
                    .ToString();
            }
        }

        public bool NextCheckTimeExpire
        {
            get
            {
                return NextCheckTime < DateTime.Now;
            }
        }

        /// <summary>
        /// Opened with write access in a field initializer, which runs before the constructor body,
        /// so the null test there tells whether the key already exists.
        /// </summary>
        private RegistryKey UserPrefs = Registry.CurrentUser.OpenSubKey(GamingWizardSettings.Constant.prefKey, true);

        private static RegUserPrefs instance;

        public static RegUserPrefs Instance
        {
            get
            {
                // Creates the instance on first access; later calls return the same object, so its
                // fields act as shared state.
                if (instance == null)
                {
                    instance = new RegUserPrefs();
                }
                return instance;
            }
        }

        public RegUserPrefs()
        {
            if (UserPrefs != null)
            {
                userEmail = UserPrefs.GetValue(UserEmailField, "")
                    .ToString();
                userNickName = UserPrefs.GetValue(UserNickNameField, "")
                    .ToString();
                userRealName = UserPrefs.GetValue(UserRealNameField, "")
                    .ToString();
                userPhone = UserPrefs.GetValue(UserPhoneField, "")
                    .ToString();
                userAddress = UserPrefs.GetValue(UserAddressField, "")
                    .ToString();
                // The stored text is a Base64 DPAPI blob that Decrypt turns back; an absent value
                // reads as empty and decrypts to empty.
                userPassword = Decrypt(UserPrefs.GetValue(UserPasswordField, "")
                    .ToString());
                userToken = UserPrefs.GetValue(UserTokenField, "")
                    .ToString();
                serialNumber = UserPrefs.GetValue(SerialNumberField, "")
                    .ToString();
                qqID = UserPrefs.GetValue(QQIDField, "")
                    .ToString();
                qqToken = UserPrefs.GetValue(QQTokenField, "")
                    .ToString();
                userType = UserPrefs.GetValue(UserTypeField, "")
                    .ToString();
                EmailCheckStatus = UserPrefs.GetValue(CheckStatusField, "")
                    .ToString();
                // Save writes integers as DWORDs, which come back boxed as int and pass through
                // ToString and int.Parse. The string "-1" default covers an absent value, while
                // non-numeric text would make int.Parse throw.
                userID = int.Parse(UserPrefs.GetValue(UserIDField, "-1")
                    .ToString());
                gender = int.Parse(UserPrefs.GetValue(GenderField, "-1")
                    .ToString());
                salary = int.Parse(UserPrefs.GetValue(SalaryField, "-1")
                    .ToString());
                location = int.Parse(UserPrefs.GetValue(LocationField, "-1")
                    .ToString());
                age = int.Parse(UserPrefs.GetValue(AgeField, "-1")
                    .ToString());
                profession = int.Parse(UserPrefs.GetValue(ProfessionField, "-1")
                    .ToString());
                education = int.Parse(UserPrefs.GetValue(EducationField, "-1")
                    .ToString());
                driverWaitUpdate = int.Parse(UserPrefs.GetValue(DriverWaitUpdateField, "-1")
                    .ToString());
                // A DateTime is stored in its string form, so this round trip through ToString and
                // DateTime.Parse relies on the current culture reading back what it wrote.
                NextCheckTime = DateTime.Parse(UserPrefs.GetValue(NextCheckTimeField, DateTime.Now)
                    .ToString());
                CheckInterval = int.Parse(UserPrefs.GetValue(CheckIntervalField, "7")
                    .ToString());
            }
            else
            {
                // A new key gets only the update-check defaults; the profile fields keep their
                // initializer values until Save writes them.
                UserPrefs = Registry.CurrentUser.CreateSubKey(GamingWizardSettings.Constant.prefKey);
                UserPrefs.SetValue(CheckIntervalField, "7");
                UserPrefs.SetValue(NextCheckTimeField, DateTime.Now);
                UserPrefs.SetValue(NewerVersionExistField, "false");
                UserPrefs.SetValue(OTAVersionField, "ERROR");
            }
        }

        public void Save()
        {
            // Opens its own handle instead of reusing UserPrefs and closes it at the end,
            // recreating the key if it was deleted after construction.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(GamingWizardSettings.Constant.prefKey, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(GamingWizardSettings.Constant.prefKey);
            }

            key.SetValue(UserEmailField, userEmail);
            key.SetValue(UserNickNameField, userNickName);
            // A null in these three fields is stored as an empty string.
            key.SetValue(UserRealNameField, userRealName == null ? "" : userRealName);
            key.SetValue(UserAddressField, userAddress == null ? "" : userAddress);
            key.SetValue(UserPhoneField, userPhone == null ? "" : userPhone);
            // The password is never stored as plain text; Crypt of an empty password still yields
            // a non-empty Base64 blob that decrypts to empty.
            key.SetValue(UserPasswordField, Crypt(userPassword));
            key.SetValue(UserTokenField, userToken);
            key.SetValue(SerialNumberField, serialNumber);
            key.SetValue(QQIDField, qqID);
            key.SetValue(QQTokenField, qqToken);
            key.SetValue(UserTypeField, userType);
            // A blank or whitespace-only status is saved as "UnChecked".
            key.SetValue(CheckStatusField, string.IsNullOrWhiteSpace(EmailCheckStatus) ?
                "UnChecked" : EmailCheckStatus);
            // Integers are stored as DWORD values, which the constructor parses back through
            // ToString.
            key.SetValue(UserIDField, userID);
            key.SetValue(GenderField, gender);
            key.SetValue(SalaryField, salary);
            key.SetValue(LocationField, location);
            key.SetValue(AgeField, age);
            key.SetValue(ProfessionField, profession);
            key.SetValue(EducationField, education);
            key.SetValue(DriverWaitUpdateField, driverWaitUpdate);
            key.Close();
        }

        /// <summary>
        /// Writes empty strings and -1 to the same values Save writes, then blanks fields in memory
        /// as well. NextCheckTime, CheckInterval and the two update values are left untouched.
        /// </summary>
        public void clear()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(GamingWizardSettings.Constant.prefKey, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(GamingWizardSettings.Constant.prefKey);
            }

            key.SetValue(UserEmailField, "");
            key.SetValue(UserNickNameField, "");
            key.SetValue(UserRealNameField, "");
            key.SetValue(UserAddressField, "");
            key.SetValue(UserPhoneField, "");
            // An empty stored password makes Decrypt return an empty string without calling
            // Unprotect.
            key.SetValue(UserPasswordField, "");
            key.SetValue(UserTokenField, "");
            key.SetValue(SerialNumberField, "");
            key.SetValue(QQIDField, "");
            key.SetValue(QQTokenField, "");
            key.SetValue(UserTypeField, "");
            key.SetValue(CheckStatusField, "");
            key.SetValue(UserIDField, -1);
            key.SetValue(GenderField, -1);
            key.SetValue(SalaryField, -1);
            key.SetValue(LocationField, -1);
            key.SetValue(AgeField, -1);
            key.SetValue(ProfessionField, -1);
            key.SetValue(EducationField, -1);
            key.SetValue(DriverWaitUpdateField, -1);
            key.Close();
            userEmail = "";
            userNickName = "";
            userRealName = "";
            userAddress = "";
            userPhone = "";
            userPassword = "";
            userToken = "";
            qqID = "";
            qqToken = "";
            userType = "";
            EmailCheckStatus = "";
            userID = -1;
            gender = -1;
            salary = -1;
            location = -1;
            age = -1;
            profession = -1;
            education = -1;
        }

        /// <summary>
        /// Encrypts with Windows DPAPI in the current user's scope: the UTF-16 bytes of text are
        /// protected with the fixed UTF-16 entropy string, then Base64-encoded so they fit a string
        /// value. Only the same Windows user, giving the same entropy, can reverse it; for example,
        /// "abc" becomes 6 input bytes and a much longer Base64 string.
        /// </summary>
        public static string Crypt(string text)
        {
            return Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.Unicode.GetBytes(text),
                    Encoding.Unicode.GetBytes("moremote"),
                    DataProtectionScope.CurrentUser
                    )
                );
        }

        public static string Decrypt(string text)
        {
            // Returns at once for empty input; any other text must be Base64 produced by Crypt.
            if (text == "")
            {
                return "";
            }
            else
            {
                // Reverses Crypt; malformed Base64 throws FormatException, and a blob from another
                // user or with other entropy makes Unprotect throw CryptographicException.
                return Encoding.Unicode.GetString(
                ProtectedData.Unprotect(
                    Convert.FromBase64String(text),
                    Encoding.Unicode.GetBytes("moremote"),
                    DataProtectionScope.CurrentUser
                    )
                );
            }
        }
    }
}

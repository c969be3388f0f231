/*
 * Wraps a remote account and device service behind one shared instance, with blocking HTTP calls
 * for register, login, token refresh, profile fetch and update, password reset, check-mail, log
 * and zip upload, model picture and preference lookup, and serial number lookup. Each call creates
 * its own HttpClient with a 10 second timeout, waits on the task's Result, and turns the outcome
 * into an int code, bool, string or null instead of throwing. Successful account calls write into
 * RegUserPrefs, and device calls write into ModelPreference. userLogin and qqLogin chain into
 * getUserInfo, which first reports the machine identity and then fetches the profile and saves it.
 * The show* methods put warning or success popups into MainWindow's popup grid, and closeHint
 * removes them again.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.IO;
using System.Windows;
using System.IO.Compression;
using GamingWizardSettings;

namespace EldaTia
{
    /// <summary>
    /// Status codes shared by the int-returning methods: 0 success, 1 other failure (the starting
    /// value, also kept when an unexpected exception is swallowed), and 2 an AggregateException.
    /// Task.Result wraps network errors and timeouts in that exception. The other codes depend on
    /// the method.
    /// </summary>
    public class UserDataAPI
    {
        /// <summary>
        /// Backing field for Instance. It is public, so code that assigns it directly skips the
        /// lazy creation in Instance.
        /// </summary>
        public static UserDataAPI instance;
        /// <summary>
        /// Filled by the constructor and read by showNetworkError, showUserInfoError and
        /// showSuccess. Those popups need an instance to have been built first, or this is still
        /// null when they index it.
        /// </summary>
        public static ResourceDictionary langDict = null;

        /// <summary>
        /// Copied from Constant.memberDomain when the type initializes. Each call reads it when it
        /// builds its URI, so a reassignment affects later requests. Model picture, model
        /// preference and serial number lookups use Constant.otaDomain instead.
        /// </summary>
        public static string baseUrl = Constant.memberDomain;


        /// <summary>
        /// Paths ending in "?" have their query string appended directly by string.Format. The
        /// others are request paths relative to BaseAddress, and registerUrl also serves as the
        /// base of the PUT path "/api/user/{id}".
        /// </summary>
        private static string loginUrl = "/oauth/login";
        private static string qqLoginUrl = "/api/qq/login?";
        private static string oauthUrl = "/oauth/access_token";
        private static string registerUrl = "/api/user";
        private static string infoUrl = "/api/user/me?";
        private static string resetUrl = "/api/reset_password?";
        private static string checkMailUrl = "/api/user/resend_mail_check?";
        /// <summary>
        /// Sent with the username and password in the password-grant forms of userLogin and
        /// refreshToken.
        /// </summary>
        private static string clientID = "YOUR_CLIENT_ID";
        private static string clientSecret = "YOUR_CLIENT_SECRET";
        private static string modelPictureUrl = "/api/model_picture/list?";
        private static string clientSerialNumberUrl = "/api/wifi_mac/list?";
        private static string modelRefUrl = "/api/score_ref/list?";
        private static string uploadEventUrl = "/api/event_log/upload_log?";
        private static string uploadLogUrl = "/api/event_log";
        private static string upload_user_id = "/api/user/upload_user_id?";




        /// <summary>
        /// Every construction reloads langDict from the zh-CN resource dictionary. Because langDict
        /// is static, building a second instance replaces the dictionary the first one used.
        /// </summary>
        public UserDataAPI() {
            langDict = Application.LoadComponent(new Uri("/GamingWizard;component/Language/zh-CN.xaml", UriKind.Relative)) as ResourceDictionary;
        }

        /// <summary>
        /// Lazily creates the shared instance on first access and returns the same one afterwards.
        /// </summary>
        public static UserDataAPI Instance {
            get {
                if (instance == null) {
                    instance = new UserDataAPI();
                }
                return instance;
            }
        }

        /// <summary>
        /// Posts a new account as JSON to registerUrl. Returns 0 on success and stores the returned
        /// access_token in RegUserPrefs, without calling Save and without setting the user id.
        /// Returns 3 when a 400 response body has an "email" key, 2 on network or timeout failure,
        /// and 1 otherwise. The QQ id and token already in RegUserPrefs are sent along, so an
        /// account started from qqLogin gets linked on register.
        /// </summary>
        public int userRegister(string email, string password, string nickname,
            string realname, string phone, string address, string userType,
            string age, string gender, string work, string edu, string income, string province,
            List<string> infoChannel, List<string> suggestion)
        {
            int result = 1;

            try
            {
                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);
                    apiClient.BaseAddress = new Uri(baseUrl);
                    apiClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    string opt1 = "";
                    string opt2 = "";
                    // Joins the list with ":", for example ["a","b","c"] becomes "a:b:c" and an
                    // empty list gives "". An empty leading element is dropped, because the next
                    // element replaces the still-empty string. A null list throws and ends in the
                    // generic catch with code 1.
                    foreach (string i in infoChannel)
                    {
                        opt1 = (opt1.Equals("")) ? i : opt1 + ":" + i;
                    }

                    foreach (string i in suggestion)
                    {
                        opt2 = (opt2.Equals("")) ? i : opt2 + ":" + i;
                    }

                    dynamic profile = new JObject();
                    profile.Add("user_type", userType); // user type 
                    
                    // Maps the UI gender code to the server form: "-1" becomes "", "0" becomes
                    // "m", and any other value becomes "f". getUserInfo applies the reverse
                    // mapping when it reads the profile back. A null gender throws here and yields
                    // code 1.
                    gender = (gender.Equals("-1")) ? "" : (gender.Equals("0")) ? "m" : "f";
                    profile.Add("gender", gender);
                    
                    profile.Add("age", age);
                    profile.Add("work", work);
                    profile.Add("edu", edu);
                    profile.Add("income", income);
                    profile.Add("province", province);
                    profile.Add("opt1", opt1);
                    profile.Add("opt2", opt2);
                    profile.Add("user_realname", realname);
                    profile.Add("user_phone", phone);
                    profile.Add("user_geo_location", address);

                    dynamic values = new JObject();
                    values.Add("name", nickname);
                    values.Add("email", email);
                    values.Add("group", "Normal_User");
                    values.Add("password", password);
                    values.Add("password_confirmation", password);
                    values.Add("qq_openid", RegUserPrefs.Instance.qqID);
                    values.Add("qq_token", RegUserPrefs.Instance.qqToken);
                    values.Add("wechat_openid", "");
                    values.Add("wechat_token", "");
                    values.Add("profile", profile);

                    // The JObject built through dynamic is serialized as the JSON body. The Accept
                    // header set above asks for a JSON reply.
                    HttpContent data = new StringContent(values.ToString(), System.Text.Encoding.UTF8, "application/json");
                    var responseTask = apiClient.PostAsync(registerUrl, data);
                    // Blocks the calling thread until the response arrives or the 10 second
                    // timeout cancels it. A cancellation surfaces as an AggregateException, which
                    // maps to code 2.
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;
                    Console.WriteLine("Register result : " + Convert.ToString(response.StatusCode));
                    if (response.IsSuccessStatusCode)
                    {
                        result = 0;
                        dynamic accessToken = JObject.Parse(resultContent);
                        Console.WriteLine("Post Test : ---- status code : " + Convert.ToString(response.StatusCode));
                        RegUserPrefs.Instance.userToken = accessToken["access_token"];
                    }
                    else
                    {
                        // Only a 400 response is examined. Its body must parse as JSON, or the
                        // parse throws and the method returns 1. Any other failing status also
                        // leaves 1.
                        if(response.StatusCode.Equals(System.Net.HttpStatusCode.BadRequest) )
                        {
                            var accessToken = JObject.Parse(resultContent);
                            if (accessToken["email"] != null)
                            {
                                result = 3;
                            }

                        }
                    }
                }
            }
            catch (AggregateException)
            {
                result = 2;
            }
            catch (Exception)
            {
            }

            return result;

        }

        /// <summary>
        /// Logs in with a password grant against loginUrl. Returns 0 on success, 4 when login
        /// succeeds but getUserInfo fails, 5 on a 404, 2 on network or timeout failure, and 1
        /// otherwise.
        /// </summary>
        public int userLogin(string userEmail, string userPassword, bool IsDefaultUser)
        {
            int result = 1;

            try
            {

                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);
                    apiClient.BaseAddress = new Uri(baseUrl);

                    // Form-encoded body holding the credentials plus the client id and secret.
                    // refreshToken sends the same fields to a different endpoint.
                    var values = new FormUrlEncodedContent(new[]{
                        new KeyValuePair<string, string>("username", userEmail),
                        new KeyValuePair<string, string>("password", userPassword),
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("client_id", clientID),
                        new KeyValuePair<string, string>("client_secret", clientSecret),
                    });


                    var responseTask = apiClient.PostAsync(loginUrl, values);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        result = 0;

                        JavaScriptSerializer js = new JavaScriptSerializer();
                        var accessToken = js.Deserialize<Dictionary<string, string>>(resultContent);

                        // With IsDefaultUser true, the token, id, email, password and QQ fields in
                        // RegUserPrefs are left unchanged. getUserInfo still runs with the new
                        // token and overwrites and saves the profile fields.
                        if (!IsDefaultUser) {

                            Console.WriteLine("Post Test : " + accessToken["id"] + " ---- status code : " + Convert.ToString(response.StatusCode));

                            RegUserPrefs.Instance.userToken = accessToken["access_token"];
                            RegUserPrefs.Instance.userID = int.Parse(accessToken["id"]);
                            RegUserPrefs.Instance.userEmail = userEmail;
                            RegUserPrefs.Instance.userPassword = userPassword;
                            // A response missing qq_openid or qq_token, or holding null for them,
                            // stores "" instead. This keeps userRegister and userUpdateInfo from
                            // sending a stale or null value.
                            RegUserPrefs.Instance.qqID = !accessToken.ContainsKey("qq_openid") || accessToken["qq_openid"] == null ? "" : accessToken["qq_openid"];
                            RegUserPrefs.Instance.qqToken = !accessToken.ContainsKey("qq_token") || accessToken["qq_token"] == null ? "" : accessToken["qq_token"];
                        }

                        // getUserInfo also reports this machine's serial, manufacturer and model
                        // before it fetches and saves the profile. Its false result turns an
                        // otherwise successful login into code 4.
                        if (!getUserInfo(accessToken["access_token"]))
                        {
                            result = 4;
                        }

                    }
                    else
                    {
                        // A 404 is the only failing status given its own code. Statuses such as
                        // 401 stay at 1.
                        if (response.StatusCode.Equals(System.Net.HttpStatusCode.NotFound))
                        {
                            result = 5;
                        }
                    }
                }

            }
            catch (AggregateException)
            {
                result = 2;
            }
            catch (Exception)
            {
                // A response without the user's id fails the login instead of passing it.
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Convenience overload that stores the login in RegUserPrefs, same as passing
        /// IsDefaultUser false.
        /// </summary>
        public int userLogin(string userEmail, string userPassword)
        {
            return userLogin(userEmail, userPassword, false);
        }

        /// <summary>
        /// Exchanges a QQ access token for a service login through a GET with the token in the
        /// query. It uses the same result codes as userLogin.
        /// </summary>
        public int qqLogin(string qqToken)
        {
            int result = 1;

            try
            {

                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);
                    apiClient.BaseAddress = new Uri(baseUrl);

                    var apiURL = qqLoginUrl + "access_token=" + qqToken;
                    var responseTask = apiClient.GetAsync(apiURL);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        result = 0;

                        JavaScriptSerializer js = new JavaScriptSerializer();
                        var accessToken = js.Deserialize<Dictionary<string, string>>(resultContent);

                        Console.WriteLine("Post Test : " + accessToken["id"] + " ---- status code : " + Convert.ToString(response.StatusCode));

                        // The email and name come straight from the login response. A response
                        // without one of these keys throws, and the catch returns 1 even though
                        // result was already 0.
                        RegUserPrefs.Instance.userToken = accessToken["access_token"];
                        RegUserPrefs.Instance.userID = int.Parse(accessToken["id"]);
                        RegUserPrefs.Instance.userEmail = accessToken["email"];
                        RegUserPrefs.Instance.userNickName = accessToken["name"];

                        // Reads the token back from RegUserPrefs, which at this point holds the
                        // value stored just above.
                        if (!getUserInfo(RegUserPrefs.Instance.userToken))
                        {
                            result = 4;
                        }

                    }
                    else
                    {
                        if (response.StatusCode.Equals(System.Net.HttpStatusCode.NotFound))
                        {
                            result = 5;
                        }
                    }
                }

            }
            catch (AggregateException)
            {
                result = 2;
            }
            catch (Exception)
            {
                // A response without the user's id fails the login instead of passing it.
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Fetches a fresh access token with the stored credentials from oauthUrl. It returns true
        /// only when the response succeeds and contains access_token. Any exception, including a
        /// missing key, returns false.
        /// </summary>
        public bool refreshToken(string userEmail, string userPassword)
        {
            bool result = false;
            try
            {
                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);
                    apiClient.BaseAddress = new Uri(baseUrl);

                    var value = new FormUrlEncodedContent(new[]{
                        new KeyValuePair<string, string>("username", userEmail),
                        new KeyValuePair<string, string>("password", userPassword),
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("client_id", clientID),
                        new KeyValuePair<string, string>("client_secret", clientSecret),
                    });

                    var responseTask = apiClient.PostAsync(oauthUrl, value);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        result = true;
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        var accessToken = js.Deserialize<Dictionary<string, string>>(resultContent);
                        RegUserPrefs.Instance.userToken = accessToken["access_token"];
                        // Unlike the login methods, this persists RegUserPrefs immediately after
                        // storing the new token.
                        RegUserPrefs.Instance.Save();
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Reports the device identity for a token with a GET to upload_user_id. It returns true
        /// only on a success status. The response body is read but not inspected, and every
        /// exception is swallowed into false.
        /// </summary>
        public bool getUserMachineInfo(string accessToken, string DeviceSN, string Manufacturer, string MachineSeries)
        {
            var result = false;
            try
            {
                // Builds an absolute URI, so no BaseAddress is set on the client below.
                string getInfoString = string.Format("{0}{1}access_token={2}&DeviceSN={3}&Manufacturer={4}&MachineSeries={5}",
                                                     baseUrl, upload_user_id, accessToken, DeviceSN, Manufacturer, MachineSeries);

                Uri getInfoUri = new Uri(getInfoString);
                Console.WriteLine(" getUserMachineInfo : " + baseUrl + upload_user_id);
                using (var getInfoClient = new HttpClient())
                {
                    getInfoClient.Timeout = new TimeSpan(0, 0, 10);
                    var getInfoTask = getInfoClient.GetAsync(getInfoUri);
                    var resultInfoResponse = getInfoTask.Result;
                    var resultInfoContent = resultInfoResponse.Content.ReadAsStringAsync().Result;

                    if (resultInfoResponse.IsSuccessStatusCode)
                    {
                        result = true;
                    }
                }
            }
            catch
            {

            }
            return result;

        }

        /// <summary>
        /// Fetches the profile for a token and copies it into RegUserPrefs, then saves. It returns
        /// true only if every step up to Save succeeds. Any exception, a non-success status, or a
        /// failed conversion of an unguarded field returns false.
        /// </summary>
        public bool getUserInfo(string accessToken)
        {
            var result = false;
            try
            {
                // The machine report runs first and its result is ignored. A blank token skips the
                // report but still goes on to the profile request.
                if(!string.IsNullOrWhiteSpace( accessToken)) {
                    getUserMachineInfo(accessToken,HardwareInfoCollect.getSerialNum(),HardwareInfoCollect.getManufacture(),HardwareInfoCollect.getModel());
                }
                string getInfoString = string.Format("{0}{1}access_token={2}", baseUrl, infoUrl, accessToken);
                Uri getInfoUri = new Uri(getInfoString);
                Console.WriteLine(" Get ingo String : " + baseUrl + infoUrl);
                using (var getInfoClient = new HttpClient())
                {
                    getInfoClient.Timeout = new TimeSpan(0, 0, 10);
                    var getInfoTask = getInfoClient.GetAsync(getInfoUri);
                    var resultInfoResponse = getInfoTask.Result;
                    var resultInfoContent = resultInfoResponse.Content.ReadAsStringAsync().Result;

                    if (resultInfoResponse.IsSuccessStatusCode)
                    {
                        dynamic userInfoData = JObject.Parse(resultInfoContent);
                        Console.WriteLine("Post Test : " + resultInfoContent + " ---- status code : " + Convert.ToString(resultInfoResponse.StatusCode));

                        // Turns the server's gender string back into the UI code: "m" becomes 0,
                        // any other non-empty value becomes 1, and "" becomes -1. An absent or
                        // null gender throws here, so nothing is saved and the method returns
                        // false.
                        if ( !((string)userInfoData["profile"]["gender"]).Equals("") )
                        {
                            userInfoData["profile"]["gender"] = ((string)userInfoData["profile"]["gender"]).Equals("m") ? 0 : 1;
                        }
                        else
                        {
                            userInfoData["profile"]["gender"] = -1;
                        }

                        RegUserPrefs.Instance.userNickName = userInfoData["name"];
                        // Each of these three fields has its own try, so a value that cannot be
                        // assigned leaves that preference as it was and the rest of the copy goes
                        // on.
                        try
                        {
                            RegUserPrefs.Instance.userRealName = userInfoData["profile"]["user_realname"];
                        }
                        catch { }

                        try
                        {
                            RegUserPrefs.Instance.userAddress = userInfoData["profile"]["user_geo_location"];
                        }
                        catch { }

                        try
                        {
                            RegUserPrefs.Instance.userPhone = userInfoData["profile"]["user_phone"];
                        }
                        catch { }
                        
                        // The fields from here to Save are unguarded. A failure in any one of them
                        // skips the remaining assignments and Save.
                        RegUserPrefs.Instance.EmailCheckStatus = userInfoData["mail_check"];
                        RegUserPrefs.Instance.group = userInfoData["group"];
                        RegUserPrefs.Instance.userType = userInfoData["profile"]["user_type"];
                        RegUserPrefs.Instance.gender = userInfoData["profile"]["gender"];
                        RegUserPrefs.Instance.age = userInfoData["profile"]["age"];
                        RegUserPrefs.Instance.profession = userInfoData["profile"]["work"];
                        RegUserPrefs.Instance.salary = userInfoData["profile"]["income"];
                        RegUserPrefs.Instance.education = userInfoData["profile"]["edu"];
                        RegUserPrefs.Instance.location = userInfoData["profile"]["province"];
                        RegUserPrefs.Instance.Save();
                        result = true;
                    }
                }
            }
            catch
            {

            }

            return result;
        }


        /// <summary>
        /// Asks the service to send a password reset mail. Returns 0 on success, 5 when a 400 body
        /// has an "email" key, 2 on network or timeout failure, and 1 otherwise.
        /// </summary>
        public int resetPassword(string email)
        {
            int result = 1;

            try
            {

                // The email is escaped with Uri.EscapeDataString so characters such as "+" or "&"
                // stay inside the email parameter. A null email throws and yields 1.
                Uri reqUri = new Uri(string.Format("{0}{1}email={2}", baseUrl, resetUrl, Uri.EscapeDataString(email)));

                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);

                    var responseTask = apiClient.GetAsync(reqUri);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        result = 0;
                    }
                    else
                    {
                        if (response.StatusCode.Equals(System.Net.HttpStatusCode.BadRequest))
                        {
                            var resultCode = JObject.Parse(resultContent);
                            if(resultCode["email"] != null)
                            {
                                result = 5;
                            }
                        }
                    }
                }

            }
            catch (AggregateException)
            {
                result = 2;
            }
            catch (Exception)
            {
            }

            return result;

        }

        /// <summary>
        /// Asks the service to resend the verification mail for the token stored in RegUserPrefs.
        /// Returns 0 on success, 2 on network or timeout failure, and 1 otherwise.
        /// </summary>
        public int sendCheckMail()
        {
            int result = 1;
            try
            {
                Uri reqUri = new Uri(string.Format("{0}{1}access_token={2}", baseUrl, checkMailUrl, RegUserPrefs.Instance.userToken));

                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);

                    var responseTask = apiClient.GetAsync(reqUri);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        result = 0;
                    }
                }

            }
            catch (AggregateException)
            {
                result = 2;
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Updates the logged-in account with a PUT to "/api/user/{userID}". Returns 0 on success,
        /// 6 on a 400, 3 on another failing status whose body contains "E-mail", 2 on network or
        /// timeout failure, and 1 otherwise. Because the 400 test comes first, a 400 body
        /// mentioning "E-mail" still gives 6.
        /// </summary>
        public int userUpdateInfo(string email, string password, string nickname,
            string realname, string phone, string address, string userType,
            string age, string gender, string work, string edu, string income, string province)
        {

            int result = 1;
            try
            {
                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);
                    apiClient.BaseAddress = new Uri(baseUrl);
                    apiClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // Prints "***" or "" so the log shows whether a token exists without printing
                    // the token itself.
                    Console.WriteLine("token : " + (string.IsNullOrEmpty(RegUserPrefs.Instance.userToken) ? "" : "***"));

                    dynamic profile = new JObject();
                    profile.Add("user_type", userType); // user type 
                    // Same code-to-letter mapping as userRegister: "-1" becomes "", "0" becomes
                    // "m", and anything else becomes "f".
                    if (gender.Equals("-1"))
                    {
                        gender = "";
                    }
                    else
                    {
                        gender = gender.Equals("0") ? "m" : "f";
                    }

                    profile.Add("gender", gender);
                    profile.Add("age", age);
                    profile.Add("work", work);
                    profile.Add("edu", edu);
                    profile.Add("income", income);
                    profile.Add("province", province);
                    profile.Add("user_realname", realname);
                    profile.Add("user_geo_location", address);
                    profile.Add("user_phone", phone);

                    dynamic values = new JObject();
                    // The current email and password come from RegUserPrefs as credentials. The
                    // email and password arguments are sent as new_email and new_password.
                    values.Add("access_token", RegUserPrefs.Instance.userToken);
                    values.Add("name", nickname);
                    values.Add("email", RegUserPrefs.Instance.userEmail);
                    values.Add("group", "Normal_User");
                    values.Add("password", RegUserPrefs.Instance.userPassword);
                    values.Add("new_email", email);
                    values.Add("new_password", password);
                    values.Add("qq_openid", RegUserPrefs.Instance.qqID);
                    values.Add("qq_token", RegUserPrefs.Instance.qqToken);
                    values.Add("profile", profile);

                    // The user id stored by a non-default userLogin or by qqLogin selects the
                    // account being updated.
                    string apiString = string.Format("{0}/{1}", registerUrl, RegUserPrefs.Instance.userID);
                    HttpContent data = new StringContent(values.ToString(), System.Text.Encoding.UTF8, "application/json");
                    var responseTask = apiClient.PutAsync(apiString, data);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;
                    Console.WriteLine("Put result : " + resultContent);
                    if (response.IsSuccessStatusCode)
                    {
                        result = 0;
                        var accessToken = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resultContent);
                        Console.WriteLine("Post Test : " + resultContent + " ---- status code : " + Convert.ToString(response.StatusCode));
                    }
                    else
                    {
                        if (response.StatusCode.Equals(HttpStatusCode.BadRequest))
                        {
                            result = 6;
                        }
                        else if (resultContent.Contains("E-mail"))
                        {
                            result = 3;
                        }
                    }
                }
            }
            catch (AggregateException)
            {
                result = 2;
            }
            catch (Exception)
            {
            }

            return result;

        }

        /// <summary>
        /// Looks up the picture URL for a model, downloads the image, and writes it as
        /// "&lt;modelName&gt;.png" into the application base directory. It returns the bitmap,
        /// which the caller then owns, or null on any failure. A null link from getDownloadLink
        /// makes WebRequest.Create throw, which lands in the catch.
        /// </summary>
        public Bitmap downloadAndSaveModelImg(string modelName)
        {
            try {
                // A 10000 ms timeout matches the 10 second timeout used by the HttpClient calls.
                var httpRequest = WebRequest.Create(getDownloadLink(modelName)) as HttpWebRequest;
                httpRequest.Timeout = 10000;
                using (HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse)
                {
                    //pic download and save
                    Bitmap bitmap;
                    using (var downloaded = new Bitmap(httpResponse.GetResponseStream()))
                    {
                        bitmap = new Bitmap(downloaded); // a copy that outlives the response stream
                    }
                    // The file name is built from modelName without changes, and an existing file
                    // of that name is overwritten.
                    bitmap.Save(AppDomain.CurrentDomain.BaseDirectory + "\\" + modelName + ".png");
                    return bitmap;
                }
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// Returns the "url" field from the OTA domain's model picture list for the given name. It
        /// returns null on a non-success status or on any exception.
        /// </summary>
        private string getDownloadLink(string modelName)
        {
            try
            {
                Uri getInfoUri = new Uri(string.Format("{0}{1}name={2}", Constant.otaDomain, modelPictureUrl, modelName));
                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);

                    var responseTask = apiClient.GetAsync(getInfoUri);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        dynamic userInfoData = JObject.Parse(resultContent);
                        // The JToken is converted to string through dynamic, so a JSON null gives
                        // null and downloadAndSaveModelImg then fails and returns null.
                        return userInfoData["url"];
                    }
                }

            }
            catch (AggregateException)
            {
            }
            catch (Exception)
            {
            }

            return null;
        }
         
        /// <summary>
        /// Loads the reference list for a model from the OTA domain and picks the first entry whose
        /// cpu and gpu strings are substrings of cpuModel and gpuModel. It copies that entry's
        /// keys, ids and score and temperature ranges into ModelPreference and saves. Any exception
        /// ends the scan silently.
        /// </summary>
        public void getModelPref(string modelName, string cpuModel, string gpuModel) {
            try {
                Uri getInfoUri = new Uri(string.Format("{0}{1}model={2}",Constant.otaDomain, modelRefUrl, modelName));

                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);

                    var responseTask = apiClient.GetAsync(getInfoUri);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        var userInfoData = JArray.Parse(resultContent);
                        // Entries are scanned in the order the server returns them. The break
                        // below keeps the first match.
                        foreach (JObject content in userInfoData)
                        {
                            // These four fields are overwritten for every entry, matched or not.
                            // When nothing matches they end up holding the last entry's values,
                            // and Save is not called.
                            ModelPreference.Instance.wifiFnKey = content["wifi_fn_key"].ToString();
                            ModelPreference.Instance.tpFnKey = content["tp_fn_key"].ToString();
                            ModelPreference.Instance.modelID = int.Parse(content["id"].ToString());
                            ModelPreference.Instance.modelName = content["model"].ToString();
                            // The match is by substring. For example, cpu "i7" matches cpuModel
                            // "Core i7-8750H". An entry with an empty cpu and gpu matches any
                            // hardware, and a null cpu or gpu throws and stops the loop.
                            if (cpuModel.Contains((string)content["cpu"]) && gpuModel.Contains((string)content["gpu"]))
                            {
                                ModelPreference.Instance.modelID = int.Parse(content["id"].ToString());
                                ModelPreference.Instance.modelName = content["model"].ToString();
                                ModelPreference.Instance.cpu = content["cpu"].ToString();
                                ModelPreference.Instance.gpu = content["gpu"].ToString();
                                ModelPreference.Instance.wifiFnKey = content["wifi_fn_key"].ToString();
                                ModelPreference.Instance.tpFnKey = content["tp_fn_key"].ToString();
                                ModelPreference.Instance.cpuScoreLow = float.Parse(content["cpu_score_low"].ToString());
                                ModelPreference.Instance.cpuScoreHigh = float.Parse(content["cpu_score_high"].ToString());
                                ModelPreference.Instance.gpuScoreLow = float.Parse(content["gpu_score_low"].ToString());
                                ModelPreference.Instance.gpuScoreHigh = float.Parse(content["gpu_score_high"].ToString());
                                ModelPreference.Instance.cpuTempLow = float.Parse(content["cpu_temp_low"].ToString());
                                ModelPreference.Instance.cpuTempHigh = float.Parse(content["cpu_temp_high"].ToString());
                                ModelPreference.Instance.gpuTempLow = float.Parse(content["gpu_temp_low"].ToString());
                                ModelPreference.Instance.gpuTempHigh = float.Parse(content["gpu_temp_high"].ToString());
                                // Save runs only for a matched entry, so ModelPreference is
                                // persisted from here only on a match.
                                ModelPreference.Instance.Save();
                                break;
                            }
                        }
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Uploads a file as multipart form data together with the stored token. On success it puts
        /// the returned "url" into ModelPreference.downloadLink without saving it. Network and
        /// timeout failures are ignored silently, and other exceptions are printed.
        /// </summary>
        public void uploadZipFile(string filePath) {
            try
            {
                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);
                    apiClient.BaseAddress = new Uri(baseUrl);

                    var form = new MultipartFormDataContent();
                    // Opens the file read-only. A missing path throws here, before any request is
                    // sent, and lands in the generic catch.
                    var fileContent = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read));
                    var tokenContent = new StringContent(RegUserPrefs.Instance.userToken);
                    // The part is always named "Upload.zip", whatever the local file is called.
                    form.Add(fileContent, "log_file", "Upload.zip");
                    form.Add(tokenContent, "access_token");

                    var responseTask = apiClient.PostAsync(uploadEventUrl, form);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        var userInfoData = JObject.Parse(resultContent);
                        string url = userInfoData["url"].ToString();
                        ModelPreference.Instance.downloadLink = url;
                    }
                }
            }
            catch (AggregateException)
            {
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Posts one log record as form fields with the token, model, OS tag, architecture tag and
        /// serial number. The response is read but not checked, and every failure is swallowed.
        /// </summary>
        public void uploadLog(JObject logData) {
            try
            {
                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);
                    apiClient.BaseAddress = new Uri(baseUrl);

                    // The OS tag is "win10" only if the OS name contains "10", and any other name
                    // is sent as "win7". The architecture becomes "x64" if it contains "64",
                    // otherwise "x86".
                    string OSString = (HardwareInfoCollect.Instance.getOSName().Contains("10")) ? "win10" : "win7";
                    string OSTypeString = (HardwareInfoCollect.Instance.getOSArchitecture().Contains("64")) ? "x64" : "x86";

                    // The JObject is sent as its JSON text in a single "log" form field.
                    var values = new FormUrlEncodedContent(new[]{
                        new KeyValuePair<string, string>("access_token", RegUserPrefs.Instance.userToken),
                        new KeyValuePair<string, string>("model", HardwareInfoCollect.getModel()),
                        new KeyValuePair<string, string>("os", OSString),
                        new KeyValuePair<string, string>("os_type", OSTypeString),
                        new KeyValuePair<string, string>("log", logData.ToString()),
                        new KeyValuePair<string, string>("serial_num", HardwareInfoCollect.getSerialNum())
                    });

                    var responseTask = apiClient.PostAsync(uploadLogUrl, values);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    Console.WriteLine("OS : " + OSString + " ---- os type : " + OSTypeString);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Shows a 370 by 270 warning popup with the NetworkError text. Like the other show
        /// methods, it touches WPF elements and so has to run on the UI thread.
        /// </summary>
        public void showNetworkError() {
            BasePopup popup = new BasePopup(370, 270);
            popup.closeEvent += closeHint;
            // Reads the text from langDict, which the constructor loads.
            popup.setContentText((string)langDict["NetworkError"]);
            popup.setContentIcon(new BitmapImage(new Uri("pack://application:,,,/image/icon_warning.png")));
            MainWindow.Instance.PopupGrid.Visibility = Visibility.Visible;
            MainWindow.Instance.PopupGrid.Children.Add(popup);
        }

        /// <summary>
        /// Same popup as showNetworkError, with the UserInfoError text instead.
        /// </summary>
        public void showUserInfoError()
        {
            BasePopup popup = new BasePopup(370, 270);
            popup.closeEvent += closeHint;
            popup.setContentText((string)langDict["UserInfoError"]);
            popup.setContentIcon(new BitmapImage(new Uri("pack://application:,,,/image/icon_warning.png")));
            MainWindow.Instance.PopupGrid.Visibility = Visibility.Visible;
            MainWindow.Instance.PopupGrid.Children.Add(popup);
        }

        /// <summary>
        /// Shows the warning popup with caller-supplied text, so no langDict lookup is involved.
        /// </summary>
        public void showError(string message)
        {
            BasePopup popup = new BasePopup(370, 270);
            popup.closeEvent += closeHint;
            popup.setContentText(message);
            popup.setContentIcon(new BitmapImage(new Uri("pack://application:,,,/image/icon_warning.png")));
            MainWindow.Instance.PopupGrid.Visibility = Visibility.Visible;
            MainWindow.Instance.PopupGrid.Children.Add(popup);
        }

        /// <summary>
        /// Shows the confirmation popup for a sent verification mail, using the OK icon instead of
        /// the warning icon.
        /// </summary>
        public void showSuccess()
        {
            BasePopup popup = new BasePopup(370, 270);
            popup.closeEvent += closeHint;
            popup.setContentText((string)langDict["CheckEmailSend"]);
            popup.setContentIcon(new BitmapImage(new Uri("pack://application:,,,/image/OK_pop.png")));
            MainWindow.Instance.PopupGrid.Visibility = Visibility.Visible;
            MainWindow.Instance.PopupGrid.Children.Add(popup);
        }

        /// <summary>
        /// Close handler attached to every popup these methods create. It removes the sending popup
        /// from the grid but does not hide PopupGrid again.
        /// </summary>
        public void closeHint(object sender, EventArgs e)
        {
            // The event args must be a PageClose, or the cast throws. Only the "close" type
            // removes the popup, and other types leave it shown.
            if (((PageClose)e).type.Equals("close"))
            {
                MainWindow.Instance.PopupGrid.Children.Remove((UserControl)sender);
            }
        }

        /// <summary>
        /// Looks up the serial number for a pair of MAC addresses on the OTA domain. It returns the
        /// "fg_sn" field, or null on a non-success status, a missing key, or any exception.
        /// </summary>
        public string CheckSerialNumber(string mac, string wifi_mac)
        {
            try
            {
                Uri getInfoUri = new Uri(
                    string.Format("{0}{1}mac={2}&wifi_mac={3}",
                    Constant.otaDomain, clientSerialNumberUrl, mac, wifi_mac)
                );

                using (var apiClient = new HttpClient())
                {
                    apiClient.Timeout = new TimeSpan(0, 0, 10);

                    var responseTask = apiClient.GetAsync(getInfoUri);
                    var response = responseTask.Result;

                    var resultContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        var userInfoData = js.Deserialize<Dictionary<string, string>>(resultContent);
                        Console.WriteLine("Post Test : " + userInfoData["id"] + " ---- status code : " + Convert.ToString(response.StatusCode));
                        // The "id" read for the log line above must also be present, or the lookup
                        // throws and returns null.
                        return userInfoData["fg_sn"];
                    }
                }
            }
            catch (AggregateException)
            {
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}

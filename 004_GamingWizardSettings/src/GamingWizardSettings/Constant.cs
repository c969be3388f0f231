/*
 * Static read-only properties supply fixed names and server addresses for the client: the registry
 * subkey used for settings, web domains for member and update services, two chat links, and a push
 * server host and port. Each getter returns the same literal on every call.
 */
using Microsoft.Win32;

namespace GamingWizardSettings
{
    static class Constant
    {
        public static string AppKeyName
        {
            get { return "GamingWizard"; }
        }

        /// <summary>
        /// Name of the subkey under the current user hive where vercheck reads and writes its
        /// settings.
        /// </summary>
        public static string prefKey
        {
            get { return "GamingWizardClient"; }
        }

        public static string memberDomain
        {
            get 
            {
                return "http://member.gamingwizard.example";
            }
        }

        public static string otaDomain
        {
            get
            {
                return "http://ota.gamingwizard.example";
            }
        }

        public static string chatUrl1
        {
            get
            {
                // The two chat links differ only in one query value, and each ends with an empty
                // info parameter.
                return "http://v2.live800.com/live800/chatClient/chatbox.jsp?companyID=YOUR_COMPANY_ID&skillId=7050&configID=YOUR_CONFIG_ID&jid=YOUR_JID&codeType=custom&info=";

            }
        }

        public static string chatUrl2
        {
            get
            {
                return "http://v2.live800.com/live800/chatClient/chatbox.jsp?companyID=YOUR_COMPANY_ID&skillId=7049&configID=YOUR_CONFIG_ID&jid=YOUR_JID&codeType=custom&info=";

            }
        }

        public static string MqttServer
        {
            get
            {
                return "push.gamingwizard.example";
            }
        }

        public static int MqttServerPort
        {
            get
            {
                return 8080;
            }
        }

    }
}

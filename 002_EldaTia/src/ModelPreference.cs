/*
 * Holds the model's reference values and mirrors each public instance field to HKCU under prefKey,
 * as a string value named "Model_" plus the field name. The constructor reads whatever values
 * exist and Save writes them all back, so a new public field is stored and loaded with no other
 * change.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace EldaTia
{
    /// <summary>
    /// The server's reference values for this model (hotkeys, score and temperature ranges) and
    /// the link of the last uploaded log. Stored beside RegUserPrefs under HKCU, one value a field.
    /// </summary>
    public class ModelPreference
    {
        /// <summary>
        /// -1 stays when no stored value exists.
        /// </summary>
        public int modelID = -1;
        public string modelName = "";
        public string cpu = "";
        public string gpu = "";
        public string wifiFnKey = "";
        public string tpFnKey = "";
        public float cpuScoreLow = 0;
        public float cpuScoreHigh = 0;
        public float gpuScoreLow = 0;
        public float gpuScoreHigh = 0;
        public float cpuTempLow = 0;
        public float cpuTempHigh = 0;
        public float gpuTempLow = 0;
        public float gpuTempHigh = 0;
        public string downloadLink = "";

        private static ModelPreference instance;

        public static ModelPreference Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ModelPreference();
                }
                return instance;
            }
        }

        public ModelPreference()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GamingWizardSettings.Constant.prefKey))
            {
                foreach (FieldInfo field in Fields())
                {
                    // A missing key or value leaves the field at its default.
                    object value = key == null ? null : key.GetValue("Model_" + field.Name);
                    if (value != null)
                    {
                        // The stored string is converted to the field's type, e.g. "36.5" into a
                        // float. Save's ToString and this conversion both use the current culture.
                        // A value that does not parse throws out of the constructor.
                        field.SetValue(this, Convert.ChangeType(value.ToString(), field.FieldType));
                    }
                }
            }
        }

        public void Save()
        {
            // Opens the key, or creates it when it is missing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GamingWizardSettings.Constant.prefKey))
            {
                foreach (FieldInfo field in Fields())
                {
                    // Every field is written, defaults included, e.g. modelID as "-1".
                    key.SetValue("Model_" + field.Name, field.GetValue(this).ToString());
                }
            }
        }

        private static FieldInfo[] Fields()
        {
            // Only public instance fields: the static instance field is never stored.
            return typeof(ModelPreference).GetFields(BindingFlags.Public | BindingFlags.Instance);
        }
    }
}

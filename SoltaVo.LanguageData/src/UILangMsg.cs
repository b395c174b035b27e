/*
 * Supplies localized UI texts from the Messages resources and tracks which of a fixed list of
 * cultures they should appear in. One shared instance, made by Instance(), starts in the thread's
 * UI culture when that culture is in the list and in en-US otherwise. It keeps a dictionary from
 * culture code to native language name, which the name and culture lookup methods read. Setting
 * UIMsgCultureInfo to a different culture rebuilds that dictionary and then raises CultureChange.
 * GetMsg looks a key up in the selected culture, then in en-US, and returns a marker string when
 * both come back empty.
 */
namespace SoltaVo.LanguageData
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Resources;
    using System.Threading;

    #region Enums

    /// <summary>
    /// List of supported(mentioned) messages.
    /// </summary>
    public enum SupportedMsg
    {
        /// <summary>
        /// GetMsg turns a member into its resource key with ToString(), so MSG_IP_NOT_VALID looks
        /// up the entry named "MSG_IP_NOT_VALID"; renaming a member changes the key it reads.
        /// </summary>
        MSG_RULE_LENGTH_FAIL,
        MSG_IP_NOT_VALID,
        MSG_SELECT_LIST_NOT_VALID,
        MSG_RULE_FILE_NAME_FAIL,
        MSG_VALIDATION_FAIL
    };

    /// <summary>
    /// Its members are resource keys in the same way as SupportedMsg, resolved by the
    /// GetMsg(SupportedMsgAdmin) overload, so each name must match a Messages entry exactly.
    /// </summary>
    public enum SupportedMsgAdmin 
    {
        MNU_FILE,
        MNU_EXIT,

        MNU_ACTION,

        MNU_RESTORE_FACTORY_SETTINGS,
        MNU_RESTORE_LAST_SAVED_SETTINGS,
        MNU_SAVE_ALL,

        MNU_SERVICE,
        MNU_LANGUAGE,

        MNU_HELP,
        MNU_HELP_HELP,
        MNU_ABOUT,

        MNU_IMPORT,
        MNU_EXPORT,
        MNU_IMPORT_CERT,

        MNU_EXPORTLOGS,

        SERVICE_START,
        SERVICE_STOP,
        SERVICE_PAUSE,
        SERVICE_ENABLE,
        SERVICE_DISABLE,

        ABOUT_VERSION,
        ABOUT_OPERATING_SYSTEMS,
        ABOUT_ABOUT,
        ABOUT_COPYRIGHT,

        EXPORT_DLG,
        EXPORT_SELECTED_LBL,
        EXPORT_EXPORTED_LBL,
        EXPORT_EXPORT_BTN,

        BTN_OK,
        BTN_LOGIN,
        BTN_CANCEL,
        BTN_BROWSE,

        APP_NAME,
        LBL_HELP,
        LBL_SAVE_ALL,
        LBL_RESTORE_LAST_SAVED,

        LBL_PASSWORD_INQUIRY,
        LBL_USER_NAME_INQUIRY,
        LBL_PASSWORD_EMPTY,
        LBL_USER_NAME_EMPTY,
        LBL_LOGIN_TO_THE,

        MSG_LOGIN_AUTH_FAIL,
        MSG_LOGIN_USER_LOCKED,
        MSG_LOGIN_GROUP_FAIL,
        MSG_LOGIN_CAPTION,
        MSG_LOGIN_ERROR,

        MSG_SERVICE_CANNOT_START,
        MSG_SERVICE_CANNOT_STOP,
        MSG_SERVICE_CANNOT_PAUSE,
        MSG_SERVICE_CANNOT_CHANGE_STARTUP,
        MSG_SERVICE_ERROR_CAPTION,

        MSG_CONFIG_PARAMETERS_CAPTION,
        MSG_CONFIG_CANNOT_LOAD_FILE,

        MSG_CONFIG_UPDATE_SERVICE_SETTINGS_QUESTION,
        MSG_CONFIG_SERVICE_RESTART_REQUIRED,

        MSG_CONFIG_RESTORE_LAST_SAVED_QUESTION,
        MSG_CONFIG_RESTORE_LAST_SAVED_FAIL,
        MSG_CONFIG_RESTORE_FACTORY_QUESTION,
        MSG_CONFIG_RESTORE_FACTORY_FAIL,
        MSG_CONFIG_UPDATE_SERVICE_SETTINGS_ONQUIT_QUESTION,
        MSG_CONFIG_SAVE_SETTINGS_QUESTION,
        MSG_CONFIG_SAVE_FAIL,
        MSG_CONFIG_IMPORT_SETTINGS_QUESTION,
        MSG_CONFIG_IMPORT_FAIL,
        MSG_CONFIG_EXPORT_FAIL,
        MSG_CONFIG_CONFIGURE_LOGGER_FAIL,

        MSG_IMPORT_KEYS_SELECT_CACERT_CAPTION,
        MSG_IMPORT_KEYS_SELECT_SERVER_KEYS_CAPTION,

        MSG_IMPORT_KEYS_ERROR_CAPTION,
        MSG_IMPORT_KEYS_CACERT_MISSING,
        MSG_IMPORT_KEYS_CACERT_ERROR,
        MSG_IMPORT_KEYS_SERVER_KEYS_MISSING,
        MSG_IMPORT_KEYS_SERVER_KEYS_ERROR,
        MSG_IMPORT_KEYS_REPAIR_OR_REPEAT,
        MSG_IMPORT_KEYS_SERVICE_RESTART,
        IMPORT_KEYS_DLG_TITLE,
        IMPORT_KEYS_LBL_GRPBOX,
        IMPORT_KEYS_LBL_CACERT,
        IMPORT_KEYS_LBL_SERVER_KEYS,
        IMPORT_KEYS_LBL_PASSPHRASE,
        IMPROT_KEYS_CHECKKBOX_HIDE,

        MSG_EXPORT_LOG_CAPTION,
        MSG_EXPORT_LOG_FAIL,
        MSG_EXPORT_LOG_FAIL_ACCESS_DENIED,
        MSG_EXPORT_LOG_FAIL_FILE_ERROR,
        MSG_EXPORT_LOG_SUCCESSFUL,
        MSG_EXPORT_LOG_FILE_EMPTY,

        MSG_UNEXPECTED_ERROR_CAPTION,
        MSG_UNEXPECTED_ERROR_MESSAGE,

        MSG_SERVER_WARNING_NOTYFICATION,
        MSG_CA_WARNING_NOTYFICATION,
        MSG_OVERWRITE_CONFIRM,
        STRING_MAIN_WINDOW_NAME_NO_SPACE
    };

    #endregion Enums

    /// <summary>
    /// Class for localized messages.
    /// </summary>
    public sealed class UILangMsg
    {
        #region Fields

        /// <summary>
        /// Used as the starting culture when the thread's UI culture is not in CultureCodes, and as
        /// the second lookup culture in every GetMsg overload.
        /// </summary>
        private const string DEFAULT_CULTURE = "en-US";

        #region Imp

        //Singleton
        private static UILangMsg _Instance;
        /// <summary>
        /// Maps culture code to native name, for example "pl-PL" to the name Polish has for itself;
        /// it only holds codes from CultureCodes whose CultureInfo could be built and whose native
        /// name is non-empty.
        /// </summary>
        private Dictionary<string, string> langDict;

        #endregion Imp

        #region CultureChange
        //CultureInfo object for accessing vocabulary
        private CultureInfo _UIMsgCultureInfo;
        public string UIMsgCultureInfo
        {
            get
            {
                return this._UIMsgCultureInfo.ToString();
            }
            set
            {
                if (IsSupportedCult(value))
                {
                    _UIMsgCultureInfo = new CultureInfo(value);
                }
                else
                {
                    // An unsupported value falls back to the thread's UI culture, not to
                    // DEFAULT_CULTURE: setting "xx-XX" while the thread runs in "fr-FR" selects
                    // fr-FR.
                    _UIMsgCultureInfo = Thread.CurrentThread.CurrentUICulture;
                }

                //process Culture Change
                if (mCurrentUICulture != _UIMsgCultureInfo.ToString())
                {
                    // Remembered before the listeners run, so a handler that sets
                    // UIMsgCultureInfo to the same culture again raises no second change.
                    mCurrentUICulture = _UIMsgCultureInfo.ToString();
                    //recalulate dictionary for supported languages
                    OnCultureChange();
                }
            }
        }
        public delegate void CultureChangeHandler();
        public event CultureChangeHandler CultureChange;
        /// <summary>
        /// Starts empty, so the first assignment in the constructor always counts as a change and
        /// runs OnCultureChange.
        /// </summary>
        private string mCurrentUICulture = String.Empty;
        #endregion CultureChange

        #region SupportedCultures
        /// <summary>
        /// The only gate used by IsSupportedCult; matching is exact and case-sensitive, so "en-us"
        /// is not supported while "en-US" is.
        /// </summary>
        private string[] CultureCodes = new string[] {  "de-DE", // German - Germany
                                                        "es-ES", // Spanish - Spain
                                                        "es-MX", // Spanish - Mexico
                                                        "en-US", // English - United States
                                                        "fr-FR", // French - France
                                                        "it-IT", // Italian - Italy
                                                        "pl-PL", // Polish - Poland
                                                        "pt-BR", // Portuguese - Brazil
                                                        "ru-RU", // Russian - Russia
                                                        "zh-CN"  // Chinese - China
                                                    };
        #endregion SupportedCultures

        #endregion Fields

        #region Ctor
        /// <summary>
        /// Default constructor.
        /// </summary>
        private UILangMsg()
        {
            FillLangDict();

            // A thread culture such as "en-GB", which is not in the list, makes the instance start
            // in en-US.
            if (IsSupportedCult(Thread.CurrentThread.CurrentUICulture.ToString()))
            {
                this.UIMsgCultureInfo = Thread.CurrentThread.CurrentUICulture.ToString();
            }
            else
            {
                this.UIMsgCultureInfo = DEFAULT_CULTURE;
            }
        }
        #endregion Ctor

        #region InternalMethods

        /// <summary>
        /// On culture change fill dictionary and invoke culture change event.
        /// </summary>
        private void OnCultureChange()
        {
            FillLangDict();

            if (this.CultureChange != null)
            {
                // Handlers run synchronously on the thread that set the property, after
                // _UIMsgCultureInfo and the dictionary are updated, so GetMsg called inside a
                // handler already returns texts in the new culture.
                this.CultureChange();
            }
        }

        /// <summary>
        /// Method for dictionary filling.
        /// </summary>
        private void FillLangDict()
        {
            // A new dictionary replaces the old one instead of clearing it, so callers of the
            // lookup methods see either the old contents or the full new set.
            this.langDict = new Dictionary<string, string>();
            foreach (string _cultureCode in this.CultureCodes)
            {
                string _cultureName;

                try
                {
                    // The CultureInfo constructor throws when the system does not know a code; the
                    // catch skips that code, so it never appears in the dictionary or in the
                    // arrays built from it.
                    _cultureName = new CultureInfo(_cultureCode).NativeName;
                }
                catch
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(_cultureName) && 
                    this.langDict.ContainsKey(_cultureCode) != true)
                {
                    this.langDict.Add(_cultureCode, _cultureName);
                }
            }
        }
        #endregion InternalMethods

        #region PublicMethods
        /// <summary>
        /// Singleton.
        /// </summary>
        public static UILangMsg Instance()
        {
            // The first call builds the instance, which fills the dictionary and selects the
            // starting culture; later calls return that same object.
            if (_Instance == null)
            {
                _Instance = new UILangMsg();
            }
            return _Instance;
        }

        #region Cultures
        /// <summary>
        /// Gets supported languages.
        /// </summary>
        public string[] GetSupportedLanguages
        {
            get {
                string[] retValueArray = new String[this.langDict.Count];
                this.langDict.Values.CopyTo(retValueArray, 0);
                // String sorting uses the current culture's comparison, so the order of names can
                // differ between threads in different cultures.
                Array.Sort(retValueArray);
                return retValueArray; }
        }

        /// <summary>
        /// Gets supported language cultures.
        /// </summary>
        public string[] GetSupportedCultures
        {
            get {
                // Keys come back unsorted, so position i here does not match position i in
                // GetSupportedLanguages; GetCultureByName maps a name back to its code.
                string[] retCultureArray = new string[this.langDict.Count];
                this.langDict.Keys.CopyTo(retCultureArray, 0);
                return retCultureArray; }
        }

        /// <summary>
        /// Gets language culture by language native name.
        /// </summary>
        /// <param name="LangName">Language name.</param>
        /// <returns></returns>
        public string GetCultureByName(string LangName)
        {
            // Linear search over the native names; the first match wins, and a name not in the
            // dictionary yields an empty string.
            foreach (KeyValuePair<string, string> cult in langDict)
            {
                if (cult.Value == LangName)
                {
                    return cult.Key;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets language name by language culture Id.
        /// </summary>
        /// <param name="Culture">Culture identificator.</param>
        /// <returns>Returns language native name.</returns>
        public string GetNameByCulture(string Culture)
        {
            // The guard checks CultureCodes, then the value is read from the dictionary by that
            // code; a null, empty or unlisted code returns an empty string.
            if (IsSupportedCult(Culture))
            {
                return this.langDict[Culture];
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks if culture language is supported.
        /// </summary>
        /// <param name="LangName">Language name</param>
        public bool IsSupportedLang(string LangName)
        {
            //Language names are unique
            return !String.IsNullOrEmpty(LangName) && langDict.ContainsValue(LangName);
        }

        /// <summary>
        /// Checks if culture Id is supported.
        /// </summary>
        /// <param name="Culture">Culture identificator.</param>
        public bool IsSupportedCult(string Culture)
        {
            // Array.IndexOf compares with string equality, so whitespace or a different letter
            // case makes a code unsupported.
            return !String.IsNullOrEmpty(Culture) && (Array.IndexOf(CultureCodes, Culture) >= 0);
        }

        /// <summary>
        /// Checks if the messages of a culture are installed: en-US in this assembly, the others
        /// as satellite resources.
        /// </summary>
        internal static bool IsInstalledCult(string Culture)
        {
            // With tryParents set to false only resources for exactly this culture count, so a
            // neutral "de" set does not make "de-DE" installed.
            return Messages.ResourceManager.GetResourceSet(new CultureInfo(Culture), true, false) != null;
        }

        /// <summary>
        /// Abbreviation (e.g. "ENU") of the language the messages appear in: the current culture
        /// when it is supported and installed, else the default.
        /// </summary>
        public string GetFirstApplicableLanguage()
        {
            // For example, with "de-DE" selected but no German resources present this falls back
            // to en-US and returns "ENU"; with them present it returns "DEU".
            string culture = (IsSupportedCult(UIMsgCultureInfo) && IsInstalledCult(UIMsgCultureInfo)) ? UIMsgCultureInfo : DEFAULT_CULTURE;
            return new CultureInfo(culture).ThreeLetterWindowsLanguageName;
        }
        #endregion Cultures

        #region GetMessages
        /// <summary>
        /// Returns message based on msgKey and language code.
        /// </summary>
        /// <param name="msgKey">Message key.</param>
        public string GetMsg(SupportedMsg msgKey)
        {
            // ResourceManager already walks the culture's parent chain down to the neutral
            // resources; an empty string found there counts as missing too.
            string result = Messages.ResourceManager.GetString(msgKey.ToString(), this._UIMsgCultureInfo);
            if (string.IsNullOrEmpty(result))
            {
                // load default 
                result = Messages.ResourceManager.GetString(msgKey.ToString(), new CultureInfo(DEFAULT_CULTURE));

                if (string.IsNullOrEmpty(result))
                {
                    // A visible marker rather than null or an exception, so a missing key shows up
                    // in the UI and callers can always use the result as text.
                    result = "!!MESSAGE_ERROR!!";
                }
            }
            return result;
        }

        public string GetMsg(SupportedMsgAdmin msgKey)
        {
            // Same two-step lookup as the SupportedMsg overload, with the key taken from the
            // SupportedMsgAdmin member name.
            string result = Messages.ResourceManager.GetString(msgKey.ToString(), this._UIMsgCultureInfo);
            if (string.IsNullOrEmpty(result))
            {
                // load default 
                result = Messages.ResourceManager.GetString(msgKey.ToString(), new CultureInfo(DEFAULT_CULTURE));

                if (string.IsNullOrEmpty(result))
                {
                    result = "!!MESSAGE_ERROR!!";
                }
            }
            return result;
        }

        public string GetMsg(string msg)
        {
            // The caller's string is used as the key unchanged; ResourceManager throws
            // ArgumentNullException for a null key, while an unknown key ends at the marker text.
            string result = Messages.ResourceManager.GetString(msg, this._UIMsgCultureInfo);
            if (string.IsNullOrEmpty(result))
            {
                // load default 
                result = Messages.ResourceManager.GetString(msg, new CultureInfo(DEFAULT_CULTURE));

                if (string.IsNullOrEmpty(result))
                {
                    result = "!!MESSAGE_ERROR!!";
                }
            }
            return result;
        }
        #endregion GetMessages
        #endregion PublicMethods
    }
}

/*
 * Builds the list of interface languages once from the cultures UILangMsg reports, giving each its
 * display name, three-letter Windows abbreviation and install flag. Instance creates the
 * dictionary on its first call and returns the same object afterwards. GetLanguageList hands out
 * that same list, so any change a caller makes to it is seen by every later caller.
 */
namespace SoltaVo.Name
{
    using System.Collections.Generic;
    using System.Globalization;
    using SoltaVo.LanguageData;

    /// <summary>
    /// One interface language. CultureInfo is its culture string, IconIndex its icon in Color16.
    /// </summary>
    public class Language
    {
        public string CultureInfo;
        public string LangFull;
        public string LangAbbrev;
        public int IconIndex;
        public bool Installed;
    }

    /// <summary>
    /// The languages UILangMsg supports.
    /// </summary>
    public sealed class LanguageDictionary
    {
        private static LanguageDictionary _Instance;
        private List<Language> languages = new List<Language>();

        private LanguageDictionary()
        {
            foreach (string culture in UILangMsg.Instance().GetSupportedCultures)
            {
                Language lang = new Language();
                lang.CultureInfo = culture;
                lang.LangFull = UILangMsg.Instance().GetNameByCulture(culture);
                lang.LangAbbrev = new CultureInfo(culture).ThreeLetterWindowsLanguageName;
                // The icon index is the language's position in the supported-culture order, so the
                // first culture gets 0 and the second gets 1.
                lang.IconIndex = languages.Count;
                lang.Installed = UILangMsg.IsInstalledCult(culture);
                languages.Add(lang);
            }
        }

        public static LanguageDictionary Instance()
        {
            if (_Instance == null)
            {
                _Instance = new LanguageDictionary();
            }
            return _Instance;
        }

        public List<Language> GetLanguageList()
        {
            return languages;
        }
    }
}

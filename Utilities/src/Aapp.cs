/*
 * Keeps the app-wide language, its culture and a translation table in static state. The static
 * constructor picks a language from the user's home geographic region. SetLanguage then reloads
 * the table, sets Culture and the primary language override, and tries to write the matching
 * region back. Translate returns the table entry for a string, or the string itself when no table
 * or entry exists.
 */
using MetroLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using Windows.Globalization;
using Windows.Storage;

namespace Utilities
{
    public class Aapp
    {
        protected static readonly ILogger Log = LogManagerFactory.DefaultLogManager.GetLogger<BackgroundFileProcessor>();

        public static Dictionary<string, string> translation_strings = null;

        private static Language _language;

        static Aapp()
        {
            InitFromGeo();
        }

        public static void InitFromGeo()
        {
            string gr = Windows.System.UserProfile.GlobalizationPreferences.HomeGeographicRegion;
            // Only France needs an exact match; other codes use StartsWith, and any other region,
            // such as "US", falls back to English.
            if (gr == "FR") SetLanguage(Language.FRENCH);
            else if (gr.StartsWith("DE")) SetLanguage(Language.GERMAN);
            else if (gr.StartsWith("ES")) SetLanguage(Language.SPANISH);
            else if (gr.StartsWith("CN")) SetLanguage(Language.CHINESE);
            else SetLanguage(Language.ENGLISH);
        }

        private static bool LoadStringTable(Language lang)
        {
            translation_strings = null;
            // English loads no table, so translation_strings stays null and Translate returns its
            // input unchanged.
            if (lang == Language.ENGLISH) return true;
            translation_strings = new Dictionary<string, string>();
            // The new dictionary is filled in place by the loader.
            FileHandler.LoadLangStrings(lang, translation_strings);
            return true;
        }

        public static string Translate(string s)
        {
            string t = null;
            // When the table is null the lookup is skipped and t stays null.
            translation_strings?.TryGetValue(s, out t);
            return t ?? s;
        }

        public static Language Language => _language;
        public static CultureInfo Culture { get; private set; }
        public static void SetLanguage(Language lang)
        {
            _language = lang;
            LoadStringTable(_language);
            string cname;
            switch (_language)
            {
                case Language.ENGLISH:
                    cname = "en-US";
                    break;
                case Language.FRENCH:
                    cname = "fr-FR";
                    break;
                case Language.GERMAN:
                    cname = "de-DE";
                    break;
                case Language.SPANISH:
                    cname = "es-ES";
                    break;
                case Language.CHINESE:
                    cname = "zh-CN";
                    break;
                default:
                    // Reaching this leaves _language and the string table already changed, with
                    // Culture still the old value.
                    throw new NotImplementedException();
            }
            Aapp.Culture = new CultureInfo(cname);
            ApplicationLanguages.PrimaryLanguageOverride = cname;
            try
            {
                // The slice keeps the region part of the culture name, e.g. "zh-CN" gives "CN",
                // the code InitFromGeo tests.
                Windows.System.UserProfile.GlobalizationPreferences.TrySetHomeGeographicRegion(cname[3..]);  // for apps standing alone
            }
            catch (InvalidCastException ice)
            {  // Can't automatically catch not-implemented error because it is not visible here. So we catch it as InvalidCastException.
                Log.Info("Can't set geographic region (because this is a desktop?)", ice);
            }
            catch (Exception ex)
            {
                Log.Info("Can't set geographic region", ex);
            }
        }
    }
}

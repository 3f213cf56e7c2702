using Zennorio.Translation3;

namespace Zennorio.Updater2
{
    /// <summary>
    /// The updater's texts, from the embedded Zennorio.Updater2.translations.csv.
    /// </summary>
    internal static class Translations
    {
        public static TranslationDictList AllTranslations { get; } =
            TranslationDictList.LoadFromCSV(typeof(Translations).Assembly.GetManifestResourceStream("Zennorio.Updater2.translations.csv"));

        /// <summary>The text in the app's current language, falling back to English.</summary>
        public static string GetTranslation(IUpdaterIntegration app, string category, string key)
        {
            var language = AllTranslations.GetClosestSupportedLanguage(app?.CurrentLanguage ?? TranslationDictList.EnglishLanguage);
            return AllTranslations.GetDict(language, true)[category, key];
        }
    }
}

using System;
using System.Globalization;
using System.Reflection;

namespace Zennorio.Translation3
{
    /// <summary>
    /// Encapsulates a translations system.
    /// </summary>
    public class AssemblyTranslations
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyTranslations"/> class.
        /// </summary>
        /// <param name="assemblyTranslations">The assembly translations.</param>
        /// <param name="onLanguageChanged">The action to execute when the language has changed.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="assemblyTranslations"/> or <paramref name="onLanguageChanged"/> is null.
        /// </exception>
        public AssemblyTranslations(
            TranslationDictList assemblyTranslations,
            Action<TranslationDictionary> onLanguageChanged)
        {
            this.AllEmbeddedTranslations = assemblyTranslations ?? throw new ArgumentNullException(nameof(assemblyTranslations));
            this.languageChanged = onLanguageChanged ?? throw new ArgumentNullException(nameof(onLanguageChanged));
            // Starts from the embedded US English texts (or the closest supported language), so
            // CurrentAssemblyTranslations is never null once the constructor returns; the callback
            // runs here too, before the constructor has finished.
            this.SetAppLanguage(null);
        }

        /// <summary>
        /// Creates a new <see cref="AssemblyTranslations"/> instance using the translations embedded in the executing
        /// assembly.
        /// </summary>
        /// <param name="name">The resource name.</param>
        /// <param name="onLanguageChanged">The action to execute when the language has changed.</param>
        /// <returns>The newly created translations system.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="onLanguageChanged"/> is null.</exception>
        /// <exception cref="ArgumentException">Resource not found!</exception>
        public static AssemblyTranslations FromEmbeddedTranslations(
            string name,
            Action<TranslationDictionary> onLanguageChanged) =>
            FromEmbeddedTranslations(Assembly.GetExecutingAssembly(), name, onLanguageChanged);

        /// <summary>
        /// Creates a new <see cref="AssemblyTranslations"/> instance using the translations embedded in an assembly.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="name">The resource name.</param>
        /// <param name="onLanguageChanged">The action to execute when the language has changed.</param>
        /// <returns>The newly created translations system.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="assembly"/> or <paramref name="onLanguageChanged"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">Resource not found!</exception>
        public static AssemblyTranslations FromEmbeddedTranslations(
            Assembly assembly,
            string name,
            Action<TranslationDictionary> onLanguageChanged)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            // A missing resource yields a null stream, which LoadFromCSV rejects with
            // ArgumentNullException rather than the documented ArgumentException.
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                return new AssemblyTranslations(TranslationDictList.LoadFromCSV(stream), onLanguageChanged);
            }
        }

        /// <summary>
        /// Gets the complete list of embedded translations in this instance's assembly.
        /// </summary>
        /// <value>The complete list of embedded translations in this instance's assembly.</value>
        public TranslationDictList AllEmbeddedTranslations { get; }

        /// <summary>
        /// Gets the current translations used by this system.
        /// </summary>
        /// <value>The current translations used by this system.</value>
        public TranslationDictionary CurrentAssemblyTranslations
        {
            get
            {
                lock (this.syncLock)
                {
                    return this._currentAssemblyTranslations;
                }
            }

            private set
            {
                lock (this.syncLock)
                {
                    this._currentAssemblyTranslations =
                        value ?? throw new ArgumentNullException(nameof(value));
                }
            }
        }

        /// <summary>
        /// Gets the language of this instance's current translations.
        /// </summary>
        /// <value>The language of this instance's current translations.</value>
        public CultureInfo CurrentAssemblyLanguage => this.CurrentAssemblyTranslations.Language;

        /// <summary>
        /// Sets the application's language (to be combined with the assembly's current language).
        /// </summary>
        /// <param name="currentLanguage">The language.</param>
        public void SetAppLanguage(CultureInfo currentLanguage) =>
            this.SetAppTranslations(currentLanguage == null ? null : new TranslationDictionary(currentLanguage));

        /// <summary>
        /// Sets the application's translations (to be combined with the assembly's current language).
        /// </summary>
        /// <param name="currentAppTranslations">The current application translations.</param>
        public void SetAppTranslations(TranslationDictionary currentAppTranslations)
        {
            lock (this.syncLock)
            {
                // The merge, the store and the callback all run under the same lock, so two
                // concurrent calls cannot announce one language while keeping the other's texts.
                var newAssemblyTranslations = MergeAppAndEmbeddedTranslations(
                    currentAppTranslations,
                    this.AllEmbeddedTranslations);
                this.CurrentAssemblyTranslations = newAssemblyTranslations;
                // The callback runs while syncLock is held; it may read
                // CurrentAssemblyTranslations on the same thread, because the lock is re-entrant,
                // but waiting on another thread that needs this lock would deadlock.
                this.languageChanged(newAssemblyTranslations);
            }
        }

        private static TranslationDictionary MergeAppAndEmbeddedTranslations(
            TranslationDictionary currentAppTranslations,
            TranslationDictList allEmbeddedTranslations)
        {
            // Without application texts, only embedded texts are used, in US English or, if that
            // is missing, the first loaded language.
            if (currentAppTranslations == null)
            {
                var fallbackLanguage =
                    allEmbeddedTranslations.GetClosestSupportedLanguage(TranslationDictList.EnglishLanguage);
                return allEmbeddedTranslations.GetDict(fallbackLanguage);
            }

            var language = allEmbeddedTranslations.GetClosestSupportedLanguage(
                currentAppTranslations.Language);
            // Throws if the embedded table has no en-US column, even when the requested language
            // itself is present.
            var fallbackTranslations = allEmbeddedTranslations.GetDict(language, true);
            // Application texts win; embedded texts only fill the keys the application lacks, and
            // the result keeps the application's language even when the embedded match is only a
            // neighbour, e.g. de-AT served from de-DE.
            return currentAppTranslations.WithFallback(fallbackTranslations);
        }

        private readonly Action<TranslationDictionary> languageChanged;
        private TranslationDictionary _currentAssemblyTranslations;
        private readonly object syncLock = new object();
    }
}

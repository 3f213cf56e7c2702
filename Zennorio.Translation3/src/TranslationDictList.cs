using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;

namespace Zennorio.Translation3
{
    /// <summary>
    /// Represents a list of translation dictionaries (<see cref="TranslationDictionary" />) at different languages.
    /// </summary>
    /// <seealso cref="ReadOnlyCollection{TranslationDictionary}" />
    public class TranslationDictList : ReadOnlyCollection<TranslationDictionary>
    {
        /// <summary>
        /// Gets this program's default/fallback language.
        /// </summary>
        /// <value>The program's default/fallback language.</value>
        public static readonly CultureInfo EnglishLanguage = new CultureInfo("en-US");

        /// <summary>
        /// Starts empty; entries come from Add or SetDict, which keep one dictionary per language
        /// name.
        /// </summary>
        public TranslationDictList() : base(new List<TranslationDictionary>())
        {
        }

        private int IndexOf(CultureInfo language)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (LanguageComparer.Default.Equals(language, this[i].Language))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets the supported languages.
        /// </summary>
        /// <value>The supported languages.</value>
        public CultureInfo[] SupportedLanguages => this.Select(dict => dict.Language).ToArray();

        /// <summary>
        /// Gets the <see cref="TranslationDictionary"/> for english.
        /// </summary>
        /// <value>The <see cref="TranslationDictionary"/> for english.</value>
        public TranslationDictionary EnglishDictionary
        {
            get
            {
                int index = this.IndexOf(EnglishLanguage);
                if (index != -1)
                {
                    return this.Items[index];
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the translations for the specified language's <see cref="TranslationDictionary"/>.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <value>The result.</value>
        /// <exception cref="ArgumentNullException"><paramref name="language" /> is null.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">The specified language could not be
        /// found: " + language.Name + "!</exception>
        public TranslationDictionary GetDict(CultureInfo language)
        {
            if (language == null)
            {
                throw new ArgumentNullException(nameof(language));
            }

            if (this.TryGet(language, out var result))
            {
                return result;
            }

            throw new KeyNotFoundException($"The specified language could not be found: {language.Name}!");
        }

        /// <summary>
        /// Sets the translations for the specified language's <see cref="TranslationDictionary"/> to a new dictionary.
        /// The specified language must be valid and value mustn't be null.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <param name="value">The new value.</param>
        /// <exception cref="ArgumentNullException"><paramref name="language" /> or <paramref name="value" /> is null.
        /// </exception>
        public void SetDict(CultureInfo language, TranslationDictionary value)
        {
            if (language == null)
            {
                throw new ArgumentNullException(nameof(language));
            }

            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Replaces an existing entry in place, so the list order and first-language fallback
            // do not change.
            int index = this.IndexOf(language);
            if (index == -1)
            {
                // This is a valid operation, so add the language and its set of translations.
                this.Items.Add(value);
            }
            else
            {
                // The language is already in the list, so update the translation set.
                this.Items[index] = value;
            }
        }

        /// <summary>
        /// Gets the translations for the specified language's <see cref="TranslationDictionary"/>. If the language
        /// can't be found and fallback translations are specified, the latter will be returned. If the value is not
        /// specified and the specified language can't be found, a <see cref="KeyNotFoundException"/> exception will
        /// be thrown.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <param name="withFallback">If true, then a <see cref="TranslationDictionary"/> with fallback translations
        /// will be returned. These will be either the specified language's translations from the program's embedded
        /// translations or it's default translation (english.)</param>
        /// <value>The result.</value>
        /// <exception cref="ArgumentNullException"><paramref name="language" /> is null.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">The specified translation could not be
        /// found, because the specified language was not found and fallbacks were not used (or the program's
        /// translations are invalid.)</exception>
        public TranslationDictionary GetDict(CultureInfo language, bool withFallback)
        {
            if (language == null)
            {
                throw new ArgumentNullException(nameof(language));
            }

            if (!withFallback)
            {
                return this.GetDict(language);
            }

            // English is required whenever fallback is asked for, even if the requested language
            // exists.
            var english = this.EnglishDictionary ??
                throw new ArgumentException("No english language fallback found.");

            if (!this.TryGet(language, out var result))
            {
                // An unsupported language returns the English dictionary itself, not a copy.
                return english;
            }

            return result.WithFallback(english);
        }

        /// <summary>
        /// Determines whether this instance has the specified language.
        /// </summary>
        public bool Contains(CultureInfo language) => this.IndexOf(language) != -1;

        /// <summary>
        /// Tries to fetch the <see cref="TranslationDictionary"/> for the specified language.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <param name="dict">The output dictionary.</param>
        /// <returns>True if the look-up was successful.</returns>
        public bool TryGet(CultureInfo language, out TranslationDictionary dict)
        {
            var index = this.IndexOf(language);
            if (index == -1)
            {
                dict = null;
                return false;
            }

            dict = this.Items[index];

            return true;
        }

        /// <summary>
        /// Adds the specified dictionary to this instance. The new language must be unique. Identical languages are
        /// considered as duplicates.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="dict" /> is null.</exception>
        /// <exception cref="ArgumentException">If there's already a language " + dict.Language + " in this list!
        /// </exception>
        public void Add(TranslationDictionary dict)
        {
            if (dict == null)
            {
                throw new ArgumentNullException(nameof(dict));
            }

            if (this.Contains(dict.Language))
            {
                throw new ArgumentException($"The language \"{dict.Language}\" is already present in the collection!");
            }

            this.Items.Add(dict);
        }

        /// <summary>
        /// Gets the program's default language (closest supported).
        /// </summary>
        /// <returns>The program's default language.</returns>
        /// <exception cref="System.InvalidOperationException">Missing languages!.</exception>
        public CultureInfo GetDefaultLanguageForCurrentSystem()
        {
            if (this.Count == 0)
            {
                throw new InvalidOperationException("No languages available!");
            }

            var systemLanguage = CultureInfo.CurrentCulture;
            return this.GetClosestSupportedLanguage(systemLanguage);
        }

        /// <summary>
        /// Gets the closest supported language in this instance compared to a potentially unsupported other one.
        /// If the other specified language is unsupported, the top-level English language is used (or the very first
        /// supported one, if english is unsupported.)
        /// </summary>
        /// <param name="language">The desired other language (can be null).</param>
        /// <returns>The closest supported version of the specified language.</returns>
        /// <exception cref="System.InvalidOperationException">Missing languages!.</exception>
        public CultureInfo GetClosestSupportedLanguage(CultureInfo language)
        {
            var supported = this.SupportedLanguages;

            if (language != null)
            {
                // An exact name match wins, then any language with the same two-letter code, e.g.
                // "fr-CA" picks the first "fr-*" column in table order.
                var result = supported.FirstOrDefault(
                    l => LanguageComparer.Default.Equals(language, l));

                if (result != null) return result;

                result = supported.FirstOrDefault(
                    l => string.Equals(language.TwoLetterISOLanguageName, l.TwoLetterISOLanguageName,
                        StringComparison.Ordinal));

                if (result != null) return result;
            }

            // Fall back to the english language, if the system language can't be found and its valid/supported.
            var fallbackLanguage = supported.FirstOrDefault(l => LanguageComparer.Default.Equals(l, EnglishLanguage));
            if (fallbackLanguage != null)
            {
                return fallbackLanguage;
            }

            // If english (as fallback for the fallback language) is not valid, then set the first valid language.
            return supported.First();
        }

        /// <summary>
        /// Loads a translation file from a CSV.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <exception cref="FormatException">Various: Missing/bad fields etc..</exception>
        /// <exception cref="ArgumentNullException"><paramref name="filePath" /> is null.</exception>
        public static TranslationDictList LoadFromCSV(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return LoadFromCSV(stream);
            }
        }

        /// <summary>
        /// Loads a translation file from a CSV stream.
        /// </summary>
        /// <param name="stream">The readable stream.</param>
        /// <exception cref="FormatException">Various: Missing/bad fields etc..</exception>
        /// <exception cref="ArgumentNullException"><paramref name="stream" /> is null.</exception>
        /// <exception cref="ArgumentException">Stream is not readable!</exception>
        public static TranslationDictList LoadFromCSV(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (!stream.CanRead)
            {
                throw new ArgumentException("Stream is not readable!");
            }

            // A row whose cell count differs from earlier rows makes CsvHelper throw, and blank
            // lines are kept so they reach the cell-count check below as rows instead of being
            // skipped.
            var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                DetectColumnCountChanges = true,
                IgnoreBlankLines = false,
                LeaveOpen = false
            };

            // Disposing the reader also closes the caller's stream.
            using (var reader = new StreamReader(stream))
            using (CsvReader csv = new CsvReader(reader, csvConfig))
            {
                // Read the leading headers.
                if (!csv.Read())
                {
                    throw new EndOfStreamException("First row not found!");
                }

                if (csv.ColumnCount < 3)
                {
                    throw new FormatException("Too few columns!");
                }

                // The first header may be "Category" or "Catalog", case ignored; the second must
                // be "Key".
                if (!string.Equals(csv.GetField<string>(0), "Category", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(csv.GetField<string>(0), "Catalog", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException("Bad (leading) column headers!");
                }

                if (!string.Equals(csv.GetField<string>(1), "Key", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException("Bad (leading) column headers!");
                }

                // Load the language definitions (headers for the remaining columns).
                var languages = new CultureInfo[csv.ColumnCount - 2];
                for (var i = 2; i < csv.ColumnCount; i++)
                {
                    // Every header after the first two must name a culture .NET knows, or loading
                    // stops with FormatException.
                    languages[i - 2] = GetLanguage(csv.GetField<string>(i));
                }

                // Do a sanity-check for duplicates.
                var languageSet = new HashSet<CultureInfo>(languages, LanguageComparer.Default);
                if (languageSet.Count != languages.Length)
                {
                    throw new FormatException("Languages must be unique!");
                }

                // Load translations.
                TranslationDictionary[] translationsSet =
                    languages.Select(lang => new TranslationDictionary(lang)).ToArray();

                // The header is row 1, so data rows are counted from 2 in the error message.
                var row = 1;
                while (csv.Read())
                {
                    row++;

                    // Make sure there are enough columns (2 leader + 1 per language header).
                    if (csv.ColumnCount != languages.Length + 2)
                    {
                        throw new FormatException($"Invalid number of cells in (CSV) row {row}!");
                    }

                    // Process a row.
                    var cat = csv.GetField<string>(0);
                    var key = csv.GetField<string>(1);
                    for (var i = 0; i < translationsSet.Length; i++)
                    {
                        var translations = translationsSet[i];
                        var value = csv.GetField<string>(i + 2);
                        // Empty cells are skipped, leaving that key to the English fallback at
                        // lookup time.
                        if (!string.IsNullOrEmpty(value))
                        {
                            translations.Add(cat, key, value);
                        }
                    }
                }

                // Remove empty translation sets.
                TranslationDictList result = new TranslationDictList();
                // Languages with no texts at all are dropped, so a header-only column does not
                // count as supported.
                translationsSet.Where(d => d.Any()).ToList().ForEach(d => result.Add(d));

                if (!result.Any())
                {
                    throw new FormatException("No translations found!");
                }

                return result;
            }
        }

        private static CultureInfo GetLanguage(string str)
        {
            try
            {
                return new CultureInfo(str);
            }
            catch (Exception ex)
            {
                throw new FormatException("Unknown language identifier: \"" + str + "\"!", ex);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Forms;

namespace Zennorio.Translation3
{
    /// <summary>
    /// Represents a read-only dictionary which maps category and key pairs to translations.
    /// </summary>
    public class TranslationDictionary : ReadOnlyDictionary<TranslationDictionary.CategoryKeyPair, string>
    {
        /// <summary>
        /// Compares the categories and keys of <see cref="TranslationDictionary"/> instances ordinally.
        /// </summary>
        public static readonly StringComparer CategoryKeyComparer = StringComparer.Ordinal;

        /// <summary>
        /// Initializes a new instance of the <see cref="TranslationDictionary"/> class.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <exception cref="ArgumentNullException"><paramref name="language"/> is null.</exception>
        public TranslationDictionary(CultureInfo language)
            : base(new Dictionary<CategoryKeyPair, string>())
        {
            this.Language = language ?? throw new ArgumentNullException(nameof(language));
        }

        /// <summary>
        /// Gets the language of this set of translations.
        /// </summary>
        /// <value>The language.</value>
        public CultureInfo Language { get; }

        /// <summary>
        /// Tries to find a translation for the specified category and key.
        /// </summary>
        /// <param name="category">The category which the translation is in (can be null).</param>
        /// <param name="key">The translation's identification key.</param>
        /// <param name="translation">Output variable for the translation.</param>
        /// <returns>True if a translation was found.</returns>
        public bool TryGet(string category, string key, out string translation)
        {
            var pair = new CategoryKeyPair(category, key);
            return this.TryGetValue(pair, out translation);
        }

        /// <summary>
        /// Tries to find a translation for the specified key which is not in a category.
        /// </summary>
        /// <param name="key">The translation's identification key.</param>
        /// <param name="translation">Output variable for the translation.</param>
        /// <returns>True if a translation was found.</returns>
        public bool TryGet(string key, out string translation) => this.TryGet(null, key, out translation);

        /// <summary>
        /// Determines whether this instance contains the specified translation key.
        /// </summary>
        /// <param name="category">The category which the translation is in (can be null).</param>
        /// <param name="key">The translation's identification key.</param>
        /// <returns>True if a translation for the specified (+category) key was found.</returns>
        public bool ContainsKey(string category, string key) => this.TryGet(category, key, out _);

        /// <summary>
        /// Determines whether this instance contains the specified translation key without a category.
        /// </summary>
        /// <param name="key">The translation's identification key.</param>
        /// <returns>True if a translation for the specified key was found.</returns>
        public bool ContainsKey(string key) => this.TryGet(null, key, out _);

        /// <summary>
        /// Gets the translation for the specified category and key.
        /// </summary>
        /// <param name="category">The category which the translation is in.</param>
        /// <param name="key">The translation's identification key.</param>
        /// <param name="showMissing">If true, then the string returned by this method will never be null
        /// and will return the category-key pair as a string when a translation is missing.</param>
        /// <value>The translation.</value>
        public string this[string category, string key, bool showMissing = true]
        {
            get
            {
                var pair = new CategoryKeyPair(category, key);
                if (this.TryGetValue(pair, out var result))
                {
                    return result;
                }

                // ReSharper disable once InvertIf
                if (showMissing)
                {
                    // The fallback text makes a missing translation visible on screen instead of
                    // leaving a control blank.
                    return pair.ToString();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the translation for the specified key (without a category).
        /// </summary>
        /// <param name="key">The translation's identification key.</param>
        /// <param name="returnKeyIfMissing">If true, then the string returned by this method will never be null
        /// and will return the definition's key as a string when a translation is missing.</param>
        /// <value>The translation.</value>
        public string this[string key, bool returnKeyIfMissing = true] =>
            this[null, key, returnKeyIfMissing];

        /// <summary>
        /// Adds the specified translation.
        /// </summary>
        /// <exception cref="ArgumentException">Invalid translation!</exception>
        public void Add(string category, string key, string translation)
        {
            // Blank or whitespace-only translations are refused, so a stored entry always has
            // visible text.
            if (string.IsNullOrWhiteSpace(translation))
            {
                throw new ArgumentException("Invalid translation!");
            }

            var pair = new CategoryKeyPair(category, key);
            // Adding a pair that already exists throws, so a duplicate category and key in the
            // source table fails the whole load.
            this.Dictionary.Add(pair, translation);
        }

        /// <summary>
        /// Adds the specified translation (without a category).
        /// </summary>
        public void Add(string key, string translation) => this.Add(null, key, translation);

        /// <summary>
        /// Clones this instance but adds any missing keys from another set of translations to the result.
        /// </summary>
        public TranslationDictionary WithFallback(TranslationDictionary fallbackTranslations)
        {
            if (fallbackTranslations == null)
            {
                throw new ArgumentNullException(nameof(fallbackTranslations));
            }

            // The result is a new instance; neither this dictionary nor the fallback is changed.
            var result = new TranslationDictionary(this.Language);

            foreach (var kv in this)
            {
                result.Dictionary.Add(kv.Key, kv.Value);
            }

            foreach (var kv in fallbackTranslations)
            {
                // Keys already copied from this dictionary are skipped, so this instance's texts
                // take priority over the fallback's.
                if (!result.ContainsKey(kv.Key))
                {
                    result.Dictionary.Add(kv.Key, kv.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Updates the text value of a control to a translation.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <param name="category">The translation's category (not required.)</param>
        /// <param name="key">The translation's key (not required if the control has a Name.)</param>
        /// <exception cref="ArgumentNullException"><paramref name="control"/> is null.</exception>
        /// <exception cref="ArgumentException">The translation key could not be automatically determined and
        /// was not specified either.</exception>
        public void Set(Control control, string category = null, string key = null, string suffix = null)
        {
            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }

            // An empty control Name is not null, so it passes this check and then fails as an
            // invalid key.
            var dictKey = key ?? control.Name ?? throw new ArgumentException("Unable to determine translation key!");
            // A missing translation shows "category.key" with the suffix appended, e.g.
            // "File.Open" + "..." gives "File.Open...".
            control.Text = this[category, dictKey] + suffix;
        }

        /// <summary>
        /// Updates the text value of a tool item to a translation.
        /// </summary>
        /// <param name="control">The tool item.</param>
        /// <param name="category">The translation's category (not required.)</param>
        /// <param name="key">The translation's key (not required if the control has a Name.)</param>
        /// <exception cref="ArgumentNullException"><paramref name="control"/> is null.</exception>
        /// <exception cref="ArgumentException">The translation key could not be automatically determined and was
        /// not specified either.</exception>
        public void Set(ToolStripItem control, string category = null, string key = null, string suffix = null)
        {
            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }

            var dictKey = key ?? control.Name ?? throw new ArgumentException("Unable to determine translation key!");
            control.Text = this[category, dictKey] + suffix;
        }

        /// <summary>
        /// Represents a pair of keys which make up a translation's identifier.
        /// </summary>
        public readonly struct CategoryKeyPair : IEquatable<CategoryKeyPair>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="CategoryKeyPair"/> struct.
            /// </summary>
            /// <param name="category">The category.</param>
            /// <param name="key">The key.</param>
            /// <exception cref="ArgumentException">Invalid key!</exception>
            public CategoryKeyPair(string category, string key)
            {
                // An empty category is stored as null, so "" and null address the same entry and
                // hash alike.
                if (string.IsNullOrEmpty(category))
                {
                    this.Category = null;
                }
                else
                {
                    this.Category = category;
                }

                // A key must be non-empty, so every lookup, including the indexers and Set, throws
                // ArgumentException for a null or empty key instead of returning a fallback.
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Invalid key!");
                }
                else
                {
                    this.Key = key;
                }
            }

            public string Category { get; }

            public string Key { get; }

            /// <summary>
            /// A pair without a category prints with a leading dot, e.g. ".Save"; "Menu" with
            /// "Save" prints "Menu.Save".
            /// </summary>
            public override string ToString() => this.Category + "." + this.Key;

            public bool Equals(CategoryKeyPair other)
            {
                return CategoryKeyComparer.Equals(this.Category, other.Category) &&
                    CategoryKeyComparer.Equals(this.Key, other.Key);
            }

            public override bool Equals(object obj)
            {
                if (obj is CategoryKeyPair pair)
                {
                    return this.Equals(pair);
                }

                return false;
            }

            public override int GetHashCode()
            {
                if (this.Category == null)
                {
                    return CategoryKeyComparer.GetHashCode(this.Key);
                }

                // The XOR hash means swapping category and key gives the same hash; Equals still
                // tells them apart.
                return CategoryKeyComparer.GetHashCode(this.Category) ^ CategoryKeyComparer.GetHashCode(this.Key);
            }

            public static bool operator ==(CategoryKeyPair p1, CategoryKeyPair p2) => p1.Equals(p2);

            public static bool operator !=(CategoryKeyPair p1, CategoryKeyPair p2) => !(p1 == p2);
        }
    }
}

/*
 * Tests translation tables loaded from CSV text. The header is "Category,Key" followed by one
 * culture per column, and each row gives one key. The tests check fallback to English for empty
 * cells, the "Category.Key" marker for unknown keys, and language switches announced through the
 * AssemblyTranslations callback. They also check that a control's Text is filled from its Name,
 * and that malformed CSV is rejected.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;
using Zennorio.Translation3;

namespace Zennorio.Tests
{
    public class TranslationTests
    {
        /// <summary>
        /// The CSV text is turned into a UTF-8 stream, so umlauts such as Ö survive loading.
        /// </summary>
        private static TranslationDictList Load(string csv) =>
            TranslationDictList.LoadFromCSV(new MemoryStream(Encoding.UTF8.GetBytes(csv)));

        /// <summary>
        /// The German cell for Close is empty, which is the case the fallback test relies on.
        /// </summary>
        private const string TwoLanguages =
            "Category,Key,en-US,de-DE\n" +
            "Menu,Open,Open,Öffnen\n" +
            "Menu,Close,Close,\n";

        [Fact]
        public void LoadsTwoLanguagesAndFallsBackToEnglish()
        {
            TranslationDictList list = Load(TwoLanguages);

            TranslationDictionary german = list.GetDict(new CultureInfo("de-DE"), withFallback: true);
            Assert.Equal("Öffnen", german["Menu", "Open"]);
            Assert.Equal("Close", german["Menu", "Close"]);
            // An unknown key comes back as "Category.Key" by default, and as null when showMissing
            // is false.
            Assert.Equal("Menu.Missing", german["Menu", "Missing"]);
            Assert.Null(german["Menu", "Missing", showMissing: false]);
        }

        [Fact]
        public void SetAppLanguageSwitchesThroughTheCallback()
        {
            TranslationDictionary announced = null;
            // The constructor already announces the English table, so announced is set before any
            // switch.
            var translations = new AssemblyTranslations(Load(TwoLanguages), dict => announced = dict);
            Assert.Equal("Open", announced["Menu", "Open"]);

            translations.SetAppLanguage(new CultureInfo("de-DE"));

            Assert.Same(translations.CurrentAssemblyTranslations, announced);
            Assert.Equal("de-DE", translations.CurrentAssemblyLanguage.Name);
            Assert.Equal("Öffnen", announced["Menu", "Open"]);
            Assert.Equal("Close", announced["Menu", "Close"]);
        }

        [Fact]
        public void SetWritesTheTranslationIntoTheControl()
        {
            TranslationDictionary english = Load(TwoLanguages).EnglishDictionary;
            using (var button = new Button { Name = "Open" })
            {
                // The key is taken from the control's Name ("Open"), and the suffix is appended to
                // the result, giving "Open...".
                english.Set(button, "Menu", suffix: "...");
                Assert.Equal("Open...", button.Text);
            }
        }

        /// <summary>
        /// The cases are a wrong first header, an unknown culture name, a language column given
        /// twice, and a row with more cells than the header.
        /// </summary>
        [Theory]
        [InlineData("Name,Key,en-US\nMenu,Open,Open\n")]
        [InlineData("Category,Key,xx-NOT-A-LANGUAGE-1\nMenu,Open,Open\n")]
        [InlineData("Category,Key,en-US,en-US\nMenu,Open,Open,Open\n")]
        [InlineData("Category,Key,en-US\nMenu,Open,Open,Extra\n")]
        public void RejectsABadCsv(string csv)
        {
            Assert.ThrowsAny<Exception>(() => Load(csv));
        }

        [Fact]
        public void RejectsADuplicateKeyAndAMissingLanguage()
        {
            Assert.Throws<ArgumentException>(() => Load("Category,Key,en-US\nMenu,Open,Open\nMenu,Open,Again\n"));
            // A table without en-US loads, but asking it for a German table with fallback throws,
            // because there is no English table to fall back to.
            Assert.Throws<ArgumentException>(() => Load("Category,Key,de-DE\nMenu,Open,Öffnen\n").GetDict(new CultureInfo("de-DE"), withFallback: true));
        }
    }
}

/*
 * Turns the text of the up/down control into a validated decimal and back, and works out what each
 * key press, paste or step button does to that text without touching any control. ValueSnapshot
 * holds a text, the number parsed and digit-limited from it, and the ValidationSuccess flags it
 * earned; its static Validate runs format, bounds and custom-validator checks in that order
 * against a GuiState. GuiState is an immutable bundle of limits, decimal-place settings, read-only
 * flag, current selection and validator, rebuilt through its constructor by every With call.
 * HandleKey previews an edit on a copy of the text, paste replays clipboard characters through
 * HandleKey one at a time, and Increment and Decrement step the parsed number and revalidate it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils {
    partial class ZennorioNumericUpDown {
        #region View Model (string -> decimal conversion) // - V2

        /// <summary>
        /// Flags recording which checks a snapshot passed; Validate adds them cumulatively, so
        /// Bounds or Value only ever appear together with Text, and only All (value 7) yields a
        /// ValidNumber.
        /// </summary>
        [Flags]
        public enum ValidationSuccess {
            None = 0, // wrong format, syntax error
            Text = 1, // (format) it's a valid text
            Bounds = 2, // it's within the definded min/max bounds
            Value = 4, // custom validator (checked all constraints)

            All = Text | Bounds | Value
        }

        /// <summary>
        /// Immutable record of one state of the text box: the displayed text, the number parsed
        /// from it (null when nothing parses) and the flags earned. Equality compares all three, so
        /// the same number written differently, such as "1.5" and "1.50", gives unequal snapshots.
        /// </summary>
        public readonly struct ValueSnapshot : IEquatable<ValueSnapshot> {

            #region Statics

            /// <summary>
            /// Both are rebuilt on every read by validating against GuiState.Default (0 to 100, no
            /// validator). Zero passes every check; Empty does not, because an empty text fails
            /// decimal.TryParse in PassesTextValidation and so gets None and a null ValidNumber.
            /// </summary>
            public static ValueSnapshot Zero => Validate(0, GuiState.Default, true);
            public static ValueSnapshot Empty => Validate(string.Empty, GuiState.Default, true);

            #endregion

            #region Lifecycle

            /// <param name="text">The currently displayed text in the text box</param>
            public ValueSnapshot(string text, decimal? parsedNum, ValidationSuccess validationSuccess) {
                // Any bit outside All is refused, e.g. a cast value of 8 throws ArgumentException
                // here.
                if((validationSuccess & ~ValidationSuccess.All) != 0) { // check for undefined bits
                    throw new ArgumentException($"Invalid {nameof(ValidationSuccess)}: {validationSuccess}!");
                }

                Text = text;
                ParsedNumber = parsedNum;
                ValidationSuccess = validationSuccess;
            }

            public string Text { get; }
            public decimal? ParsedNumber { get; }
            public ValidationSuccess ValidationSuccess { get; }

            /// <summary>
            /// Null unless Text, Bounds and Value all passed; a parsed but out-of-range number such
            /// as 150 with Maximum 100 stays readable through ParsedNumber but not here.
            /// </summary>
            public decimal? ValidNumber => ValidationSuccess == ValidationSuccess.All ? ParsedNumber : null;

            #endregion

            #region IEquatable<ValueSnapshot>

            /// <summary>
            /// Text is compared ordinally and the number with decimal equality. The control's
            /// CurrentValue setter relies on this to skip text writes, recolouring and ValueChanged
            /// when nothing changed.
            /// </summary>
            public bool Equals(ValueSnapshot other) {
                return string.Equals(Text, other.Text, StringComparison.Ordinal)
                            && ParsedNumber == other.ParsedNumber
                            && ValidationSuccess == other.ValidationSuccess;
            }

            public override bool Equals(object? obj) =>
                // rider IDE CodeAnalysis bug: warning about different accessibility warning ignored
                obj is ValueSnapshot other && Equals(other);

            public override int GetHashCode() => HashCode.Combine(Text, ParsedNumber, ValidationSuccess);

            public static bool operator ==(ValueSnapshot a, ValueSnapshot b) => a.Equals(b);
            public static bool operator !=(ValueSnapshot a, ValueSnapshot b) => !a.Equals(b);

            #endregion

            #region Validate

            /// <exception cref="ArgumentOutOfRangeException">guiState.MaxDecimalPlaces out of bounds</exception>
            [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Literal string syntax")]
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "works from inside property-setter value usage")]
            public static ValueSnapshot Validate(string text, GuiState guiState, bool boundsValidation = true, bool valueValidation = true) {
                // Checks stop at the first failure: format first (fail gives None), a lone "-"
                // gives Text with no number, then the number is limited to MaxDecimalPlaces, then
                // bounds (fail gives Text only and the validator is not called), then the custom
                // validator. Wherever a number is returned it is the digit-limited value, not the
                // raw parse.
                if(!PassesTextValidation(text, guiState, out var parsedValue)) {
                    return new ValueSnapshot(text, null, ValidationSuccess.None);
                }
        
                // Only a lone "-" gets here, which PassesTextValidation accepts without a number
                // when Minimum is negative.
                if(parsedValue == null) {
                    return new ValueSnapshot(text, null, ValidationSuccess.Text);
                }
        
                var validationSuccess = ValidationSuccess.Text;
        
                // Confusing ex: Max 3 decimals, input -100.55555555 => -100.556
                var decimalDigitLimitedValue = ToMaxDecimalsFormat(parsedValue.Value, guiState.MaxDecimalPlaces);
                // With boundsValidation false the Bounds flag is never set, so the result can
                // never be All; the MaxDecimalPlaces setter uses this mode just to read
                // ParsedNumber.
                if(boundsValidation) {
                    if(!PassesBoundsValidation(decimalDigitLimitedValue, in guiState, out var clampedParsedValue)) {
                        return new ValueSnapshot(text, decimalDigitLimitedValue, ValidationSuccess.Text); // "parsedValue" may have digits beyond maxDecimalPlaces - but now they are limited!
                    }
                    validationSuccess |= ValidationSuccess.Bounds;
                }
        
                // A validator returning false leaves Value unset, so the snapshot keeps its number
                // but has no ValidNumber. With valueValidation false Value is never set either.
                if(valueValidation && guiState.ValueValidator != null) { // e.g. one of the allowed values
                    var valueValidated = guiState.ValueValidator(decimalDigitLimitedValue);
                    if(valueValidated) {
                        validationSuccess |= ValidationSuccess.Value;
                    }
                }

                // no validation == all passed
                if(valueValidation && guiState.ValueValidator == null) {
                    validationSuccess |= ValidationSuccess.Value;
                }

                return new ValueSnapshot(text, decimalDigitLimitedValue, validationSuccess); // "parsedValue" may have digits beyond maxDecimalPlaces - but now they are limited!
            }

            /// <exception cref="ArgumentOutOfRangeException">guiState.MaxDecimalPlaces out of bounds</exception>
            public static ValueSnapshot Validate(decimal value, GuiState guiState, bool defaultFormat, bool boundsValidation = true, bool valueValidation = true) {
                // Formats the number first (exactly DefaultDecimalPlaces digits when defaultFormat
                // is true, at most MaxDecimalPlaces otherwise) and then validates that text, so a
                // number set from code goes through the same checks as typed input; e.g. 3.5 with
                // DefaultDecimalPlaces 2 becomes "3.50" with the current separator.
                var text = ToString(value, guiState, defaultFormat);
                return Validate(text, guiState, boundsValidation, valueValidation);
            }

            /// <summary>
            /// Decides whether text is a number or an acceptable partial entry: true with a null
            /// parsedValue means a lone minus, true with a value means a complete decimal, false
            /// means reject.
            /// </summary>
            static bool PassesTextValidation(string? text, GuiState guiState, out decimal? parsedValue) {
                parsedValue = null;

                // The trimmed copy only feeds the prefix checks; TryParse below gets the original
                // text, whose surrounding whitespace the AllowLeadingWhite and AllowTrailingWhite
                // styles accept.
                var textNullSafety = text?.Trim() ?? string.Empty;
                // A separator may not come first, with or without a minus, e.g. ".5" or "-.5"; a
                // digit has to be typed before it.
                if(textNullSafety.StartsWith(".", StringComparison.Ordinal)
                   || textNullSafety.StartsWith(",", StringComparison.Ordinal) // while typing: ",2"
                   || textNullSafety.StartsWith("-.", StringComparison.Ordinal)
                   || textNullSafety.StartsWith("-,", StringComparison.Ordinal)) {
                    return false;
                }

                // A lone "-" is only a valid in-between state when negatives are allowed at all;
                // with Minimum 0 it falls through to TryParse and fails.
                if(string.Equals(textNullSafety, "-", StringComparison.Ordinal) && guiState.Minimum < 0) { // handle if "-" is typed as first character of neegative number
                    return true;
                }

                #region Invalid character (happens for pasted content)

                // '+' is refused anywhere, including as a leading sign that AllowLeadingSign would
                // otherwise accept.
                if(textNullSafety.IndexOf('+') != -1) {
                    return false;
                }

                // !!! neither AllowThousands, nor AllowCurrencySymbol for "$123": doesn't round to the bound, and gets accepted the first time, but fails afterwards and reverts to old value
                if(!decimal.TryParse(text?.Replace(',', '.') /* "Parse or TryParse methods for Double as it would with a decimal. Any number with more than 15 significant digits is changed to Double.PositiveInfinity or Double.NegativeInfinity." MS-535 */, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsedNum)) { // no decimal delimiter || multiple decimal points || invalid char
                    return false;
                }

                #endregion

                parsedValue = parsedNum;
                return true;
            }

            /// <summary>
            /// Minimum above Maximum fails every value. Otherwise the value passes exactly when
            /// clamping it into the rounded range leaves it unchanged, e.g. with 0 to 100, 150
            /// clamps to 100 and fails, 42 stays 42 and passes.
            /// </summary>
            static bool PassesBoundsValidation(decimal decimalDigitLimitedValue, in GuiState guiState, out decimal clampedParsedValue) {
                if(guiState.Minimum > guiState.Maximum) { // invalid user configuration
                    clampedParsedValue = decimalDigitLimitedValue;
                    return false;
                }

                var clamped = ClampToRoundedMinMax(decimalDigitLimitedValue, guiState);
                clampedParsedValue = clamped;

                var boundsValid = clamped == decimalDigitLimitedValue; // not within valid range – can't just expect ":Double.MaxValue||:-Double.MaxValue" if number outside min/max bounds
                return boundsValid;
            }

            #endregion
            #region ToString

            /// <exception cref="ArgumentOutOfRangeException">guiState.DefaultDecimalPlaces out of bounds</exception>
            public static string ToString(decimal value, GuiState guiState, bool defaultFormat) =>
                defaultFormat ? ToString(value, defaultDecimalPlaces: guiState.DefaultDecimalPlaces)
                              : ToString(value, maxDecimalPlaces: guiState.MaxDecimalPlaces);

            /// <exception cref="ArgumentOutOfRangeException">either maxDecimalPlaces or defaultDecimalPlaces out of bounds (ctor)</exception>
            /// <exception cref="ArgumentException">Exactly one of the parameters may be specified!</exception>
            [SuppressMessage("Globalization", "CA1309:Use ordinal StringComparison", Justification = "Replacing the decimal separator is a client-specific thing, comparison is done culture invariant.")]
            public static string ToString(decimal value, int? maxDecimalPlaces = null, int? defaultDecimalPlaces = null) {
                // Exactly one of the two counts must be given; both or neither throws
                // ArgumentException.
                if(defaultDecimalPlaces.HasValue == maxDecimalPlaces.HasValue) {
                    throw new ArgumentException($"Exactly one of \"{nameof(maxDecimalPlaces)}\" and \"{nameof(defaultDecimalPlaces)}\" must be specified!"); // Otherwise: Ambiguous conversion
                }

                // V2: localization in view only to allow proper error restoration
                var nonInvariantDecimalSeparator = CurrentDecimalSeparator;

                string quantifierString;
                if(defaultDecimalPlaces.HasValue) {
                    // Fixed digits pad the result, e.g. 2 places give the format "0.00" and 3.5
                    // becomes "3.50".
                    quantifierString = $"0.{new string('0', defaultDecimalPlaces.Value)}"; // exactly
                } else {
                    // Optional digits round and drop trailing zeros, e.g. 2 places give "0.##", so
                    // 3.5 becomes "3.5" and 3.456 becomes "3.46".
                    quantifierString = $"0.{new string('#', maxDecimalPlaces!.Value)}"; // up to
                }

                // Formatting uses the invariant culture, whose separator is '.', and only then
                // swaps in the display separator, so with ',' the text reads "3,50";
                // PassesTextValidation turns ',' back into '.' when parsing.
                return value.ToString(quantifierString, CultureInfo.InvariantCulture).Replace(".", nonInvariantDecimalSeparator);
            }

            /// <summary>
            /// Display separator taken from WinFormsUtils.NumberCulture; parsing does not use it.
            /// </summary>
            internal static string CurrentDecimalSeparator => WinFormsUtils.NumberCulture.NumberFormat.NumberDecimalSeparator;

            #endregion

            /// <summary>
            /// Diagnostic form: the quoted text, the parsed number and the flags, with the number
            /// written invariantly.
            /// </summary>
            public override string ToString() => FormattableString.Invariant($"\"{Text}\"  {ParsedNumber}  {ValidationSuccess}");

            #region HandleKey

            /// <summary>
            /// Outcome of HandleKey. The control's KeyPress handler ignores it and uses only the
            /// output text and state; it matters in paste replay, where Error cancels the whole
            /// paste and TooManyDecimals stops the replay early.
            /// </summary>
            public enum PasteCharacterResult {
                Accept,
                Error,
                TooManyDecimals
            }

            /// <summary>
            /// Computes the effect of one key, given as its KeyDown and KeyPress arguments, on this
            /// snapshot's text. A null newText means the text stays as it is; otherwise newText and
            /// newGuiState carry the edited text and caret. Order matters: copy and select-all come
            /// first, then rules on the typed character, then deletion and paste, and only ordinary
            /// characters reach the final format and decimal-digit checks.
            /// </summary>
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "The arguments are null-checked, but the compiler cant figure that out.")]
            public PasteCharacterResult HandleKey(KeyEventArgs keyDownArgs, KeyPressEventArgs keyPressArgs, GuiState guiState, Func<string?> getClipboardText, Action<string?> setClipboardText,
                out GuiState newGuiState, out string? newText) {
                // These defaults mean "no change"; every early return that does not overwrite them
                // leaves text and selection as they were.
                newGuiState = guiState;
                newText = null;

                if(keyDownArgs == null) {
                    throw new ArgumentNullException(nameof(keyDownArgs));
                }
                if(keyPressArgs == null) {
                    throw new ArgumentNullException(nameof(keyPressArgs));
                }

                var keyCode = keyDownArgs.KeyCode;
                var keyChar = keyPressArgs.KeyChar;
                var currentText = Text ?? string.Empty;

                #region Preview (for text validation)

                string previewText;
                int previewCursorPos;

                // The preview is the text as it would be after the key, with the caret after it.
                // Read-only mode keeps the current text and caret so that every check below sees
                // no change.
                if(guiState.IsTextBoxReadOnly) {
                    /* disable input - Goal: from user perspective never changing, never moving, changing color, no way to request clipboard change */
                    previewText = currentText;
                    previewCursorPos = guiState.SelectionStart;
                } else {
                    previewText = GetPreviewText(currentText, guiState.SelectionStart, guiState.SelectionLength, keyDownArgs, keyPressArgs, getClipboardText, out previewCursorPos);
                }

                // The original settings with the caret moved to the preview position and no
                // selection.
                var previewState = guiState.WithCursorAt(previewCursorPos);

                #endregion

                // Copy uses the real text and selection, not the preview, e.g. "123.4" with start
                // 1 and length 2 copies "23"; newText stays null, so nothing is edited.
                if(IsCtrlC(keyDownArgs)) { // COPY (Ctrl+C)
                    var selection = guiState.GetSelectedPartOf(currentText);
                    setClipboardText?.Invoke(selection);
                    return PasteCharacterResult.Error;
                }

                // Only the selection changes, to cover the whole current text; newText stays null.
                if(keyDownArgs.Control && keyCode == Keys.A) { // Select All
                    newGuiState = guiState.WithAllTextSelected(currentText);
                    return PasteCharacterResult.Error;
                }

                #region Whitespace rejection

                // Returns Accept but leaves newText null, so a space, tab or other whitespace
                // never enters the text.
                if(char.IsWhiteSpace(keyChar)) { // reject whitespace input (tab leaves control in current dotnet)
                    return PasteCharacterResult.Accept;
                }

                #endregion
                #region "-" middle character rejection, "," dissimilar decimal delimiter rejection/replacement, decimal length limit

                // Only the typed char is checked here; whether the minus stands in a valid place
                // is left to the format check below, e.g. "1-" fails to parse.
                if(keyChar == '-' && guiState.Minimum >= 0) { // reject "-" if (!canBeNegative)
                    return PasteCharacterResult.Error;
                }

                // Separator rules run on the preview, where the new separator sits at
                // previewCursorPos - 1. Typing "." after "-" gives "-." with caret 2; index 0
                // holds "-", not a digit, so it is refused.
                if(keyChar == '.' || keyChar == ',') {
                    var inputtedDecimalPointCount = previewText.Count(c => c == '.' || c == ',');
                    if(inputtedDecimalPointCount > 1) { // a second decimal separator cannot be entered
                        return PasteCharacterResult.Error;
                    }
                    // With no fractional digits allowed the separator is reported as
                    // TooManyDecimals instead of Error, which in paste replay stops the replay
                    // instead of rejecting the paste.
                    if(guiState.MaxDecimalPlaces == 0) {
                        return PasteCharacterResult.TooManyDecimals;
                    }
                    if(previewCursorPos >= 2 && !char.IsDigit(previewText![previewCursorPos - 2])) { // digit before separator required
                        return PasteCharacterResult.Error;
                    }
                    // Caret 1 means the separator became the first character, e.g. typing "," into
                    // an empty box.
                    if(previewCursorPos == 1) { // so there's no overwriting of "." with "," or vice versa
                        return PasteCharacterResult.Error;
                    }
                }

                #endregion
                #region Regressive minus operator handling

                // Setting newText makes the lone minus appear even though it has no number yet.
                if(string.Equals(previewText, "-", StringComparison.Ordinal) && guiState.Minimum < 0) { // handle if "-" is typed as first character of negative number
                    newText = previewText;
                    newGuiState = previewState;
                    return PasteCharacterResult.Accept;
                }

                #endregion
                #region BackSpace/Delete key

                // Deletions are taken straight from the preview without format checks, so deleting
                // "1" from "1.5" leaves ".5", which Validate then flags as None; the Error result
                // only ends the checks here.
                if(keyCode == Keys.Back || keyCode == Keys.Delete) {
                    newText = previewText;
                    newGuiState = previewState;
                    return PasteCharacterResult.Error;
                }

                #endregion
                #region Paste (Ctrl+V)

                // Paste starts from the preview, where the selection is already removed; on
                // success the replayed text replaces it, on any rejection the text stays as it
                // was.
                if(IsCtrlV(keyDownArgs)) { // "Ctrl+V" PASTE
                    if(guiState.IsTextBoxReadOnly) {
                        return PasteCharacterResult.Error;
                    }

                    if(!HandlePastingAsKeyPresses(previewState, previewText, previewCursorPos, getClipboardText, out var pastedGuiState, out var pastedText)) {
                        return PasteCharacterResult.Error;
                    }
                    newGuiState = pastedGuiState;
                    newText = pastedText;
                    return PasteCharacterResult.Error; // suppress default control handling, because "KeyDown" doesn't reliably/fast enough change the control text and causes a few calls against the event handler - text displayed incorrectly
                }

                #endregion
                #region Validation

                // Checked with the preview caret state; e.g. "12." passes, "1.2.3" fails.
                if(!PassesTextValidation(previewText, previewState, out var parsedValue)) { // e.g. too many decimal separators
                    return PasteCharacterResult.Error;
                }

                if(parsedValue != null) {
                    // With MaxDecimalPlaces 2, typing "4" after "1.23" parses to 1.234 with 3
                    // fractional digits and returns TooManyDecimals, leaving the text unchanged.
                    var numDecimalDigits = new DecimalInfo(parsedValue.Value).GetNumDecimalDigits(true);
                    if(numDecimalDigits > guiState.MaxDecimalPlaces) {
                        return PasteCharacterResult.TooManyDecimals;
                    }
                }

                #endregion

                newGuiState = previewState;
                newText = previewText;
                return PasteCharacterResult.Accept;
            }

            /// <param name="previewCursorPos">Absolute text position <b>after</b> the return preview char: 0 allowed/castable, for full text cursor selection purposes!</param>
            static string GetPreviewText(string currentText, int selectionStart, int selectionLength, KeyEventArgs keyDownArgs, KeyPressEventArgs keyPressArgs, Func<string?> getClipboardText, out int previewCursorPos) {
                // Removes any selection, then applies Back, Delete or the typed char. For "123"
                // with caret 3 and no selection, Back gives "12" with caret 2, Delete leaves "123"
                // with caret 3 and "4" gives "1234" with caret 4; with "2" selected (start 1,
                // length 1) Back gives "13" with caret 1.
                var previewText = currentText;

                // A selection is removed first; Back and Delete then only delete the selection.
                if(selectionLength > 0) {
                    // there is a selection that will be deleted/replaced
                    previewText = previewText.Remove(selectionStart, selectionLength);
                    previewCursorPos = selectionStart;
                    if(keyDownArgs.KeyCode == Keys.Back || keyDownArgs.KeyCode == Keys.Delete) {
                        return previewText;
                    }
                }

                // Paste only removes the selection here; the clipboard is read later in
                // HandlePastingAsKeyPresses.
                if(IsCtrlV(keyDownArgs)) { // we don't support Ctrl+V by key repeats because the clipboard could theoretically change between key events
                    previewCursorPos = selectionStart;
                    return previewText;
                }

                // Back removes the char left of the caret; at caret 0 or on empty text nothing is
                // removed and the caret goes to 0. A Back that removed a selection has already
                // returned above.
                if(keyDownArgs.KeyCode == Keys.Back) {
                    if((selectionLength == 0) && selectionStart > 0 && previewText?.Length > 0) {
                        previewText = previewText.Remove(selectionStart - 1, 1);
                        previewCursorPos = selectionStart - 1;
                    } else {
                        previewCursorPos = 0;
                    }
                    return previewText;
                }

                // Delete removes the character after the cursor, if there is one.
                if(keyDownArgs.KeyCode == Keys.Delete) {
                    if(selectionStart < previewText.Length) {
                        previewText = previewText.Remove(selectionStart, 1);
                    }
                    previewCursorPos = selectionStart;
                    return previewText;
                }

                // Every other key inserts its KeyChar at the cursor.
                previewCursorPos = selectionStart + 1;
                return previewText.Insert(selectionStart, keyPressArgs.KeyChar.ToString()); // replace deleted part with new character
            }

            /// <summary>
            /// Pastes by feeding each character through HandleKey as if typed, so pasted text obeys
            /// the same rules as typing. The clipboard is filtered first, then the pasted
            /// characters followed by the text after the caret are replayed onto the text before
            /// the caret; e.g. "15" with caret 1 and clipboard "23" gives prefix "1", a replay of
            /// "235", result "1235".
            /// </summary>
            static bool HandlePastingAsKeyPresses(GuiState initialGuiState, string previewText, int previewCursorPos, Func<string?> getClipboardText, out GuiState newGuiState, out string? newText) {
                newGuiState = default;
                newText = null;

                var clipboardText = getClipboardText?.Invoke();
                // An empty clipboard still deletes the selection, kept only if what remains passes
                // the format check.
                if(string.IsNullOrEmpty(clipboardText)) { // restore evaluation for old text - or Return of unaltered - e.g. Ctrl+V (paste) with empty clipboard
                    var deleteSelectedPart = PassesTextValidation(previewText, initialGuiState, out _);
                    if(!deleteSelectedPart) {
                        return false;
                    }
                    newGuiState = initialGuiState;
                    newText = previewText;
                    return true;
                }

                #region Validation of clipboard text

                var trimmedClipboardText = clipboardText!.Trim();
                // After trimming only digits, signs and separators may remain; a letter or an
                // inner space rejects the whole paste, e.g. "12 34" or "$5".
                var containsInvalidChar = trimmedClipboardText.Any(ch => !(char.IsDigit(ch) || ch == '-' || ch == '+' || ch == '.' || ch == ','));
                if(containsInvalidChar) {
                    return false;
                }
                // One leading '+' is dropped, so "+42" pastes as "42"; "++4" or "4+2" still
                // contain '+' and are rejected below.
                if(trimmedClipboardText.StartsWith("+", StringComparison.Ordinal)) {
                    trimmedClipboardText = trimmedClipboardText.Substring(1);
                }
                if(trimmedClipboardText.IndexOf('+') != -1) { // rejected if '+' in middle
                    return false;
                }

                #endregion

                // Everything after the caret is replayed after the pasted characters, so it passes
                // the same checks as if retyped.
                var previewPrefix = previewText.Substring(0, previewCursorPos);
                var previewSuffix = trimmedClipboardText + previewText.Substring(previewCursorPos);
                var previewCursorNewPosAfterPaste = previewCursorPos + trimmedClipboardText.Length;

                // Replay starts with the caret at the end of the prefix; each accepted key moves
                // it one place right, so characters are appended in order.
                var previewState = initialGuiState.WithCursorAt(previewCursorPos);

                var replayedText = previewPrefix;
                foreach(var ch in previewSuffix) {
                    var nextKeyPress = SimulateClipboardKeyPress(ch);
                    // A fresh snapshot of the text built so far; HandleKey reads only its Text.
                    var replayedSnapshot = new ValueSnapshot(replayedText, null, ValidationSuccess.None);
                    // The simulated keys carry no Ctrl modifier, so the copy and paste branches
                    // and these throwing clipboard callbacks are not reached during replay.
                    var result = replayedSnapshot.HandleKey(nextKeyPress.keyDown, nextKeyPress.keyPress, previewState, () => throw new InvalidOperationException("Clipboard not accessible during simulated (CTRL+V) key presses!"), _ => throw new InvalidOperationException("Clipboard not accessible during simulated (CTRL+V) key presses!"), out var nextGuiState, out var nextText);
                    // One refused character, e.g. a second separator or a '-' after a digit,
                    // cancels the entire paste.
                    if(result == PasteCharacterResult.Error) {
                        return false;
                    }
                    // Characters from here on are dropped, including any that followed the caret;
                    // e.g. with MaxDecimalPlaces 2, pasting "1.2345" into an empty box keeps
                    // "1.23".
                    if(result == PasteCharacterResult.TooManyDecimals) {
                        break;
                    }
                    replayedText = nextText!;
                    previewState = nextGuiState;
                }

                // Final format check on the whole replayed text, with the state the replay
                // reached.
                if(!PassesTextValidation(replayedText, previewState, out _)) {
                    return false;
                }

                // The caret goes to the end of the pasted part, or to the end of the text when
                // truncation made it shorter; for "15", caret 1 and "23" that is min(3, 4) = 3.
                newGuiState = previewState.WithCursorAt(Math.Min(previewCursorNewPosAfterPaste, previewState.SelectionStart)); // remember - may have been changed due to maxDecimalPlaces handling
                newText = replayedText; // may again have different decimals now than clipboardText
                return true;
            }

            /// <summary>
            /// Builds unmodified KeyDown and KeyPress arguments for one character; only digits,
            /// '.', ',' and '-' are mapped, anything else throws ArgumentOutOfRangeException.
            /// </summary>
            static (KeyEventArgs keyDown, KeyPressEventArgs keyPress) SimulateClipboardKeyPress(char ch) {
                var keys = ch switch {
                    '0' => Keys.D0,
                    '1' => Keys.D1,
                    '2' => Keys.D2,
                    '3' => Keys.D3,
                    '4' => Keys.D4,
                    '5' => Keys.D5,
                    '6' => Keys.D6,
                    '7' => Keys.D7,
                    '8' => Keys.D8,
                    '9' => Keys.D9,
                    '.' => Keys.OemPeriod,
                    ',' => Keys.Oemcomma,
                    '-' => Keys.Subtract,
                    _ => throw new ArgumentOutOfRangeException(nameof(ch)),
                };
                return (new KeyEventArgs(keys), new KeyPressEventArgs(ch));
            }

            #endregion
            #region Offset and RepairValue: buttons and up/down keys

            /// <summary>
            /// Step the value up or down; null means nothing should change, otherwise the new
            /// snapshot comes back with a state whose caret is at the end of its text.
            /// </summary>
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "thats the point")]
            public ValueSnapshot? Increment(GuiState guiState, out GuiState nextGuiState) => ApplyOffset(true, in guiState, out nextGuiState);
            public ValueSnapshot? Decrement(GuiState guiState, out GuiState nextGuiState) => ApplyOffset(false, in guiState, out nextGuiState);

            /// <summary>
            /// The step is first limited to MaxDecimalPlaces; if that gives 0 the smallest step of
            /// that precision is used, e.g. 0.01 for 2 places and 1 for 0 places. The stepped value
            /// is rounded to DefaultDecimalPlaces, formatted with exactly that many digits and
            /// validated.
            /// </summary>
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "thats the point")]
            ValueSnapshot? ApplyOffset(bool up, in GuiState guiState, out GuiState nextGuiState) {
                nextGuiState = guiState;

                #region Round Increment in playground - increment of 0 would break the endless loop

                // Cannot be changed at runtime, as it is checked in the public setter (< 0 not allowed)!
                var increment = guiState.Increment;
                var decimalInfo = new DecimalInfo(guiState.Increment);
                var numDecimalDigits = decimalInfo.GetNumDecimalDigits(false);
                if(numDecimalDigits > guiState.MaxDecimalPlaces) { // apply some round off
                    increment = decimalInfo.WithDecimalDigitCount((byte)guiState.MaxDecimalPlaces, false); // 0 results in "0"
                }
                if(increment == 0) { // has been converted to 0 due to rounding
                    increment = guiState.MaxDecimalPlaces > 0 ? (decimal)Math.Pow(10, -guiState.MaxDecimalPlaces) : decimal.One;
                }

                #endregion

                // changeBy carries the sign, e.g. -5 for a step of 5 downward.
                var (old, changeBy) = (this, up ? increment : decimal.Negate(increment));

                // With ButtonClickClampsToIncrement the value first snaps to a multiple of the
                // step: with step 5, 7 goes up to 10 or down to 5; only a value already on the
                // grid, such as 10, moves a full step to 15 or 5.
                decimal? newRawValue =
                    guiState.ButtonClickClampsToIncrement && old.ParsedNumber.HasValue
                        ? (up ? Math.Ceiling(old.ParsedNumber.Value / increment) : Math.Floor(old.ParsedNumber.Value / increment)) * increment
                        : old.ParsedNumber;
                // A null ParsedNumber gives null in both branches, so empty or "-" text cannot be
                // stepped and ApplyOffset returns null below.
                var newValue = ((!guiState.ButtonClickClampsToIncrement) || (old.ParsedNumber == newRawValue)) // normal View Model operation if (!onlyOnIncrementScale || noClamping)
                    ? old.ParsedNumber + changeBy
                    : newRawValue; // else no further changes - carry old to 1st new step taken

                // Don't round off to default position BEFORE Validation, but aftwards!
                var formattedNewValue = ToDefaultFormat(newValue, guiState.DefaultDecimalPlaces);
                if(formattedNewValue == null) {
                    return null;
                }
                // The new value is accepted if old and new are both in bounds, or if the old one
                // was already out of bounds. From 100 with Maximum 100, a step up gives 101, fails
                // bounds and returns null, leaving 100; from 150 a step down to 149 is accepted
                // although still outside.
                var validated = Validate(formattedNewValue.Value, guiState, true);
                // "Breaks availability when pushed beyond min/max limits" OR "Moved 1st into valid range"
                if((IsBoundsValid(old) && IsBoundsValid(validated)) || (!IsBoundsValid(old))) {
                    nextGuiState = guiState.WithCursorAtEndOf(validated); // like "mouse scroll"
                    return validated;
                }
                return null;
            }

            /// <summary>
            /// True when the Bounds flag is set; a lone "-" or empty text has no Bounds flag and
            /// counts as out of bounds.
            /// </summary>
            static bool IsBoundsValid(ValueSnapshot snapshot) => (snapshot.ValidationSuccess & ValidationSuccess.Bounds) == ValidationSuccess.Bounds;

            /// <summary>
            /// Null passes through; otherwise the value gets exactly defaultDecimalPlaces
            /// fractional digits, with missing ones added.
            /// </summary>
            public static decimal? ToDefaultFormat(decimal? value, int defaultDecimalPlaces) =>
                value == null ? null : (decimal?)ToDefaultFormat(value.Value, defaultDecimalPlaces);

            public static decimal ToDefaultFormat(decimal value, int defaultDecimalPlaces) => LimitDecimalDigits(value, defaultDecimalPlaces, true); // use of Math.Round fails in .NET framework: invalid cast exception

            /// <summary>
            /// At most maxDecimalPlaces digits, none added; this is the limit Validate applies to
            /// every parsed number.
            /// </summary>
            static decimal ToMaxDecimalsFormat(decimal value, int maxDecimalPlaces) => LimitDecimalDigits(value, maxDecimalPlaces, false); // use of Math.Round fails in .NET framework: invalid cast exception

            /// <summary>
            /// Counts outside 0 to 255 throw here because DecimalInfo takes the count as a byte.
            /// </summary>
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "The thrown exception never bubbles up to the user.")]
            static decimal LimitDecimalDigits(decimal value, int numDecimalDigits, bool addMissingDecimalDigits) {
                if(numDecimalDigits < 0 || numDecimalDigits > byte.MaxValue) {
                    throw new ArgumentOutOfRangeException(nameof(numDecimalDigits));
                }

                var decimalInfo = new DecimalInfo(value);
                return decimalInfo.WithDecimalDigitCount((byte)numDecimalDigits, addMissingDecimalDigits);
            }

            #endregion
        }

        #endregion
        #region GuiState

        /// <summary>
        /// Immutable set of the control's settings and the text box selection, passed into every
        /// validation and key-handling call. Changes go through With and the WithCursor and
        /// WithAllTextSelected helpers, which return a new instance checked by the constructor.
        /// </summary>
        public readonly struct GuiState : IEquatable<GuiState> {
            internal const string DefaultMinimumString = "0";
            internal const string DefaultMaximumString = "100";
            internal const string DefaultIncrementString = "1";
            /// <summary>
            /// 28 is also the largest number of fractional digits a decimal can carry.
            /// </summary>
            internal const int DefaultMaxDecimalPlaces = 28; // int32->28: System.OverflowException: 'Value was either too large or too small for a Currency.'
            internal const int DefaultDefaultDecimalPlaces = 0;

            #region Lifecycle

            /// <exception cref="ArgumentOutOfRangeException">increment, max|min decimal places</exception>
            public GuiState(decimal minimum, decimal maximum, decimal increment, int maxDecimalPlaces, int defaultDecimalPlaces, bool isTextBoxReadOnly, int selectionStart, int selectionLength, bool buttonClickClampsToIncrement, Func<decimal, bool>? valueValidator) {
                // Increment must be positive and counts and selection non-negative. Minimum and
                // Maximum are not compared here; a reversed range makes every bounds check fail
                // instead.
                if(increment <= 0) {
                    throw new ArgumentOutOfRangeException(nameof(increment));
                }
                if(maxDecimalPlaces < 0) {
                    throw new ArgumentOutOfRangeException(nameof(maxDecimalPlaces));
                }
                if(defaultDecimalPlaces < 0) {
                    throw new ArgumentOutOfRangeException(nameof(defaultDecimalPlaces));
                }
                if(selectionStart < 0) {
                    throw new ArgumentOutOfRangeException(nameof(selectionStart));
                }
                if(selectionLength < 0) {
                    throw new ArgumentOutOfRangeException(nameof(selectionLength));
                }

                Minimum = minimum;
                Maximum = maximum;
                Increment = increment;
                MaxDecimalPlaces = maxDecimalPlaces;
                DefaultDecimalPlaces = defaultDecimalPlaces;
                IsTextBoxReadOnly = isTextBoxReadOnly;
                SelectionStart = selectionStart;
                SelectionLength = selectionLength;
                ButtonClickClampsToIncrement = buttonClickClampsToIncrement;
                ValueValidator = valueValidator;
            }

            /// <exception cref="ArgumentOutOfRangeException">increment, max|min decimal places</exception>
            public GuiState With(decimal? minimum = null, decimal? maximum = null, decimal? increment = null, int? maxDecimalPlaces = null, int? defaultDecimalPlaces = null, bool? isTextBoxReadOnly = null, int? selectionStart = null, int? selectionLength = null, bool? buttonClickClampsToIncrement = null, Func<decimal, bool>? valueValidator = null) =>
                new GuiState(
                    minimum ?? Minimum,
                    maximum ?? Maximum,
                    increment ?? Increment,
                    maxDecimalPlaces ?? MaxDecimalPlaces,
                    defaultDecimalPlaces ?? DefaultDecimalPlaces,
                    isTextBoxReadOnly ?? IsTextBoxReadOnly,
                    selectionStart ?? SelectionStart,
                    selectionLength ?? SelectionLength,
                    buttonClickClampsToIncrement ?? ButtonClickClampsToIncrement,
                    valueValidator ?? ValueValidator
                );

            /// <summary>
            /// Selects all text.
            /// </summary>
            /// <param name="text">
            /// Text with which to replace the old.
            /// May be null.
            /// </param>
            /// <returns>
            /// Derived copy.
            /// </returns>
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "works from inside property-setter value usage")]
            public GuiState WithAllTextSelected(string? text) => With(selectionStart: 0, selectionLength: text?.Length ?? 0);

            /// <summary>
            /// Selects the snapshot's whole text, e.g. a 5-char text gives start 0 and length 5.
            /// </summary>
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "works from inside property-setter value usage")]
            public GuiState WithAllTextSelected(ValueSnapshot value) => WithAllTextSelected(value.Text);

            public GuiState WithCursorAtStart() => WithCursorAt(0);

            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "works from inside property-setter value usage")]
            public GuiState WithCursorAtEndOf(string? text) => WithCursorAt(text?.Length ?? 0);

            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "works from inside property-setter value usage")]
            public GuiState WithCursorAtEndOf(ValueSnapshot value) => WithCursorAtEndOf(value.Text);

            /// <summary>
            /// Every caret helper goes through With, which rebuilds through the constructor, so a
            /// negative index throws ArgumentOutOfRangeException. With treats each null argument as
            /// "keep", so it can replace ValueValidator but never clear it.
            /// </summary>
            [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "works from inside property-setter value usage")]
            public GuiState WithCursorAt(int index) => With(selectionStart: index, selectionLength: 0);

            #endregion
            #region Properties

            public decimal Minimum { get; }
            public decimal Maximum { get; }
            public decimal Increment { get; }
            public int MaxDecimalPlaces { get; }
            public int DefaultDecimalPlaces { get; }
            public bool IsTextBoxReadOnly { get; }
            public int SelectionStart { get; }
            public int SelectionLength { get; }
            public bool ButtonClickClampsToIncrement { get; }
            public Func<decimal, bool>? ValueValidator { get; }

            /// <summary>
            /// 0 to 100, step 1, up to 28 places, 0 default places, editable, caret at 0, no
            /// snapping, no validator; ValueSnapshot.Zero and Empty are validated against it.
            /// </summary>
            public static readonly GuiState Default = new GuiState(decimal.Zero, 100, decimal.One, DefaultMaxDecimalPlaces, DefaultDefaultDecimalPlaces, false, 0, 0, false, null);

            /// <summary>
            /// Computes editor selection. (Clamps within range from 0 till text.Length.)
            /// </summary>
            /// <param name="text">
            /// Text currently inside editor/displayed.
            /// May be null.
            /// </param>
            /// <returns>
            /// Selection substring.
            /// May be null, iff text is.
            /// </returns>
            public string? GetSelectedPartOf(string? text) {
                // Start and end are clamped into the text, e.g. "123" with start 1 and length 5
                // gives "23", and start 5 gives "". Null text gives null.
                if(text == null) {
                    return null;
                }

                var from = (int)ClampValue(SelectionStart, decimal.Zero, text.Length);
                var till = (int)ClampValue(from + SelectionLength, from, text.Length);
                var selectionLength = till - from;
                return text.Substring(from, selectionLength);
            }

            #endregion

            #region IEquatable<GuiState>

            /// <summary>
            /// Validators compare by reference, so two separately created lambdas with the same
            /// body make states unequal.
            /// </summary>
            public bool Equals(GuiState other) =>
                (Minimum == other.Minimum)
                && (Maximum == other.Maximum)
                && (Increment == other.Increment)
                && (MaxDecimalPlaces == other.MaxDecimalPlaces)
                && (DefaultDecimalPlaces == other.DefaultDecimalPlaces)
                && (IsTextBoxReadOnly == other.IsTextBoxReadOnly)
                && (SelectionStart == other.SelectionStart)
                && (SelectionLength == other.SelectionLength)
                && ReferenceEquals(ValueValidator, other.ValueValidator);

            public override bool Equals(object? obj) => obj is GuiState other && Equals(other);

            public static bool operator ==(GuiState left, GuiState right) => left.Equals(right);
            public static bool operator !=(GuiState left, GuiState right) => !left.Equals(right);

            #endregion
        }

        #endregion
    }
}

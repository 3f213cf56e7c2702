/*
 * A WinForms user control for entering a decimal through a text box and two arrow buttons laid out
 * in a TableLayoutPanel. Every edit goes through ValueSnapshot: KeyDown remembers the key,
 * KeyPress asks HandleKey for the new text and selection and suppresses the text box's own
 * handling, and the result is validated and written back through the CurrentValue setter, which
 * updates the box and the error colour and raises ValueChanged. Settings live in separate
 * properties and are gathered into a fresh GuiState on each read of CurrentGuiState; changing
 * bounds, decimal places or the validator revalidates the current text. The nested TextBoxPanel
 * draws the border and colours, and CustomButton paints the arrows and repeats clicks while held
 * down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Zennorio.Utils;

namespace Zennorio.WinForms.Utils {
    [Designer(typeof(FixedHeightDesignerHelper))]
    public partial class ZennorioNumericUpDown : UserControl {
        #region Static

        /// <summary>
        /// Starting size of the text box panel; the buttons are first made square from its 20-pixel
        /// height.
        /// </summary>
        static readonly Size DefaultTextBoxSize = new Size(100, 20);
        /// <summary>
        /// Space between the painted border and the text box, left 3, top 1, right 3, bottom 1.
        /// </summary>
        static readonly Padding DefaultTextBoxMargin = new Padding(3, 1, 3, 1);

        #endregion
        #region Lifecycle

        /// <summary>
        /// Created once in the constructor; UpdateTableLayoutPanelChildren moves them between
        /// layout cells.
        /// </summary>
        readonly TextBoxPanel textBoxPanel;
        readonly CustomButton upButton, downButton;
        /// <summary>
        /// Children are built before any state is set, because CurrentGuiState and CurrentValue
        /// read and write the text box.
        /// </summary>
        public ZennorioNumericUpDown() {

            // Only makes the placeholder number below differ from Zero.
            var valueOffset = 1;

            Padding = new Padding(0);
            var buttonSize = new Size(DefaultTextBoxSize.Height, DefaultTextBoxSize.Height);
            Height = DefaultTextBoxSize.Height;

            WinFormsUtils.TryApplyDefaultAutoScale(this);

            #region tableLayoutPanel

            // The panel fills the control and sizes its single row to its content; the columns
            // come from UpdateTableLayoutPanelChildren.
            tableLayoutPanel.AutoSize = true;
            tableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Padding = new Padding(0);
            tableLayoutPanel.Margin = new Padding(0);
            tableLayoutPanel.RowStyles.Clear();
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.ColumnStyles.Clear();
            Controls.Add(tableLayoutPanel);

            #endregion
            #region textBoxPanel

            textBoxPanel = new TextBoxPanel(this) {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0)
            };
            // KeyDown handles arrows and remembers the key, KeyPress performs all typed edits,
            // TextChanged revalidates changes not written through CurrentValue, LostFocus feeds
            // TotalFocusLost, and SizeChanged resizes the buttons.
            textBoxPanel.TextBox.KeyDown += textBox_KeyDown;
            textBoxPanel.TextBox.KeyPress += textBox_KeyPress;
            textBoxPanel.TextBox.LostFocus += textBox_LostFocus;
            textBoxPanel.SizeChanged += textBoxPanel_SizeChanged;
            textBoxPanel.TextBox.TextChanged += textBox_TextChanged;

            #endregion
            #region upButton

            // Flat, text-less buttons with the text box border colour; CustomButton paints the
            // arrow from IsUpButton.
            upButton = new CustomButton(this) {
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0),
                Size = buttonSize,
                Text = null,
                IsUpButton = true,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = VisualStyleInformation.TextControlBorder },
            };
            upButton.LostFocus += Button_LostFocus;
            upButton.Click += upButton_Click;

            #endregion
            #region downButton

            downButton = new CustomButton(this) {
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0),
                Size = buttonSize,
                Text = null,
                IsUpButton = false,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = VisualStyleInformation.TextControlBorder },
            };
            downButton.LostFocus += Button_LostFocus;
            downButton.Click += downButton_Click;

            #endregion

            // Places the children before the first value is shown.
            UpdateTableLayoutPanelChildren();

            // Every value here equals a field initializer, so the property setters return early
            // and no revalidation runs; in effect only the selection is set.
            CurrentGuiState = GuiState.Default;
            var displayValueZero = ValueSnapshot.Zero;
            var displayValueOther = new ValueSnapshot(displayValueZero.ToString() + "a", displayValueZero.ParsedNumber + valueOffset, ValidationSuccess.None); // to ensure changed value, initialize with something different!
            // Assigned to the field, not the property, so the following assignment of Zero sees
            // different text, flags and number: it writes the Zero text into the box, keeps the
            // normal colour and raises ValueChanged.
            _currentValue = displayValueOther;
            CurrentValue = displayValueZero;
        }

        /// <summary>
        /// After base disposal, drops event subscribers and the validator so the control holds no
        /// references to them.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

            ValueChanged = null;
            ValueValidator = null;
            TotalFocusLost = null;
        }

        /// <summary>
        /// Also applied to the inner text box; the null check covers calls made before the
        /// constructor has created textBoxPanel.
        /// </summary>
        public override Font Font {
            get => base.Font;
            set {
                base.Font = value;
                if(textBoxPanel?.TextBox != null) {
                    textBoxPanel.TextBox.Font = value;
                }
            }
        }

        /// <summary>
        /// Margin of the text box inside the painted border, forwarded to TextBoxPanel, which
        /// recomputes its height and padding.
        /// </summary>
        [DefaultValue(typeof(Padding), "3, 1, 3, 1")]
        public Padding MinimumTextMargin {
            get => textBoxPanel.TextBoxMargin;
            set => textBoxPanel.TextBoxMargin = value;
        }

        /// <summary>
        /// Sizes the buttons from the text box height and keeps the control at least three buttons
        /// wide; e.g. height 20 gives 19-pixel-wide buttons and a minimum width of 57.
        /// </summary>
        void textBoxPanel_SizeChanged(object? sender, EventArgs e) {
            try {
                tableLayoutPanel.SuspendLayout();

                var textBoxHeight = textBoxPanel.Height;
                var buttonWidth = textBoxHeight;
                // An odd width leaves a single centre column, as DrawTriangle also makes its
                // symbol size odd.
                if(buttonWidth % 2 == 0) {
                    buttonWidth -= 1;
                }
                var buttonSize = new Size(buttonWidth, textBoxHeight);

                downButton.Size = buttonSize;
                upButton.Size = buttonSize;
                Height = buttonSize.Height;

                // MinimumSize is only ever raised here, never lowered when the height shrinks.
                var minWidth = 3 * buttonSize.Width;
                if(Width < minWidth) {
                    MinimumSize = new Size(minWidth, 0);
                }
            } catch(Exception exc) {
                // As in the other event handlers here, a failure gets the control's state attached
                // and goes to WinFormsUtils.RaiseUnhandledException instead of propagating out of
                // the event.
                AddStateTo(exc);
                WinFormsUtils.RaiseUnhandledException(exc);
            } finally {
                // ResumeLayout runs even after a failure; the extra layout pass is queued through
                // WinFormsUtils.TryBeginInvoke only once the control has a parent.
                tableLayoutPanel.ResumeLayout();
                if(Parent != null) {
                    WinFormsUtils.TryBeginInvoke(this, performLayout, false);

                    void performLayout() {
                        tableLayoutPanel.PerformLayout();
                        tableLayoutPanel.Refresh();
                    }
                        
                }
                    
            }
        }

        #endregion
        #region Buttons

        /// <summary>
        /// Reached from a normal click and from every repeat tick of CustomButton's timer.
        /// </summary>
        void upButton_Click(object? sender, EventArgs e) {
            HandleUpDown(true, false);
        }
        void downButton_Click(object? sender, EventArgs e) {
            HandleUpDown(false, false);
        }

        /// <summary>
        /// Shared by the buttons and the Up/Down keys. A null from Increment or Decrement, e.g. for
        /// empty text or a step past the bounds, leaves value and selection unchanged.
        /// </summary>
        void HandleUpDown(bool up, bool isKeyPress) {
            try {
                if(!isKeyPress) {
                    Focus(); // Unlike keyboard keys, clicking the buttons with the mouse doesn't set the focus, so set it here.
                }

                var newValue = up
                    ? CurrentValue.Increment(CurrentGuiState, out var newGuiState)
                    : CurrentValue.Decrement(CurrentGuiState, out newGuiState);

                if(newValue == null) {
                    return;
                }

                CurrentValue = newValue.Value; // Uses the old guiState, so update it afterwards.
                // The new state puts the caret at the end of the new text, so it is applied only
                // once that text is in the box.
                CurrentGuiState = newGuiState;
            } catch(Exception exc) {
                AddStateTo(exc);
                WinFormsUtils.RaiseUnhandledException(exc);
            }
        }

        #endregion
        #region CurrentGuiState

        /// <summary>
        /// Rebuilt from the properties and the live text box selection on every read, with the
        /// GuiState constructor checks running each time. The setter writes each property back;
        /// Minimum, Maximum and ValueValidator revalidate the text when they actually change.
        /// </summary>
        GuiState CurrentGuiState {
            get => new GuiState(Minimum, Maximum, Increment, MaxDecimalPlaces, DefaultDecimalPlaces, IsTextBoxReadOnly, textBoxPanel.TextBox.SelectionStart, textBoxPanel.TextBox.SelectionLength, ButtonClickClampsToIncrement, ValueValidator);
            set {
                Minimum = value.Minimum;
                Maximum = value.Maximum;
                Increment = value.Increment;
                MaxDecimalPlaces = value.MaxDecimalPlaces;
                DefaultDecimalPlaces = value.DefaultDecimalPlaces;
                IsTextBoxReadOnly = value.IsTextBoxReadOnly;
                textBoxPanel.TextBox.Select(value.SelectionStart, value.SelectionLength);
                ButtonClickClampsToIncrement = value.ButtonClickClampsToIncrement;

                ValueValidator = value.ValueValidator; // "ValidateCurrentText()" - must happen after all updates above!
            }
        }

        #endregion
        #region CurrentValue

        /// <summary>
        /// Backing field of CurrentValue; written directly only by the constructor.
        /// </summary>
        ValueSnapshot _currentValue;
        ValueSnapshot CurrentValue {
            get => _currentValue;
            // The only place code writes text into the box. An equal snapshot returns at once,
            // with no repaint or event; otherwise text, error colour and ValueChanged are updated
            // in that order.
            set {
                if(_currentValue == value) {
                    return;
                }

                if(!string.Equals(_currentValue.Text, value.Text)) {
                    var textBox = textBoxPanel.TextBox;
                    // TextChanged is detached while writing so textBox_TextChanged does not
                    // validate the box text again and reenter this setter.
                    textBox.TextChanged -= textBox_TextChanged;
                    textBox.Text = value.Text;
                    textBox.TextChanged += textBox_TextChanged;

                    // selection must be set by the caller, at exactly the required position!
                }

                // Anything short of All counts as an error, e.g. a lone "-" (Text only) or a
                // number the validator refused.
                var oldErrorIndication = _currentValue.ValidationSuccess != ValidationSuccess.All;
                var newErrorIndication = value.ValidationSuccess != ValidationSuccess.All;
                if(oldErrorIndication != newErrorIndication) { // to avoid flickering
                    textBoxPanel.IndicateError = newErrorIndication;
                }

                // The field is updated before the event, so handlers reading RawValue or Value see
                // the new snapshot.
                var oldValue = _currentValue;
                _currentValue = value;
                RaiseValueChanged(oldValue, value);
            }
        }

        /// <summary>
        /// Full snapshot with text and flags, unlike Value, which is null unless every check
        /// passed.
        /// </summary>
        public ValueSnapshot RawValue => CurrentValue;

        #endregion
        #region TextBox key handlers

        /// <summary>
        /// Last KeyDown arguments, paired with the following KeyPress because HandleKey needs both
        /// KeyCode and KeyChar. Stored before the read-only check so keys typed into a read-only
        /// box, where copy and select-all still work, can be handled on KeyPress.
        /// </summary>
        KeyEventArgs? lastKeyDownEventArg;
        void textBox_KeyDown(object? sender, KeyEventArgs e) {
            try {
                lastKeyDownEventArg = e;

                if(IsTextBoxReadOnly) {
                    return;
                }

                // Up/Down step the value and are marked handled so the text box does not process
                // them further.
                if(e.KeyCode == Keys.Up) {
                    HandleUpDown(true, true);
                    e.Handled = true;
                } else if(e.KeyCode == Keys.Down) {
                    HandleUpDown(false, true);
                    e.Handled = true;
                }
            } catch(Exception exc) {
                // Key data is added to the exception for diagnostics.
                exc.Data.SafeAdd("KeyData", (e?.KeyData).ToString());
                AddStateTo(exc);
                WinFormsUtils.RaiseUnhandledException(exc);
            }
        }

        /// <summary>
        /// All typed text goes through here rather than into the text box directly.
        /// </summary>
        void textBox_KeyPress(object? sender, KeyPressEventArgs e) {
            try {
                // A KeyPress without a recorded KeyDown cannot be interpreted, so the char is
                // swallowed.
                if(lastKeyDownEventArg == null) {
                    e.Handled = true;
                    return;
                }

                var prevGuiState = CurrentGuiState;
                var prevValue = CurrentValue;
                // The result code is not used; only a non-null newText changes the value.
                prevValue.HandleKey(lastKeyDownEventArg, e, prevGuiState, getClipboardText, setClipboardText, out var newGuiState, out var newText);
                // Always handled, so the text box never inserts the char itself; e.g. with
                // MaxDecimalPlaces 2, typing "4" after "1.23" yields no newText and the box stays
                // "1.23".
                e.Handled = true;

                if(newText != null) {
                    // Validated with the new state, and the state is applied afterwards so its
                    // selection refers to the new text.
                    CurrentValue = ValueSnapshot.Validate(newText, newGuiState, true);
                }
                // Applied even when newText is null, e.g. after Ctrl+A selects everything.
                CurrentGuiState = newGuiState;
            } catch(Exception exc) {
                exc.Data.SafeAdd("KeyChar", e?.KeyChar.ToString());
                exc.Data.SafeAdd("lastKeyDownEventArg.KeyData", lastKeyDownEventArg?.KeyData.ToString());
                AddStateTo(exc);
                WinFormsUtils.RaiseUnhandledException(exc);
            }

            // Clipboard access reaches HandleKey as delegates; copying an empty or null selection
            // clears the clipboard, since Clipboard.SetText does not accept empty text.
            static string? getClipboardText() => Clipboard.GetText();
            static void setClipboardText(string? clipboardText) {
                if(string.IsNullOrEmpty(clipboardText)) {
                    Clipboard.Clear();
                } else {
                    Clipboard.SetText(clipboardText);
                }
            }
        }

        #endregion
        #region Minimum/Maximum/Increment/Decimals/DefaultValue

        /// <summary>
        /// A change revalidates the stored text, e.g. "5" becomes an error once Minimum is 10;
        /// Minimum above Maximum makes every value fail bounds.
        /// </summary>
        decimal _minimum = GuiState.Default.Minimum;
        [Browsable(true)]
        [DefaultValue(typeof(decimal), GuiState.DefaultMinimumString)]
        public decimal Minimum {
            get => _minimum;
            set {
                if(_minimum == value) {
                    return;
                }

                _minimum = value;
                ValidateCurrentText(false);
            }
        }

        /// <summary>
        /// A change revalidates the stored text, e.g. "90" becomes an error once Maximum is 80.
        /// </summary>
        decimal _maximum = GuiState.Default.Maximum;
        [Browsable(true)]
        [DefaultValue(typeof(decimal), GuiState.DefaultMaximumString)]
        public decimal Maximum {
            get => _maximum;
            set {
                if(_maximum == value) {
                    return;
                }

                _maximum = value;
                ValidateCurrentText(false);
            }
        }

        /// <summary>
        /// Validate does not use the step, so no revalidation follows a change; only Increment and
        /// Decrement read it.
        /// </summary>
        decimal _increment = GuiState.Default.Increment;
        [Browsable(true)]
        [DefaultValue(typeof(decimal), GuiState.DefaultIncrementString)]
        public decimal Increment {
            get => _increment;
            set {
                // Same rule as the GuiState constructor, which would otherwise throw on the next
                // read of CurrentGuiState.
                if(value <= 0) {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                _increment = value;
            }
        }

        int _maxDecimalPlaces = GuiState.DefaultMaxDecimalPlaces;
        [Browsable(true)]
        [DefaultValue(GuiState.DefaultMaxDecimalPlaces)]
        public int MaxDecimalPlaces {
            get => _maxDecimalPlaces;
            set {
                if(_maxDecimalPlaces == value) {
                    return;
                }

                if(value > DecimalInfo.MaxExponent) { // otherwise decimal.Parse exception when parsing a default value with more digits!
                    throw new ArgumentOutOfRangeException($"Invalid value: {value}!");
                }

                // After storing, the text is reparsed without bounds or validator checks, its
                // number (already limited to the new count) is written back with at most that many
                // digits, and the result is fully validated; text without a number, such as "" or
                // "-", is kept as it is.
                _maxDecimalPlaces = value;

                var guiState = CurrentGuiState;
                var prevValidatedValue = ValueSnapshot.Validate(CurrentValue.Text, guiState, false, false);
                var displayValue = prevValidatedValue.ParsedNumber != null ? ValueSnapshot.ToString(prevValidatedValue.ParsedNumber.Value, guiState, false) : CurrentValue.Text;
                CurrentValue = ValueSnapshot.Validate(displayValue, guiState, true);
            }
        }

        int _defaultDecimalPlaces = GuiState.DefaultDefaultDecimalPlaces;
        [Browsable(true)]
        [DefaultValue(GuiState.DefaultDefaultDecimalPlaces)]
        public int DefaultDecimalPlaces {
            get => _defaultDecimalPlaces;
            set {
                if(_defaultDecimalPlaces == value) {
                    return;
                }

                if(value > MaxDecimalPlaces) { // otherwise error when validating a default value which doesn't fit!
                    throw new ArgumentOutOfRangeException($"Invalid value: {value}! (max: {MaxDecimalPlaces})");
                }

                // No revalidation; the count only shapes texts produced by stepping, by SetValue
                // with default formatting and by GetSnapshot.
                _defaultDecimalPlaces = value;
            }
        }

        /// <summary>
        /// Reading gives null unless format, bounds and validator all passed. Setting writes the
        /// number with up to MaxDecimalPlaces digits, e.g. 150 with Maximum 100 is shown in the
        /// error colour but reads back as null.
        /// </summary>
        [Browsable(true)]
        [DefaultValue(typeof(decimal?), GuiState.DefaultMinimumString)]
        public decimal? Value {
            get => CurrentValue.ValidNumber;
            set => SetValue(value, false);
        }

        #endregion
        #region ValueChanged

        [Browsable(true)]
        public event Action<ZennorioNumericUpDown, ValueSnapshot, ValueSnapshot>? ValueChanged;

        void RaiseValueChanged(ValueSnapshot oldValue, ValueSnapshot newValue) {
            ValueChanged?.Invoke(this, oldValue, newValue);
        }

        #endregion
        #region SetValue

        /// <summary>
        /// Null writes an empty text, which fails format validation, so Value reads null
        /// afterwards. defaultFormatting true pads to exactly DefaultDecimalPlaces digits, e.g. 3.5
        /// with 2 becomes "3.50"; false writes at most MaxDecimalPlaces, "3.5".
        /// </summary>
        public void SetValue(decimal? newValue, bool defaultFormatting) {
            if(newValue == null) {
                CurrentValue = ValueSnapshot.Validate(string.Empty, CurrentGuiState, true);
                return;
            }

            CurrentValue = ValueSnapshot.Validate(newValue.Value, CurrentGuiState, defaultFormatting); // RaiseValueChanged()
        }

        /// <summary>
        /// Value with exactly DefaultDecimalPlaces digits; null whenever Value is.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public decimal? DefaultFormattedValue => ValueSnapshot.ToDefaultFormat(Value, DefaultDecimalPlaces);

        #endregion
        #region TextBox Validation

        /// <summary>
        /// Reached only for text changes not written by the CurrentValue setter, which detaches
        /// this handler while writing.
        /// </summary>
        void textBox_TextChanged(object? sender, EventArgs e) {
            try {
                ValidateCurrentText(true);
            } catch(Exception exc) {
                AddStateTo(exc);
                WinFormsUtils.RaiseUnhandledException(exc);
            }
        }

        /// <summary>
        /// Runs the full check with current settings and stores the result; the CurrentValue setter
        /// does nothing if the result equals the stored snapshot.
        /// </summary>
        void ValidateCurrentText(bool afterTextChange) {
            var text = afterTextChange ? TextBoxText : CurrentValue.Text; // "afterTextChange": new value arrived, text changed; else guiState update, text unchanged
            var newValue = ValueSnapshot.Validate(text, CurrentGuiState);
            CurrentValue = newValue;
        }

        /// <summary>
        /// Public way to recheck the stored text, e.g. when what a ValueValidator depends on
        /// changed without the delegate being replaced, since the setter only reacts to a new
        /// instance.
        /// </summary>
        public void ValidateCurrentText() {
            ValidateCurrentText(false);
        }

        string TextBoxText { get => textBoxPanel.TextBox.Text; set => textBoxPanel.TextBox.Text = value; }

        #endregion
        #region ValueValidator

        Func<decimal, bool>? _valueValidator;
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<decimal, bool>? ValueValidator {
            get => _valueValidator;
            set {
                // Reassigning the same instance does nothing; a different one revalidates at once.
                if(ReferenceEquals(_valueValidator, value)) {
                    return;
                }

                _valueValidator = value;
                ValidateCurrentText(false);
            }
        }

        #endregion
        #region ButtonsVisible/ButtonsOnRightSide

        /// <summary>
        /// Holds the text box panel and the buttons in a single row.
        /// </summary>
        readonly TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();

        bool _buttonsVisible = true;
        [Browsable(true)]
        [DefaultValue(true)]
        public bool ButtonsVisible {
            get => _buttonsVisible;
            set {
                if(_buttonsVisible == value) {
                    return;
                }

                _buttonsVisible = value;
                UpdateTableLayoutPanelChildren();
            }
        }

        bool _buttonsOnRightSide = true;
        [Browsable(true)]
        [DefaultValue(true)]
        public bool ButtonsOnRightSide {
            get => _buttonsOnRightSide;
            set {
                if(_buttonsOnRightSide == value) {
                    return;
                }

                _buttonsOnRightSide = value;
                UpdateTableLayoutPanelChildren();
            }
        }

        /// <summary>
        /// Clears and refills the columns: the text box column takes 100 percent and each button
        /// column sizes to its button. Buttons on the right give text, up, down; on the left up,
        /// down, text; hidden buttons leave only the text box. The early return still runs
        /// ResumeLayout in finally.
        /// </summary>
        void UpdateTableLayoutPanelChildren() {
            tableLayoutPanel.SuspendLayout();
            try {
                tableLayoutPanel.Controls.Clear();
                tableLayoutPanel.ColumnStyles.Clear();

                var noButtons = !ButtonsVisible;
                if(noButtons) {
                    tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    tableLayoutPanel.Controls.Add(textBoxPanel, 0, 0);
                    return;
                }

                if(ButtonsOnRightSide) {
                    tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    tableLayoutPanel.Controls.Add(textBoxPanel, 0, 0);
                    tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    tableLayoutPanel.Controls.Add(upButton, 1, 0);
                    tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    tableLayoutPanel.Controls.Add(downButton, 2, 0);
                } else {
                    tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    tableLayoutPanel.Controls.Add(upButton, 0, 0);
                    tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    tableLayoutPanel.Controls.Add(downButton, 1, 0);
                    tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    tableLayoutPanel.Controls.Add(textBoxPanel, 2, 0);
                }
            } finally {
                tableLayoutPanel.ResumeLayout();
            }
        }

        #endregion
        #region TextAlign

        [Browsable(true)]
        [DefaultValue(HorizontalAlignment.Left)]
        public HorizontalAlignment TextAlign {
            get => textBoxPanel.TextBox.TextAlign;
            set => textBoxPanel.TextBox.TextAlign = value;
        }

        #endregion
        #region ButtonClickClampsToIncrement

        /// <summary>
        /// Read into GuiState at each step; ApplyOffset then snaps to multiples of Increment before
        /// stepping.
        /// </summary>
        [Browsable(true)]
        [DefaultValue(false)]
        public bool ButtonClickClampsToIncrement { get; set; } = false;

        #endregion
        #region IsTextBoxReadOnly

        /// <summary>
        /// Forwarded to TextBoxPanel, which also switches the background colour; read-only also
        /// blocks the Up/Down keys and makes HandleKey leave the text unchanged.
        /// </summary>
        [Browsable(true)]
        [DefaultValue(false)]
        public bool IsTextBoxReadOnly {
            get => textBoxPanel.IsReadOnly;
            set {
                if(textBoxPanel.IsReadOnly == value) {
                    return;
                }

                textBoxPanel.IsReadOnly = value;
            }
        }

        #endregion
        #region ButtonsEnabled

        [Browsable(true)]
        [DefaultValue(true)]
        public bool ButtonsEnabled {
            // True only when both buttons are enabled; setting it applies to both.
            get => upButton.Enabled && downButton.Enabled;
            set {
                if(ButtonsEnabled == value) {
                    return;
                }

                upButton.Enabled = value;
                downButton.Enabled = value;
            }
        }

        #endregion
        #region SelectAllText

        public void SelectAllText() {
            var textBox = textBoxPanel.TextBox;
            textBox.Focus(); // Resets the selection from Focus-lost!
            textBox.SelectAll();
        }

        #endregion
        #region TotalFocusLost

        /// <summary>
        /// Raised when the text box or a button loses focus and focus is no longer anywhere inside
        /// this control, so moving between its own children raises nothing.
        /// </summary>
        public event EventHandler? TotalFocusLost;
        void RaiseTotalFocusLost() {
            TotalFocusLost?.Invoke(this, EventArgs.Empty);
        }

        void textBox_LostFocus(object? sender, EventArgs e) {
            if(!ContainsFocus) {
                RaiseTotalFocusLost();
            }
        }

        void Button_LostFocus(object? sender, EventArgs e) {
            if(!ContainsFocus) {
                RaiseTotalFocusLost();
            }
        }

        #endregion
        #region GetSnapshot

        /// <summary>
        /// Without defaultFormatting the stored snapshot is returned as is. Otherwise the number is
        /// reformatted with exactly DefaultDecimalPlaces digits and the flags are copied without
        /// revalidation, e.g. "3.5" with 2 places gives "3.50"; text without a number, such as "-",
        /// gives an empty text with the original flags.
        /// </summary>
        public ValueSnapshot GetSnapshot(bool defaultFormatting = false) {
            var rawSnapshot = CurrentValue;
            if(!defaultFormatting) {
                return rawSnapshot;
            }

            var nullableDefaultFormat = ValueSnapshot.ToDefaultFormat(rawSnapshot.ParsedNumber, DefaultDecimalPlaces);
            var defaultFormatText = nullableDefaultFormat == null ? string.Empty : ValueSnapshot.ToString(nullableDefaultFormat.Value, CurrentGuiState, true);
            return new ValueSnapshot(defaultFormatText, nullableDefaultFormat, rawSnapshot.ValidationSuccess);
        }

        #endregion
        #region AddStateTo

        /// <summary>
        /// Attaches the snapshot and settings to the exception's Data as invariant strings. Reading
        /// CurrentGuiState reruns the GuiState constructor checks and may itself throw; that
        /// failure is stored under AddStateTo_Exception and logged silently instead of replacing
        /// the original exception.
        /// </summary>
        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "No localization required for diagnostic data not visible by users of the app, as they will not see it unless they have a strange problem.")]
        void AddStateTo(Exception? ex) {
            if(ex == null) {
                return;
            }

            try {
                var localSnapshot = CurrentValue;
                ex.Data.SafeAdd("Text", localSnapshot.Text);
                ex.Data.SafeAdd("ParsedNumber", localSnapshot.ParsedNumber == null ? null : FormattableString.Invariant($"{localSnapshot.ParsedNumber.Value}"));
                ex.Data.SafeAdd("ValidationSuccess", localSnapshot.ValidationSuccess.ToString());

                var localGui = CurrentGuiState;
                ex.Data.SafeAdd("Minimum", FormattableString.Invariant($"{localGui.Minimum}"));
                ex.Data.SafeAdd("Maximum", FormattableString.Invariant($"{localGui.Maximum}"));
                ex.Data.SafeAdd("Increment", FormattableString.Invariant($"{localGui.Increment}"));
                ex.Data.SafeAdd("MaxDecimalPlaces", FormattableString.Invariant($"{localGui.MaxDecimalPlaces}"));
                ex.Data.SafeAdd("DefaultDecimalPlaces", FormattableString.Invariant($"{localGui.DefaultDecimalPlaces}"));
                ex.Data.SafeAdd("IsTextBoxReadOnly", FormattableString.Invariant($"{localGui.IsTextBoxReadOnly}"));
                ex.Data.SafeAdd("SelectionStart", FormattableString.Invariant($"{localGui.SelectionStart}"));
                ex.Data.SafeAdd("SelectionLength", FormattableString.Invariant($"{localGui.SelectionLength}"));
                var hasValueValidator = localGui.ValueValidator != null;
                ex.Data.SafeAdd("HasValueValidator", FormattableString.Invariant($"{hasValueValidator}"));
            } catch(Exception x) {
                ex.Data.SafeAdd("AddStateTo_Exception", x.ToString());
                ZennorioUtils.RaiseSilentErrorLog("Failed to add current state as metadata to exception!", x);
            }
        }

        #endregion
        #region Clamping/Rounding/Key helpers

        /// <summary>
        /// Minimum is checked first; the callers keep minimum at or below maximum,
        /// PassesBoundsValidation by rejecting reversed ranges and GetSelectedPartOf because its
        /// lower bound never exceeds text.Length.
        /// </summary>
        static decimal ClampValue(decimal rawValue, decimal minimum, decimal maximum) {
            if(rawValue < minimum) {
                return minimum;
            }
            if(rawValue > maximum) {
                return maximum;
            }
            return rawValue;
        }

        /// <summary>
        /// The bounds are rounded to MaxDecimalPlaces away from zero before clamping, e.g. with 2
        /// places a Maximum of 99.995 becomes 100.00, so 100 passes, and a Minimum of 0.005 becomes
        /// 0.01, so 0 fails.
        /// </summary>
        static decimal ClampToRoundedMinMax(decimal rawValue, in GuiState guiState) =>
            ClampValue(rawValue, RoundToMaxDecimalPlaces(guiState.Minimum, in guiState), RoundToMaxDecimalPlaces(guiState.Maximum, in guiState));

        static decimal RoundToMaxDecimalPlaces(decimal value, in GuiState guiState) =>
            Math.Round(value, guiState.MaxDecimalPlaces, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Only the Ctrl state is checked, so Ctrl+Shift+C counts as copy too.
        /// </summary>
        static bool IsCtrlC(KeyEventArgs keyDownArgs) => keyDownArgs.Control && keyDownArgs.KeyCode == Keys.C;

        static bool IsCtrlV(KeyEventArgs keyDownArgs) => keyDownArgs.Control && keyDownArgs.KeyCode == Keys.V;

        #endregion

        #region Private

        #region TextBoxPanel

        /// <summary>
        /// Panel hosting a borderless text box; it paints a one-pixel border and centres the text
        /// box vertically through its Padding. Resizing the panel resizes the text box to the
        /// padded area, and a text box size change sets the panel height from the text box and
        /// recomputes the padding.
        /// </summary>
        sealed class TextBoxPanel : Panel {
            readonly ZennorioNumericUpDown parent;
            public TextBoxPanel(ZennorioNumericUpDown _parent) {
                parent = _parent ?? throw new ArgumentNullException(nameof(_parent));

                Anchor = AnchorStyles.Left | AnchorStyles.Right;
                Size = DefaultTextBoxSize;
                TextBoxMargin = DefaultTextBoxMargin;
                UpdateBackColor();

                TextBox.BorderStyle = BorderStyle.None;
                TextBox.Dock = DockStyle.Fill;
                TextBox.Size = MaxTextBoxBounds.Size;
                UpdateTextBoxPosition();
                TextBox.SizeChanged += TextBox_SizeChanged;

                Controls.Add(TextBox);
            }

            public TextBox TextBox { get; } = new TextBox();

            bool _indicateError;
            /// <summary>
            /// Set by CurrentValue whenever the flags are not All; a change only recolours panel
            /// and text box.
            /// </summary>
            public bool IndicateError {
                get => _indicateError;
                set {
                    if(_indicateError == value) {
                        return;
                    }
                    _indicateError = value;
                    UpdateBackColor();
                }
            }

            /// <summary>
            /// Disabled wins over read-only, and read-only shares the disabled colours, so only an
            /// enabled, editable box shows the window colour or salmon.
            /// </summary>
            static readonly Color OkBackColor_Enabled = SystemColors.Window;
            static readonly Color OkBackColor_Disabled = SystemColors.ControlLight;
            static readonly Color OkBackColor_ReadOnly = OkBackColor_Disabled;
            static readonly Color ErrorBackColor_Enabled = Color.Salmon;
            static readonly Color ErrorBackColor_Disabled = SystemColors.ControlDark;
            static readonly Color ErrorBackColor_ReadOnly = ErrorBackColor_Disabled;

            protected override void OnEnabledChanged(EventArgs e) {
                try {
                    base.OnEnabledChanged(e);
                    UpdateBackColor();
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }
            void UpdateBackColor() {
                var color = !Enabled
                    ? (IndicateError ? ErrorBackColor_Disabled : OkBackColor_Disabled)
                    : (IsReadOnly ? (IndicateError ? ErrorBackColor_ReadOnly : OkBackColor_ReadOnly)
                                  : (IndicateError ? ErrorBackColor_Enabled : OkBackColor_Enabled));
                BackColor = color;
                TextBox.BackColor = color;
            }

            /// <summary>
            /// One pixel kept clear for the painted border; GetPanelPadding adds it to
            /// TextBoxMargin.
            /// </summary>
            static readonly Padding BorderPadding = new Padding(1);
            protected override void OnPaint(PaintEventArgs e) {
                try {
                    base.OnPaint(e);
                    // use the recommended border color
                    ControlPaint.DrawBorder(e.Graphics, ClientRectangle, VisualStyleInformation.TextControlBorder, ButtonBorderStyle.Solid);
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            protected override void OnResize(EventArgs eventargs) {
                try {
                    base.OnResize(eventargs);
                    // Keeps the text box at the padded client area after every panel resize.
                    TextBox.Size = MaxTextBoxBounds.Size;
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            void TextBox_SizeChanged(object? sender, EventArgs e) {
                try {
                    UpdatePanelSize();
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            /// <summary>
            /// Height never drops below the 20-pixel default; the text box is then centred again.
            /// </summary>
            void UpdatePanelSize() {
                var textBoxHeight = TextBox.Height;

                var panelPadding = GetPanelPadding(textBoxHeight);
                Height = Math.Max(DefaultTextBoxSize.Height, TextBox.Height + panelPadding.Top + panelPadding.Bottom);

                UpdateTextBoxPosition();
            }

            /// <summary>
            /// Client area minus the current Padding, i.e. the room left for the text box.
            /// </summary>
            Rectangle MaxTextBoxBounds {
                get {
                    var panelPadding = Padding;
                    var clientSize = ClientSize;
                    return new Rectangle(panelPadding.Left, panelPadding.Top, clientSize.Width - panelPadding.Left - panelPadding.Right, clientSize.Height - panelPadding.Top - panelPadding.Bottom);
                }
            }

            public void MoveCaretToRight() {
                MoveCaretTo(TextBox.Text?.Length ?? 0);
            }

            /// <summary>
            /// Does nothing on empty text; a position past the end is clamped to the length.
            /// </summary>
            public void MoveCaretTo(int textPosition) {
                var currentText = TextBox.Text;
                if(string.IsNullOrEmpty(currentText)) {
                    return;
                }

                TextBox.SelectionLength = 0;
                TextBox.SelectionStart = Math.Min(textPosition, currentText.Length);
            }

            Padding _textBoxMargin;
            public Padding TextBoxMargin {
                get => _textBoxMargin;
                set {
                    if(_textBoxMargin == value) {
                        return;
                    }
                    _textBoxMargin = value;

                    UpdatePanelSize();
                }
            }

            void UpdateTextBoxPosition() {
                Padding = GetPanelPadding(TextBox.Height);
            }

            /// <summary>
            /// Minimum padding is border plus margin, e.g. 1 + (3,1,3,1) = (4,2,4,2); half the
            /// remaining height goes on top. With client height 20 and a 13-pixel text box: 20 - 4
            /// = 16, (16 - 13) / 2 = 1.5, Math.Round gives 2, top padding 4.
            /// </summary>
            Padding GetPanelPadding(int textBoxHeight) {
                var minPadding = BorderPadding + TextBoxMargin;

                var availableVerticalSpace = ClientSize.Height - minPadding.Top - minPadding.Bottom;
                var textBoxVerticalOffset = (availableVerticalSpace - textBoxHeight) / 2d;
                var paddingVerticalMargin = new Padding(0, (int)Math.Round(textBoxVerticalOffset), 0, 0);

                return minPadding + paddingVerticalMargin;
            }

            /// <summary>
            /// Maps to TextBox.ReadOnly and recolours on change.
            /// </summary>
            public bool IsReadOnly {
                get => TextBox.ReadOnly;
                set {
                    if(IsReadOnly == value) {
                        return;
                    }

                    TextBox.ReadOnly = value;
                    UpdateBackColor();
                }
            }
        }

        #endregion
        #region CustomButton

        /// <summary>
        /// Button that never takes focus, paints a triangle instead of text and, while held down,
        /// repeats Click at rising speed.
        /// </summary>
        sealed class CustomButton : Button {
            readonly ZennorioNumericUpDown parent;
            static readonly Color EnabledTextColor = SystemColors.ControlText;
            static readonly Color DisabledTextColor = SystemColors.ControlDark;

            static readonly Pen EnabledPen = new Pen(EnabledTextColor);
            static readonly Pen DisabledPen = new Pen(DisabledTextColor);

            static readonly Brush EnabledBrush = new SolidBrush(EnabledTextColor);
            static readonly Brush DisabledBrush = new SolidBrush(DisabledTextColor);

            /// <summary>
            /// Repeat intervals and the hold times that select them, matched by index: held 2 s or
            /// longer repeats every 50 ms, 1 s or longer every 100 ms, otherwise every 250 ms.
            /// Thresholds must stay descending with Zero last so some entry always matches.
            /// </summary>
            static readonly int[] TimerIntervalsMs = { 50, 100, 250 };
            static readonly TimeSpan[] ElapsedThresholds = { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), TimeSpan.Zero };

            public CustomButton(ZennorioNumericUpDown _parent) {
                parent = _parent ?? throw new ArgumentNullException(nameof(_parent));

                // Not selectable, so clicking does not take focus away from the text box.
                SetStyle(ControlStyles.Selectable, false);
                timer.Tick += Timer_Tick;
            }

            protected override bool ShowFocusCues => false;

            protected override void Dispose(bool disposing) {
                try {
                    base.Dispose(disposing);
                    timer.Dispose();
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            public bool IsUpButton { get; set; }

            protected override void OnPaint(PaintEventArgs e) {
                try {
                    base.OnPaint(e);
                    var enabled = Enabled;
                    DrawTriangle(e.Graphics, enabled ? EnabledPen : DisabledPen, enabled ? EnabledBrush : DisabledBrush, ClientSize, IsUpButton);
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            /// <summary>
            /// Draws the arrow inside a square of odd size, centred along the button's longer side
            /// and inset by a quarter of its size. For 19x20: border 17x18, symbol 17, margin 4,
            /// area 9x9 at (5,5); the up arrow runs from (5,13) and (13,13) to the tip (9,5).
            /// </summary>
            static void DrawTriangle(Graphics g, Pen pen, Brush brush, Size clientSize, bool up) {
                g.PixelOffsetMode = PixelOffsetMode.None;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                var border = new Rectangle(1, 1, clientSize.Width - 2, clientSize.Height - 2);

                // reduced symbol area
                var symbolSize = Math.Min(border.Width, border.Height);
                if(symbolSize % 2 == 0) {
                    symbolSize -= 1;
                }

                // A quarter of the symbol size, rounded, e.g. 17 gives 4.25 and so 4.
                var symbolMargin = (int)Math.Round(symbolSize * 0.25);

                Rectangle symbolArea;

                if(clientSize.Width < clientSize.Height) {
                    symbolArea = new Rectangle(border.Left, border.Top + (border.Height - symbolSize) / 2, symbolSize, symbolSize);
                } else {
                    symbolArea = new Rectangle(border.Left + (border.Width - symbolSize) / 2, border.Top, symbolSize, symbolSize);
                }

                #region Reduced symbol area

                var area = new Rectangle(symbolArea.Left + symbolMargin, symbolArea.Top + symbolMargin, symbolArea.Width - (symbolMargin * 2), symbolArea.Height - (symbolMargin * 2));

                var left = area.Left;
                var top = area.Top;
                var right = area.Left + area.Width - 1;
                var bottom = area.Top + area.Height - 1;
                var middleHorizontally = area.Left + (area.Width / 2);

                #endregion
                #region Drawing

                Point[] points;
                if(up) {
                    points = new[] {
                        new Point(left, bottom),
                        new Point(right, bottom),
                        new Point(middleHorizontally, top),
                    };
                } else {
                    points = new[] {
                        new Point(left, top),
                        new Point(right, top),
                        new Point(middleHorizontally, bottom),
                    };
                }
                // Filled and outlined in the same colour, grey when disabled.
                g.FillPolygon(brush, points);
                g.DrawPolygon(pen, points);

                #endregion
            }

            /// <summary>
            /// Starts repeating at the slowest interval; the press itself still produces the
            /// button's normal Click.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs mevent) {
                try {
                    base.OnMouseDown(mevent);

                    timer.Interval = TimerIntervalsMs.Last();
                    timerStartTime = DateTime.UtcNow;
                    timer.Start();
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            protected override void OnMouseUp(MouseEventArgs mevent) {
                try {
                    base.OnMouseUp(mevent);
                    // Releasing the mouse ends the repeats.
                    timer.Stop();
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            #region Timer

            /// <summary>
            /// Start of the current hold, reset whenever the cursor leaves the button.
            /// </summary>
            DateTime timerStartTime;
            readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

            /// <summary>
            /// Each tick raises Click only while the cursor is over the button; leaving it restarts
            /// the timing at the slow rate. After a click the interval follows the hold time, e.g.
            /// 1.5 s gives 100 ms.
            /// </summary>
            void Timer_Tick(object? sender, EventArgs e) {
                try {
                    var mouseInButton = ClientRectangle.Contains(PointToClient(Cursor.Position));
                    if(!mouseInButton) {
                        timerStartTime = DateTime.UtcNow;
                        SetInterval(TimerIntervalsMs.Last());
                        return;
                    }

                    OnClick(e);

                    var elapsedSinceStart = DateTime.UtcNow - timerStartTime;
                    var interval = TimerIntervalsMs.Last(); // default: slowest interval

                    for(var i = 0; i < TimerIntervalsMs.Length; i++) {
                        var threshold = ElapsedThresholds[i];
                        if(elapsedSinceStart >= threshold) {
                            interval = TimerIntervalsMs[i];
                            break;
                        }
                    }
                    SetInterval(interval);
                } catch(Exception exc) {
                    parent.AddStateTo(exc);
                    WinFormsUtils.RaiseUnhandledException(exc);
                }
            }

            void SetInterval(int newIntervalMs) {
                if(timer.Interval != newIntervalMs) {
                    timer.Interval = newIntervalMs;
                }
            }

            #endregion
        }

        #endregion

        #endregion
    }
}

using System.Windows.Forms.Design;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// Allows disabling vertical resize and auto-grow for a component - e.g. a multiline TextBox.<br />
    /// <b>NOTE:</b> Must be added to source code as class definition, and must be explicitly set in the 'Designer.cs'
    /// file:<br />
    /// <code>[Designer(typeof(FixedHeightDesignerHelper))]</code>
    /// </summary>
    public class FixedHeightDesignerHelper : ControlDesigner
    {
        /// <summary>
        /// Configures the control's fixed height. - e.g. a multiline TextBox.
        /// </summary>
        public override SelectionRules SelectionRules
        {
            get
            {
                // Only the top and bottom sizing rules are cleared, so the designer can still move
                // the control and resize its width.
                var rules = base.SelectionRules;
                // Clear both bottom and top sizing rules.
                return rules & ~(SelectionRules.TopSizeable | SelectionRules.BottomSizeable);
            }
        }
    }
}

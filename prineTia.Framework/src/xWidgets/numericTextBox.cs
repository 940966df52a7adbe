/*
 * The project's numeric text box: it takes digits only, up to Maximum, and Value is the number
 * typed (0 while it is empty).
 */
using System.Windows.Forms;

namespace xWidgets
{
    public class numericTextBox : TextBox
    {
        /// <summary>
        /// Largest number the box takes; a key that would go past it is refused.
        /// </summary>
        public decimal Maximum { get; set; } = decimal.MaxValue;

        public decimal Value
        {
            get { return decimal.TryParse(Text, out decimal value) ? value : 0; }
        }

        protected override void OnKeyPress(KeyPressEventArgs e_)
        {
            if (!char.IsControl(e_.KeyChar))
            {
                string text = Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, e_.KeyChar.ToString());
                e_.Handled = !char.IsDigit(e_.KeyChar) || !decimal.TryParse(text, out decimal value) || value > Maximum;
            }
            base.OnKeyPress(e_);
        }
    }
}

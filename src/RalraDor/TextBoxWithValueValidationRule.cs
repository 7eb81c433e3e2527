/*
 * Sends a binding's validation to the TextBoxWithValue it targets; any other value or target
 * passes as valid.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace RalraDor
{
    public class TextBoxWithValueValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is BindingExpression be && be.Target is TextBoxWithValue tb)
                return tb.Validate(be);
            return ValidationResult.ValidResult;
        }
    }
}

/*
 * Extends dtovTextBox with nullable numeric value slots, a hook for raising PropertyChanged by
 * name, and a pluggable validation delegate.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class TextBoxWithValue : dtovTextBox, INotifyPropertyChanged 
    {

        public event PropertyChangedEventHandler PropertyChanged;
        public double? dValue {get;set;}
        public decimal? DValue { get; set; }
        public int? iValue { get; set; }
        /// <summary>
        /// The value properties are auto-properties and don't raise PropertyChanged themselves, so
        /// bindings see a new value only after a caller invokes this.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public System.Func<System.Windows.Data.BindingExpression, ValidationResult> ValidateFunc;
        /// <summary>
        /// Returns the delegate's result when it is not valid; with no delegate or a valid result,
        /// returns ValidResult.
        /// </summary>
        public virtual ValidationResult Validate(System.Windows.Data.BindingExpression be)
        {
            if (ValidateFunc != null)
            {
                var vr = ValidateFunc(be);
                if (vr != ValidationResult.ValidResult) return vr;
            }
            return ValidationResult.ValidResult;
        }
    }
}

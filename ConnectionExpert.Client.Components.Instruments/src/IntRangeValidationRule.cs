/*
 * WPF validation rule that accepts a value only if it converts to an Int32 within the inclusive
 * Min..Max bounds set on the rule.
 */
using System;
using System.Text;
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class IntRangeValidationRule : ValidationRule
    {
        public int Min { get; set; }
        public int Max { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                // Null input and input whose text is empty both get the same null-value message.
                if (value == null)
                {
                    return new ValidationResult(false, String.Format(SR.GetString(SR.ValueNullErrorMessage)));
                }
                if (String.IsNullOrEmpty(value.ToString()))
                {
                    return new ValidationResult(false, String.Format(SR.GetString(SR.ValueNullErrorMessage)));
                }
                // Convert.ToInt32 throws for non-numeric text or values beyond Int32, and the
                // catch below reports those as out of range. With Min 0 and Max 255, "255" passes
                // while "256" and "abc" both fail.
                int val = Convert.ToInt32(value);
                return (val >= Min && val <= Max) ?
                    new ValidationResult(true, null) :
                    new ValidationResult(false, String.Format(SR.GetString(SR.MessageValueOutOfRange), Min, Max));
            }
            catch
            {
                return new ValidationResult(false, String.Format(SR.GetString(SR.MessageValueOutOfRange), Min, Max));
            }
        }
    }
}

/*
 * WPF validation rule for a Sicl ID string, checking emptiness, length, first character and
 * allowed characters in order. Each failure returns its own message.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class SiclIdValidationRule:ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A null value passes this cast and is rejected by the empty check.
            string siclId = (string)value;
            Regex regex = new Regex(@"^[a-zA-Z0-9_-][a-zA-Z0-9_-]*$");
            if(String.IsNullOrEmpty(siclId))
            {
                return new ValidationResult(false, SR.GetString(SR.MessageInputIsEmpty));
            }
            // Lengths up to 31 pass, matching the typing limit in SiclIdValidateBehavior.
            if (siclId.Length > 31)
            {
                return new ValidationResult(false, SR.GetString(SR.MessageInputLengthOver30));
            }
            // "1abc" fails here. char.IsLetter also accepts non-ASCII letters, which the regex
            // then rejects, as it does for "ab c".
            if (!char.IsLetter(siclId.First()))
            {
                return new ValidationResult(false, SR.GetString(SR.MessageSiclFirstIsNotLetter));
            }
            if (!regex.IsMatch(siclId))
            {
                return new ValidationResult(false, SR.GetString(SR.MessageContainsInvalidChars));
            }
            return new ValidationResult(true, null);
        }
    }
}

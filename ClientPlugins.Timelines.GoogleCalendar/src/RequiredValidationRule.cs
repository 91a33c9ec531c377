/*
 * A WPF validation rule that fails any value whose text is empty and passes everything else,
 * giving a sign-in failure message.
 */
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);
            if (value == null)
            {
                // Turning null into an empty string lets the length check below run without a null
                // check, so null also fails.
                value = string.Empty;
            }
            if (value.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "Signing in to google failed");
            }

            return result;
        }
    }
}

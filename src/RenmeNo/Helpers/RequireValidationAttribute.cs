/*
 * Validation attribute that rejects null, empty or whitespace-only values, judged by their
 * ToString text, and reports the tip given to its constructor as the error.
 */
using System.ComponentModel.DataAnnotations;

namespace RenmeNo.Helpers
{
    public class RequireValidationAttribute : ValidationAttribute
    {
        private string EmptyTip
        {
            get;
            set;
        }

        public RequireValidationAttribute(string emptyTip)
        {
            EmptyTip = emptyTip;
        }

        public override bool IsValid(object value)
        {
            if(string.IsNullOrWhiteSpace(value?.ToString()?.Trim()))
            {
                ErrorMessage = EmptyTip;
                return false;
            }

            // Clearing ErrorMessage on success stops the tip from an earlier failure from showing
            // on a valid value.
            ErrorMessage = string.Empty;
            return true;
        }
    }
}

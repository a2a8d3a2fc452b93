using System;
using System.ComponentModel.DataAnnotations;

namespace Entidades.dataAnnotations
{
    /// <summary>The value (text) must be a whole number as int.Parse reads it. Empty is valid: use [Required] for that.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class ValidIntegerAttribute : ValidationAttribute
    {
        public ValidIntegerAttribute()
            : base("El campo {0} debe ser un número entero")
        {
        }

        public override bool IsValid(object value)
        {
            if (value == null || value is int)
            {
                return true;
            }
            var text = value.ToString();
            if (String.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            int result;
            return int.TryParse(text, out result);
        }
    }
}

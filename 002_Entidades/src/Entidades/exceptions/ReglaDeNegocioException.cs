/*
 * Carries a business-rule code and its text looked up from ExceptionMessages; the base Exception
 * message stays the default.
 */
using System;

namespace Entidades.exceptions
{
    public class ReglaDeNegocioException : Exception
    {
        public String Code { get; set; }

        public String Mensaje { get; set; }

        public ReglaDeNegocioException(String code)
        {
            this.Code = code;
            this.Mensaje = ExceptionMessages.ResourceManager.GetString(code);
        }
    }
}

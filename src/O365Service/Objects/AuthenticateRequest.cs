/*
 * Login request body; model validation requires both Username and Password.
 */
using System.ComponentModel.DataAnnotations;

namespace O365Service.Objects
{
    public class AuthenticateRequest
    {
        [Required]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }
    }
}

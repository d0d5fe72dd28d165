/*
 * Form model for changing an email address; both fields are required, and Compare rejects the
 * confirmation unless it equals Email exactly.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UserChangeEmailModel
    {
        [Required]
        [DataType(DataType.EmailAddress)]
        public string Email { get; set; }
        [Required]
        [DataType(DataType.EmailAddress)]
        [Compare("Email", ErrorMessage = "Email mới không trùng khớp!")]
        public string ConfirmEmail { get; set; }
    }
}

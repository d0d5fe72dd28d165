/*
 * Change-password form model built on the module view model: the current password, the new
 * password and its confirmation, plus portal settings.
 */
using GALREVAN.Framework.MvcModules;

namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UserChangePasswordViewModel : ModuleViewModel
    {
        public string OldPassword { get; set; }
        public string Password { get; set; }
        public string PasswordConfirm { get; set; }

        public PortalSetting PortalSetting { get; set; }
    }
}

/*
 * Password-reset form model: the new password and its confirmation, checked by the controller's
 * recovery action, plus portal settings.
 */
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalMng.Business.Models;

namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UserPasswordRecoveryViewModel : ModuleViewModel
    {
        public string Password { get; set; }
        public string PasswordConfirm { get; set; }
        public WebPortalSetting PortalSetting { get; set; }
    }
}

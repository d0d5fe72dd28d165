/*
 * Forgot-password model: the posted email, plus the portal settings and success message that the
 * view component fills from settings and the query.
 */
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalMng.Business.Models;

namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UserForgotPasswordViewModel : ModuleViewModel
    {
        public string Email { get; set; }
        public WebPortalSetting PortalSetting { get; set; }
        public string SuccessMessage { get; set; }
    }
}

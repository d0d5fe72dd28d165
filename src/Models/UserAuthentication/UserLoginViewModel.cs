/*
 * Login model built on the module view model: the posted credentials and remember-me flag,
 * switches for individual social login buttons, the external providers to list, and portal
 * settings.
 */
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalMng.Business.Models;
using System.Collections.Generic;

namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UserLoginViewModel : ModuleViewModel
    {
        public string AppId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// When true, a successful login stores the username in a one-year cookie.
        /// </summary>
        public bool RememberMe { get; set; }
        public bool ShowLoginWithGoogle { get; set; }
        public bool ShowLoginWithFacebook { get; set; }
        public bool ShowLoginWithZalo { get; set; }
        public bool ShowLoginWithSocials { get; set; }
        public List<UiUserAuthenticationProviderViewModel> UiUserAuthenticationProviders { get; set; }
        public WebPortalSetting PortalSetting { get; set; }
    }
}

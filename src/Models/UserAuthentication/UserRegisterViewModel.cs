/*
 * Registration model that extends the user-creation model, so the controller can map it straight
 * to a create request. It implements the module view model interface by declaring the module
 * fields itself.
 */
using System.Collections.Generic;
using GALREVAN.Framework.MvcModules;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.PortalMng.Business.Models;

namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UserRegisterViewModel : UserCreateModel, IModuleViewModel
    {
        public string Title { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Used only to compare with Password during registration validation.
        /// </summary>
        public string PasswordConfirm { get; set; }
        public string ErrorMessage { get; set; }
        public string Style { get; set; }
        public string ReturnUrl { get; set; }
        public WebPortalSetting PortalSetting { get; set; }
        public string ModuleName { get; set; }
        public string ModulePath { get; set; }
        public List<Framework.Entities.Metadata.MetaField> ModuleConfig { get; set; }
        public List<Framework.Entities.Metadata.MetaField> PluginData { get; set; }
        public bool? IsSuperUser { get; set; }
        public string ProviderKey { get; set; }
    }
}

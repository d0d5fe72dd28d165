/*
 * Builds the forgot-password module view. It reads the error, success and returnUrl query values
 * and has the base component build the module model. It maps that model onto the forgot-password
 * model, attaches the portal settings and renders the configured view, falling back to
 * UserForgotPassword.cshtml.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalModules.Base.Business;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using GALREVAN.PortalMng.Business.Models;
using Weikio.PluginFramework.Abstractions;

namespace GALREVAN.PortalModules.UserAuth.Components
{
    public class UserForgotPasswordViewComponent : BaseModuleComponent
    {
        public UserForgotPasswordViewComponent(IServiceProvider serviceProvider, IPluginCatalog pluginCatalog, IPortalSettingService portalSettingService, TenantSettings tenantSetting) : base(serviceProvider, pluginCatalog, portalSettingService, tenantSetting)
        {
        }

        public override async Task<IViewComponentResult> InvokeAsync(string moduleViewModel)
        {
            StringValues errorMessage = HttpContext.Request.Query["error"];
            StringValues successMessage = HttpContext.Request.Query["success"];
            StringValues returnUrl = HttpContext.Request.Query["returnUrl"];
            var viewModel = await Process(moduleViewModel);
            // The 'as' cast gives null when the settings object is not a WebPortalSetting, so the
            // view must cope with a null PortalSetting.
            var portalSetting = await GetPortalSetting() as WebPortalSetting;
            var render = AutoMapperUtils.AutoMap<ModuleViewModel, UserForgotPasswordViewModel>(viewModel);
            // Query values replace anything the mapping copied, and an absent key becomes null.
            render.ErrorMessage = errorMessage;
            render.SuccessMessage = successMessage;
            render.ReturnUrl = returnUrl;
            render.PortalSetting = portalSetting;
            var viewPath = GetViewPath(viewModel, "UserForgotPassword", "UserForgotPassword.cshtml");
            return View(viewPath, render);
        }
    }
}

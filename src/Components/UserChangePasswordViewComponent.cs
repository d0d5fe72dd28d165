/*
 * Renders the change-password module. It reads the error and returnUrl query values that the
 * controller's failure responses put into their URLs, and lets the base component build the module
 * model from the serialized module data. It then maps that model onto the change-password model
 * and shows the configured view, falling back to UserChangePassword.cshtml.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalModules.Base.Business;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using Weikio.PluginFramework.Abstractions;

namespace GALREVAN.PortalModules.UserAuth.Components
{
    public class UserChangePasswordViewComponent : BaseModuleComponent
    {
        public UserChangePasswordViewComponent(IServiceProvider serviceProvider, IPluginCatalog pluginCatalog, IPortalSettingService portalSettingService, TenantSettings tenantSetting) : base(serviceProvider, pluginCatalog, portalSettingService, tenantSetting)
        {
        }

        public override async Task<IViewComponentResult> InvokeAsync(string moduleViewModel)
        {
            StringValues errorMessage = HttpContext.Request.Query["error"];
            StringValues returnUrl = HttpContext.Request.Query["returnUrl"];
            var viewModel = await Process(moduleViewModel);
            var render = AutoMapperUtils.AutoMap<ModuleViewModel, UserChangePasswordViewModel>(viewModel);
            // StringValues converts to null when the key is absent and to a comma-joined string
            // when the key repeats, so these assignments overwrite whatever the mapping copied.
            render.ErrorMessage = errorMessage;
            render.ReturnUrl = returnUrl;
            var viewPath = GetViewPath(viewModel, "UserChangePassword", "UserChangePassword.cshtml");
            return View(viewPath, render);
        }
    }
}

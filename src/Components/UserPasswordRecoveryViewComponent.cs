/*
 * Renders the password recovery module. It maps the processed module model into a
 * UserPasswordRecoveryViewModel and adds the query-string error and return address and the portal
 * settings. Unlike the login component, it calls GetPortalSetting without an application id.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using Weikio.PluginFramework.Abstractions;
using GALREVAN.PortalModules.Base.Business;

namespace GALREVAN.PortalModules.UserAuth.Components;

/// <summary>
/// Used for displaying UserPasswordRecoveryViewModel
/// </summary>
public class UserPasswordRecoveryViewComponent: BaseModuleComponent
{
    public UserPasswordRecoveryViewComponent(IServiceProvider serviceProvider, IPluginCatalog pluginCatalog, IPortalSettingService portalSettingService, 
        TenantSettings tenantSetting) : base(serviceProvider, pluginCatalog, portalSettingService, tenantSetting)
    {
    }
    ///<inheritdoc/>
    public override async Task<IViewComponentResult> InvokeAsync(string moduleViewModel)
    {
        var errorMessage = HttpContext.Request.Query["error"];
        var returnUrl = HttpContext.Request.Query["returnUrl"];

        // AutoMap copies from the processed model, so Process must finish before mapping starts.
        var viewModel = await Process(moduleViewModel);

        // The as cast yields null instead of throwing when the setting isn't a WebPortalSetting.
        // The view must therefore accept a null PortalSetting.
        var portalSetting = (await GetPortalSetting()) as WebPortalSetting;
        var model = viewModel.AutoMap<ModuleViewModel, UserPasswordRecoveryViewModel>();

        model.ErrorMessage = errorMessage;
        model.ReturnUrl = returnUrl;
        model.PortalSetting = portalSetting;

        var viewPath = this.GetViewPath(viewModel, "UserPasswordRecovery", "UserPasswordRecovery.cshtml");
        return View(viewPath, model);
    }
}

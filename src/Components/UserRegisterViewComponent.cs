/*
 * Renders the registration module. It maps the processed module model into a UserRegisterViewModel
 * and adds the query-string error and return address. It also supplies empty profile and detail
 * objects for the form to bind to, plus the portal settings. The new user's defaults are set here,
 * so the form starts with male gender and the operator user type.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels.UserInfo;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using Weikio.PluginFramework.Abstractions;
using GALREVAN.PortalModules.Base.Business;

namespace GALREVAN.PortalModules.UserAuth.Components;

/// <summary>
/// Used for displaying UserRegisterViewModel
/// </summary>
public class UserRegisterViewComponent: BaseModuleComponent
{
    public UserRegisterViewComponent(IServiceProvider serviceProvider, IPluginCatalog pluginCatalog, IPortalSettingService portalSettingService, 
        TenantSettings tenantSetting) : base(serviceProvider, pluginCatalog, portalSettingService, tenantSetting)
    {
    }
    ///<inheritdoc/>
    public override async Task<IViewComponentResult> InvokeAsync(string moduleViewModel)
    {
        var errorMessage = HttpContext.Request.Query["error"];
        var returnUrl = HttpContext.Request.Query["returnUrl"];

        var viewModel = await Process(moduleViewModel);

        var portalSetting = (await GetPortalSetting()) as WebPortalSetting;
        var model = viewModel.AutoMap<ModuleViewModel, UserRegisterViewModel>();
        model.ErrorMessage = errorMessage;
        model.ReturnUrl = returnUrl;

        // Fresh objects let the view read and bind their properties without null checks; they
        // replace whatever AutoMap placed in these properties.
        model.UserProfile2 = new UserProfile2();
        model.UserProfile = new UserProfile();
        // The cast is needed because UserDetail.Gender holds a byte rather than the enum value
        // itself.
        model.UserDetail = new UserDetail() { Gender =(byte) Identity.DB.Entities.Enums.GenderTypeEnum.Male };

        model.TypeObj = UserTypeEnum.Operator;

        model.PortalSetting = portalSetting;

        // One name serves as the view key and, with the .cshtml suffix added, as the file name.
        string viewFileName = "UserRegister";
        var viewPath = this.GetViewPath(viewModel, viewFileName, viewFileName + ".cshtml");
        return View(viewPath, model);
    }
}

/*
 * Renders the login module. It reads the error and return address from the query string and builds
 * a UserLoginViewModel from the processed module model. It then fills the model with the portal
 * settings, a remembered username and the external sign-in providers. The providers come in
 * through constructor injection and are copied into plain view models, so the view never holds the
 * provider objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalMng.Business;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using Weikio.PluginFramework.Abstractions;
using GALREVAN.PortalModules.Base.Business;

namespace GALREVAN.PortalModules.UserAuth.Components;

/// <summary>
/// Used for displaying UserLoginViewModel
/// </summary>
public class UserLoginViewComponent : BaseModuleComponent
{

    /// <summary>
    /// Each registered provider becomes one login option; the invoke path checks this for both null
    /// and empty.
    /// </summary>
    private readonly IEnumerable<IUiUserAuthenticationProvider> _userAuthenticationProviders;

    public UserLoginViewComponent(IServiceProvider serviceProvider, IPluginCatalog pluginCatalog,
        IPortalSettingService portalSettingService,
        TenantSettings tenantSetting, IEnumerable<IUiUserAuthenticationProvider> userAuthenticationProviders) : base(
        serviceProvider, pluginCatalog, portalSettingService, tenantSetting)
    {
        _userAuthenticationProviders = userAuthenticationProviders;
    }

    ///<inheritdoc/>
    public override async Task<IViewComponentResult> InvokeAsync(string moduleViewModel)
    {
        var errorMessage = HttpContext.Request.Query["error"];
        var returnUrl = HttpContext.Request.Query["returnUrl"];

        var viewModel = await Process(moduleViewModel);

        var portalSetting = (await GetPortalSetting(GetApplicationId())) as WebPortalSetting;
        var model = viewModel.AutoMap<ModuleViewModel, UserLoginViewModel>();

        // The cookie holds the username as Base64 of its UTF-8 bytes, so "am9l" decodes to "joe";
        // a value that isn't valid Base64 makes FromBase64String throw a FormatException, which
        // ends the invocation.
        var encodedUsername = HttpContext.Request.Cookies["username"];

        // Decode the username using Base64
        if (!string.IsNullOrEmpty(encodedUsername))
        {
            model.Username = Encoding.UTF8.GetString(Convert.FromBase64String(encodedUsername));
            // A present cookie is taken to mean the user chose to be remembered, so the form shows
            // the box ticked.
            model.RememberMe = true;
        }


        // StringValues convert to string implicitly: a missing key gives null, and a repeated key
        // gives its values joined with commas.
        model.ErrorMessage = errorMessage;
        model.ReturnUrl = returnUrl;
        model.PortalSetting = portalSetting;

        // The flag changes only when the meta value is non-empty. Convert.ToBoolean accepts "true"
        // or "false" in any case and throws on anything else.
        var showSocials = GetMetaFieldValue(viewModel.ModuleConfig, "ShowLoginWithSocials", "");
        if (!string.IsNullOrEmpty(showSocials))
            model.ShowLoginWithSocials = Convert.ToBoolean(showSocials);

        if (_userAuthenticationProviders is not null && _userAuthenticationProviders.Any())
        {
            // ToList builds one view model per provider, in enumeration order, so the view can
            // iterate the list more than once.
            model.UiUserAuthenticationProviders =
                _userAuthenticationProviders.Select(x => new UiUserAuthenticationProviderViewModel
                {
                    ProviderName = x.ProviderName,
                    ImageUrl = x.ImageUrl,
                    HandleUrl = x.HandleUrl,
                    Title = x.Title,
                    LogoClass = x.LogoClass
                }).ToList();
        }

        var viewPath = this.GetViewPath(viewModel, "UserLogin", "UserLogin.cshtml");
        return View(viewPath, model);
    }
}

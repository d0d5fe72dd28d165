// The portal's part, and no more: registers the stand-ins and the module, maps the routes and the portal pages.
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business;
using GALREVAN.PortalMng.Business;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.PortalModules.UserAuth;
using GALREVAN.Stubs;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Facebook;
using Microsoft.AspNetCore.Mvc;
using Weikio.PluginFramework.Abstractions;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
// The page URLs are read once here for the routes and links. PortalSettingService reads the same
// section again on each call, so both agree only while the settings stay unchanged.
var portal = builder.Configuration.GetSection("PortalSetting").Get<WebPortalSetting>();
var signInServer = builder.Configuration["SignInServer"] + "/sign-in-server";

services.AddSingleton(builder.Configuration.GetSection("TenantSettings").Get<TenantSettings>());
services.AddSingleton<IPortalSettingService, PortalSettingService>();
services.AddSingleton<IPluginCatalog, PluginCatalog>();
services.AddHttpContextAccessor();
// One InMemoryIdentity backs the three interfaces below. A user that IUserService creates is
// therefore the one that ISignInManager signs in and IIdentityEmail finds, and giving each
// interface an instance of its own would split the user store.
services.AddSingleton<InMemoryIdentity>();
services.AddSingleton<ISignInManager>(provider => provider.GetRequiredService<InMemoryIdentity>());
services.AddSingleton<IUserService>(provider => provider.GetRequiredService<InMemoryIdentity>());
services.AddSingleton<IIdentityEmail>(provider => provider.GetRequiredService<InMemoryIdentity>());
// Both providers are added under the same service type, and the container keeps each of them, in
// this order, for code that resolves the whole set.
services.AddSingleton<IUiUserAuthenticationProvider>(new UiProvider { ProviderName = "Google", Title = "Google", HandleUrl = "/login-with-google", LogoClass = "google" });
services.AddSingleton<IUiUserAuthenticationProvider>(new UiProvider { ProviderName = "Facebook", Title = "Facebook", HandleUrl = "/Authentication/LoginWithFacebook", LogoClass = "facebook" });

// The cookie is the default scheme: sign-ins are stored in it, and a challenge on an anonymous
// request redirects to the portal's login page.
services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.LoginPath = portal.UserLoginPageUrl)
    .AddGoogle(options =>
    {
        options.ClientId = "example-portal";
        options.ClientSecret = "stand-in";
        options.AuthorizationEndpoint = signInServer + "/authorize";
        options.TokenEndpoint = signInServer + "/token";
        options.UserInformationEndpoint = signInServer + "/userinfo";
    })
    .AddOAuth(FacebookDefaults.AuthenticationScheme, options =>
    {
        options.ClientId = "example-portal";
        options.ClientSecret = "stand-in";
        options.CallbackPath = "/signin-facebook";
        options.AuthorizationEndpoint = signInServer + "/authorize";
        options.TokenEndpoint = signInServer + "/token";
        options.UserInformationEndpoint = signInServer + "/userinfo";
        options.ClaimActions.MapJsonKey(ClaimTypes.NameIdentifier, "id");
        options.ClaimActions.MapJsonKey(ClaimTypes.Email, "email");
        options.Events.OnCreatingTicket = async context =>
        {
            using var response = await context.Backchannel.GetAsync(
                $"{context.Options.UserInformationEndpoint}?access_token={Uri.EscapeDataString(context.AccessToken)}");
            // A non-success answer, such as a 401 for an unknown token, throws here, so no ticket
            // is built from an empty user.
            using var user = JsonDocument.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
            context.RunClaimActions(user.RootElement);
        };
    });
// Adds the assembly that declares IUiUserAuthenticationProvider to MVC's parts, so that the
// controllers and view components it declares are found.
services.AddControllersWithViews().AddApplicationPart(typeof(IUiUserAuthenticationProvider).Assembly);

var app = builder.Build();
// Authentication must come first, so that the cookie's user is set by the time authorization
// checks it.
app.UseAuthentication();
app.UseAuthorization();
// A conventional route for the form handlers: a post to /Authentication/Login reaches the Login
// action of the Authentication controller.
app.MapControllerRoute("default", "{controller}/{action}");
app.MapSignInServer("/sign-in-server");
InMemoryIdentity.MapRecoveryLink(app);
// The user name is HTML-encoded before it goes into the page, and the tests read this line's text
// to see whether the cookie signs a client in.
app.MapGet(portal.HomePageUrl, (HttpContext context) => Results.Content(
    $"""
     <p>{(context.User.Identity?.Name is { } name ? "Đã đăng nhập: " + WebUtility.HtmlEncode(name) : "Chưa đăng nhập")}</p>
     <a href="{portal.UserLoginPageUrl}">Đăng nhập</a> <a href="{portal.UserRegisterUrl}">Đăng ký</a>
     <a href="{portal.AccountChangePasswordUrl}">Đổi mật khẩu</a> <a href="/logout">Đăng xuất</a>
     """, "text/html; charset=utf-8"));

// Each portal page gets a route of its own with no parameters. The leading slash is dropped for
// the template, so "/login" becomes "login". component and module ride along as route defaults,
// which PortalController.Page receives as its arguments, and the component name serves as the
// route's unique name.
void Page(string url, string component, string module = "{}") =>
    app.MapControllerRoute(component, url.TrimStart('/'), new { controller = "Portal", action = "Page", component, module });
// Only the login page gets module settings. The other pages pass "{}", which deserializes into a
// ModuleViewModel with no fields set.
Page(portal.UserLoginPageUrl, "UserLogin", """{"ModuleConfig":[{"Name":"ShowLoginWithSocials","Value":"true"}]}""");
Page(portal.UserRegisterUrl, "UserRegister");
Page(portal.AccountForgotPasswordUrl, "UserForgotPassword");
Page(portal.UserPasswordRecoveryUrl, "UserPasswordRecovery");
Page(portal.AccountChangePasswordUrl, "UserChangePassword");
app.Run();

/// <summary>A portal page: one view component of the module with its module JSON.</summary>
public class PortalController : Controller
{
    /// <summary>
    /// The anonymous object's property name must match the component's InvokeAsync parameter,
    /// moduleViewModel, for the JSON to reach it.
    /// </summary>
    public IActionResult Page(string component, string module) => ViewComponent(component, new { moduleViewModel = module });
}

/// <summary>A sign-in provider that the portal hands the login screen.</summary>
public class UiProvider : IUiUserAuthenticationProvider
{
    public string ProviderName { get; set; }
    public string Title { get; set; }
    public string ImageUrl { get; set; }
    public string HandleUrl { get; set; }
    public string LogoClass { get; set; }
}

// Stand-in for the maker's portal (GALREVAN.PortalMng, .PortalMVC, .PortalModules.Base and .Common), which
// no registry serves: the base controller and view component, the portal settings read from the host's
// settings, and the helpers the module calls.
using System.Net.Mail;
using System.Security.Claims;
using System.Text.Json;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.MvcModules;
using GALREVAN.PortalMng.Business.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Weikio.PluginFramework.Abstractions;

namespace GALREVAN.PortalMng.Business.Models
{
    public class WebPortalSetting : PortalSetting;
}

namespace GALREVAN.PortalMng.Business
{
    /// <summary>Reads the portal's page URLs from the host's settings (section "PortalSetting").</summary>
    public class PortalSettingService(IConfiguration configuration) : IPortalSettingService
    {
        public Task<PortalSetting> GetPortalSetting(Guid appId) =>
            Task.FromResult<PortalSetting>(configuration.GetSection("PortalSetting").Get<WebPortalSetting>());
    }
}

namespace GALREVAN.PortalMVC.Controller
{
    public abstract class BaseMvcController(TenantSettings tenantSettings) : Microsoft.AspNetCore.Mvc.Controller
    {
        protected Guid GetApplicationId() => tenantSettings.ApplicationId;

        protected Guid? GetUserId() =>
            Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) ? userId : null;
    }
}

namespace GALREVAN.PortalMVC.Configs
{
    internal static class Namespace;
}

namespace GALREVAN.PortalModules.Base.Controllers
{
    internal static class Namespace;
}

namespace GALREVAN.PortalModules.Base.Business
{
    public abstract class BaseModuleComponent(
        IServiceProvider serviceProvider,
        IPluginCatalog pluginCatalog,
        IPortalSettingService portalSettingService,
        TenantSettings tenantSettings) : ViewComponent
    {
        public abstract Task<IViewComponentResult> InvokeAsync(string moduleViewModel);

        protected Task<ModuleViewModel> Process(string moduleViewModel) =>
            Task.FromResult(string.IsNullOrEmpty(moduleViewModel)
                ? new ModuleViewModel()
                : JsonSerializer.Deserialize<ModuleViewModel>(moduleViewModel, JsonSerializerOptions.Web));

        protected Task<PortalSetting> GetPortalSetting(Guid? appId = null) =>
            portalSettingService.GetPortalSetting(appId ?? GetApplicationId());

        protected Guid GetApplicationId() => tenantSettings.ApplicationId;

        protected string GetMetaFieldValue(List<MetaField> fields, string name, string defaultValue) =>
            fields?.FirstOrDefault(field => field.Name == name)?.Value ?? defaultValue;

        /// <summary>The module's views ship in its own assembly, under Views/.</summary>
        protected string GetViewPath(ModuleViewModel viewModel, string viewName, string fileName) => $"~/Views/{fileName}";
    }
}

namespace GALREVAN.PortalModules.Base.Helper
{
    public static class PortalHelper
    {
        public static bool IsValidEmail(string email) =>
            MailAddress.TryCreate(email, out var address) && address.Address == email;
    }
}

namespace GALREVAN.PortalModules.Common.Notifications
{
    public class UiNotificationViewModel
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string PrimaryLinkUrl { get; set; }
        public string PrimaryLinkText { get; set; }
        public string SecondaryLinkUrl { get; set; }
        public string SecondaryLinkText { get; set; }
    }

    public static class NotificationHelpers
    {
        public static string BuildNotificationUrl(string notificationPageUrl, UiNotificationViewModel notification) =>
            QueryHelpers.AddQueryString(notificationPageUrl ?? "/", new Dictionary<string, string>
            {
                ["title"] = notification.Title,
                ["content"] = notification.Content,
                ["primaryLinkUrl"] = notification.PrimaryLinkUrl,
                ["primaryLinkText"] = notification.PrimaryLinkText,
                ["secondaryLinkUrl"] = notification.SecondaryLinkUrl,
                ["secondaryLinkText"] = notification.SecondaryLinkText
            });
    }
}

namespace Weikio.PluginFramework.Abstractions
{
    /// <summary>Stand-in for Weikio's plug-in catalog, which no registry serves; the module calls none of it.</summary>
    public interface IPluginCatalog;

    public class PluginCatalog : IPluginCatalog;
}

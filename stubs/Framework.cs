// Stand-in for the maker's framework (GALREVAN.Framework), which no registry serves: the tenant, the portal
// settings, the module view model and the mapping helper, with only the members the module calls.
using GALREVAN.Framework.Entities.Metadata;
using Mapster;

namespace GALREVAN.Framework.Common
{
    public class TenantSettings
    {
        public Guid ApplicationId { get; set; }
    }

    public interface IPortalSettingService
    {
        Task<MvcModules.PortalSetting> GetPortalSetting(Guid appId);
    }

    public static class AutoMapperUtils
    {
        public static TDest AutoMap<TSource, TDest>(this TSource source) => source.Adapt<TSource, TDest>();
    }
}

namespace GALREVAN.Framework.Common.Exceptions
{
    public class NotFoundException(string message) : Exception(message);
}

namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetaField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace GALREVAN.Framework.MvcModules
{
    public interface IModuleViewModel
    {
        string Title { get; set; }
        string Code { get; set; }
        string Description { get; set; }
        string ErrorMessage { get; set; }
        string Style { get; set; }
        string ReturnUrl { get; set; }
        string ModuleName { get; set; }
        string ModulePath { get; set; }
        List<MetaField> ModuleConfig { get; set; }
        List<MetaField> PluginData { get; set; }
        bool? IsSuperUser { get; set; }
        string ProviderKey { get; set; }
    }

    public class ModuleViewModel : IModuleViewModel
    {
        public string Title { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string ErrorMessage { get; set; }
        public string Style { get; set; }
        public string ReturnUrl { get; set; }
        public string ModuleName { get; set; }
        public string ModulePath { get; set; }
        public List<MetaField> ModuleConfig { get; set; }
        public List<MetaField> PluginData { get; set; }
        public bool? IsSuperUser { get; set; }
        public string ProviderKey { get; set; }
    }

    /// <summary>The portal's page URLs, under both versions' names.</summary>
    public class PortalSetting
    {
        public string HomePageUrl { get; set; }
        public string NotificationPageUrl { get; set; }
        public string UserLoginPageUrl { get; set; }
        public string LoginPageUrl { get; set; }
        public string UserRegisterUrl { get; set; }
        public string RegisterUrl { get; set; }
        public string UserPasswordRecoveryUrl { get; set; }
        public string AccountPasswordRecoveryUrl { get; set; }
        public string AccountForgotPasswordUrl { get; set; }
        public string AccountChangePasswordUrl { get; set; }
    }
}

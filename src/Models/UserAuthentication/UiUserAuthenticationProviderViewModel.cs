/*
 * Describes one external sign-in provider for the login view: its name, display title, image,
 * handler URL and logo CSS class.
 */
namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UiUserAuthenticationProviderViewModel
    {
        public string ProviderName { get; set; }
        public string Title { get; set; }
        public string ImageUrl { get; set; }
        public string HandleUrl { get; set; }
        public string LogoClass { get; set; }
    }
}

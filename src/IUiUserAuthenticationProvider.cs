using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.PortalModules.UserAuth;

/// <summary>
/// Interface for UI user authentication providers.
/// </summary>
public interface IUiUserAuthenticationProvider
{
    /// <summary>
    /// Gets or sets the name of the UI user authentication provider.
    /// </summary>
    string ProviderName { get; set; }

    /// <summary>
    /// Gets or sets the title of the UI user authentication provider.
    /// </summary>
    string Title { get; set; }

    /// <summary>
    /// Gets or sets the image URL of the UI user authentication provider.
    /// </summary>
    string ImageUrl { get; set; }

    /// <summary>
    /// Gets or sets the handle URL of the UI user authentication provider.
    /// </summary>
    string HandleUrl { get; set; }

    /// <summary>
    /// Gets or sets the logo class of the UI user authentication provider.
    /// </summary>
    string LogoClass { get; set; }
}

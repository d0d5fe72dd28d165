using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>The example portal in a test host, reached over https as the sign-in handlers' correlation cookie needs;
/// their back channel reaches its stand-in server.</summary>
public class Portal : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseSetting("SignInServer", "https://localhost");
        builder.ConfigureTestServices(services =>
        {
            // Configure's delegates run when the options are first built, on a sign-in after the
            // host has started, so Server exists by then. Facebook is set through OAuthOptions
            // named "Facebook" because Program registers it with AddOAuth.
            services.Configure<GoogleOptions>(GoogleDefaults.AuthenticationScheme, options => options.BackchannelHttpHandler = Server.CreateHandler());
            services.Configure<OAuthOptions>("Facebook", options => options.BackchannelHttpHandler = Server.CreateHandler());
        });
    }

    /// <summary>
    /// With redirects off, a 302 comes back as it is, and each client keeps its own cookies.
    /// </summary>
    public HttpClient NewClient() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("https://localhost") });

    /// <summary>
    /// Gives "user" plus the first 8 hex digits of a new GUID, such as "user3f2a9c1b": 12
    /// characters, above the login's 5-character minimum.
    /// </summary>
    public static string NewUserName() => "user" + Guid.NewGuid().ToString("N")[..8];

    public static async Task<JsonElement> Post(HttpClient client, string action, params (string, string)[] fields)
    {
        var response = await client.PostAsync("/Authentication/" + action,
            new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Item1, field.Item2))));
        // The handlers report refusals as JSON in a success response, so any other status fails
        // the test here with an exception.
        return JsonDocument.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Registers a user whose e-mail is the user name at example.com.</summary>
    public static Task<JsonElement> Register(HttpClient client, string userName, string password = "secret!1") =>
        Post(client, "Register", ("UserName", userName), ("Name", "Test User"), ("Email", userName + "@example.com"),
            ("PhoneNumber", "0901234567"), ("Password", password), ("PasswordConfirm", password));

    public static Task<JsonElement> Login(HttpClient client, string userName, string password, bool rememberMe = false) =>
        Post(client, "Login", ("Username", userName), ("Password", password), ("RememberMe", rememberMe.ToString()));

    /// <summary>
    /// An answer without a success property, such as a refused one, counts as not succeeded.
    /// </summary>
    public static bool Succeeded(JsonElement answer) => answer.TryGetProperty("success", out var success) && success.GetBoolean();

    /// <summary>The error text that a failed answer's Url carries back to its screen.</summary>
    public static string Error(JsonElement answer)
    {
        var url = answer.GetProperty("url").GetString();
        // Takes everything after the first "error=" (6 characters) to the end of the url and
        // URL-decodes it. The error must therefore be the url's last query parameter.
        return WebUtility.UrlDecode(url[(url.IndexOf("error=", StringComparison.Ordinal) + 6)..]);
    }

    /// <summary>
    /// Reads the page at "/", the home page whose text the tests check for the sign-in state.
    /// </summary>
    public static async Task<string> Home(HttpClient client) => await client.GetStringAsync("/");
}

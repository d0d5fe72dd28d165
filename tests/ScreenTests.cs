/*
 * Fetches each of the module's screens from the shared Portal fixture and checks the returned
 * HTML. Each form posts to its action with the return URL carried along, every expected field is
 * present, and an error passed in the query string is shown on the page. A second test sends
 * remembered-login cookies and checks that the login screen fills in the user, keeps the password
 * out of the page and links both external sign-in routes.
 */
using System.Net;
using System.Text;
using Xunit;
using static Tests.Portal;

namespace Tests;

/// <summary>The module's five screens, each on its portal page.</summary>
public class ScreenTests(Portal portal) : IClassFixture<Portal>
{
    [Theory]
    [InlineData("/login", "/Authentication/Login", "Username,Password,RememberMe")]
    [InlineData("/register", "/Authentication/Register", "UserName,Name,Email,PhoneNumber,Password,PasswordConfirm")]
    [InlineData("/forgot-password", "/Authentication/ForgotPassword", "Email")]
    [InlineData("/password-recovery", "/Authentication/PasswordRecovery", "Password,PasswordConfirm")]
    [InlineData("/change-password", "/Authentication/ChangePassword", "OldPassword,Password,PasswordConfirm")]
    public async Task A_screen_shows_its_form_and_the_error(string page, string action, string fields)
    {
        // The page is HTML-decoded before matching, so the accented error text compares as plain
        // characters rather than as entities.
        var html = WebUtility.HtmlDecode(await portal.NewClient().GetStringAsync(page + "?returnUrl=/&error=" + WebUtility.UrlEncode("Sai thông tin")));

        // The returnUrl of / comes back URL-encoded as %2F in the form action.
        Assert.Contains($"action=\"{action}?returnUrl=%2F\"", html);
        Assert.All(fields.Split(','), field => Assert.Contains($"name=\"{field}\"", html));
        Assert.Contains("Sai thông tin", html);
    }

    [Fact]
    public async Task The_login_screen_fills_in_the_remembered_user_and_lists_the_sign_in_providers()
    {
        var client = portal.NewClient();
        client.DefaultRequestHeaders.Add("Cookie",
            $"username={Convert.ToBase64String(Encoding.UTF8.GetBytes("remembered"))}; password={Convert.ToBase64String(Encoding.UTF8.GetBytes("secret!1"))}");

        var html = await client.GetStringAsync("/login");

        Assert.Contains("name=\"Username\" value=\"remembered\"", html);
        Assert.DoesNotContain("secret!1", html);
        // A checked box shows that the remember-me state follows the cookies.
        Assert.Contains("checked=\"checked\"", html);
        Assert.Contains("href=\"/login-with-google\"", html);
        Assert.Contains("href=\"/Authentication/LoginWithFacebook\"", html);
    }
}

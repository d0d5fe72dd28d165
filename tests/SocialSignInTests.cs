/*
 * Runs the external sign-in round trip for each provider route, both with and without a prior
 * registration. The start route redirects to an authorize page, and the test posts an email there
 * as an approval. It then follows each redirect by hand through the handler and the callback. A
 * registered email ends signed in and redirected to the requested return URL, while an unknown
 * email makes the callback answer with a server error and leaves the user signed out.
 */
using System.Net;
using Microsoft.AspNetCore.WebUtilities;
using Xunit;
using static Tests.Portal;

namespace Tests;

/// <summary>Sign-in with Google and with Facebook, through the stand-in of their sign-in servers.</summary>
public class SocialSignInTests(Portal portal) : IClassFixture<Portal>
{
    [Theory]
    [InlineData("/login-with-google", true)]
    [InlineData("/login-with-google", false)]
    [InlineData("/Authentication/LoginWithFacebook", true)]
    [InlineData("/Authentication/LoginWithFacebook", false)]
    public async Task Only_a_registered_email_signs_in(string start, bool registered)
    {
        var client = portal.NewClient();
        var userName = NewUserName();
        if (registered)
        {
            await Register(client, userName);
        }

        var authorize = (await client.GetAsync(start + "?returnUrl=/%3Fwelcome")).Headers.Location!;
        Assert.Contains("name=\"email\"", await client.GetStringAsync(authorize));
        var query = QueryHelpers.ParseQuery(authorize.Query);
        // The redirect_uri and state are echoed back unchanged from the authorize URL, and the
        // email is built from the fresh user name.
        var approved = await client.PostAsync(authorize.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["redirect_uri"] = query["redirect_uri"], ["state"] = query["state"], ["email"] = userName + "@example.com"
        }));
        var handled = await client.GetAsync(approved.Headers.Location);
        var callback = await client.GetAsync(handled.Headers.Location);

        if (registered)
        {
            // The encoded return URL /%3Fwelcome arrives decoded as /?welcome.
            Assert.Equal("/?welcome", callback.Headers.Location?.OriginalString);
            Assert.Contains("Đã đăng nhập: " + userName, await Home(client));
        }
        else
        {
            Assert.Equal(HttpStatusCode.InternalServerError, callback.StatusCode);
            Assert.Contains("Chưa đăng nhập", await Home(client));
        }
    }
}

// Stand-in for Google's and Facebook's sign-in servers, which can't be reached here: an authorize page that
// asks for the e-mail, a token endpoint and a user-info endpoint, mapped into the host under one prefix.
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;

namespace GALREVAN.Stubs;

public static class SignInServer
{
    private static readonly ConcurrentDictionary<string, string> Codes = new();
    private static readonly ConcurrentDictionary<string, string> Tokens = new();

    public static void MapSignInServer(this IEndpointRouteBuilder endpoints, string prefix)
    {
        endpoints.MapGet(prefix + "/authorize", (string redirect_uri, string state) => Results.Content(
            $"""
             <form method="post"><input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}">
             <input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}">
             <label>E-mail <input name="email" type="email" required></label> <button>Sign in</button></form>
             """, "text/html"));

        endpoints.MapPost(prefix + "/authorize", (HttpRequest request) =>
        {
            var code = NewSecret();
            Codes[code] = request.Form["email"];
            return Results.Redirect(QueryHelpers.AddQueryString(request.Form["redirect_uri"], new Dictionary<string, string>
            {
                ["code"] = code, ["state"] = request.Form["state"]
            }));
        }).DisableAntiforgery();

        endpoints.MapPost(prefix + "/token", (HttpRequest request) =>
        {
            // Unlike Google's and Facebook's token endpoints, this one checks only the code, not
            // the client secret or redirect_uri.
            if (!Codes.TryRemove(request.Form["code"].ToString(), out var email))
            {
                return Results.BadRequest(new { error = "invalid_grant" });
            }

            var token = NewSecret();
            Tokens[token] = email;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        }).DisableAntiforgery();

        endpoints.MapGet(prefix + "/userinfo", (HttpRequest request) =>
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (string.IsNullOrEmpty(token))
            {
                token = request.Query["access_token"];
            }

            // Here the e-mail address serves as both id and sub, whereas Google and Facebook give
            // an account identifier instead.
            return token != null && Tokens.TryGetValue(token, out var email)
                ? Results.Json(new { id = email, sub = email, email })
                : Results.Unauthorized();
        });
    }

    private static string NewSecret() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
}

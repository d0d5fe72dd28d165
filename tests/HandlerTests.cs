/*
 * Runs the module's Authentication form handlers through the shared test host. Each test takes a
 * fresh client from the Portal fixture, whose cookies carry the sign-in from one call to the next.
 * Each test registers a user under a new random name, because every test in the class shares one
 * host and so one in-memory user store. The tests post forms and read the JSON answers with
 * Portal's static helpers. A success is checked by the answer's success flag or by the home page's
 * sign-in text, and a failure by the error text in the answer's url.
 */
using System.Text;
using GALREVAN.Identity.Business;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Tests.Portal;

namespace Tests;

/// <summary>The form handlers of the module's AuthenticationController, posted to as the screens do.</summary>
public class HandlerTests(Portal portal) : IClassFixture<Portal>
{
    [Fact]
    public async Task Login_signs_in_a_registered_user_and_remembers_them()
    {
        var client = portal.NewClient();
        var userName = NewUserName();
        await Register(client, userName);

        var response = await client.PostAsync("/Authentication/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Username"] = userName, ["Password"] = "secret!1", ["RememberMe"] = "true"
        }));

        Assert.Contains("\"success\":true", await response.Content.ReadAsStringAsync());
        var cookies = string.Join("\n", response.Headers.GetValues("Set-Cookie"));
        // The remembered user name travels base64-encoded in a cookie of its own: a name of
        // "userab" would give username=dXNlcmFi.
        Assert.Contains("username=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName)), cookies);
        // Even with RememberMe set, no password may be written to a cookie.
        Assert.DoesNotContain("password=", cookies);
        // Home uses the same client, so the text it reads shows whether the login cookie signs
        // that client in.
        Assert.Contains("Đã đăng nhập: " + userName, await Home(client));
    }

    [Fact]
    public async Task Register_creates_the_user_once()
    {
        var client = portal.NewClient();
        var userName = NewUserName();

        Assert.True(Succeeded(await Register(client, userName)));
        Assert.True(Succeeded(await Login(client, userName, "secret!1")));

        // A second registration with the same name must be refused. The answer carries isSucceed
        // false and a url back to the register screen, not a success flag.
        var taken = await Register(client, userName);
        Assert.False(taken.GetProperty("isSucceed").GetBoolean());
        Assert.StartsWith("/register?", taken.GetProperty("url").GetString());
        Assert.Equal("Thông tin đăng ký chưa chính xác!", Error(taken));
    }

    [Fact]
    public async Task ChangePassword_needs_the_right_old_password()
    {
        var client = portal.NewClient();
        var userName = NewUserName();
        await Register(client, userName);
        await Login(client, userName, "secret!1");

        var wrong = await Post(client, "ChangePassword", ("OldPassword", "wrong!1"), ("Password", "newpw!22"), ("PasswordConfirm", "newpw!22"));
        Assert.Equal("Đổi mật khẩu thất bại", Error(wrong));

        Assert.True(Succeeded(await Post(client, "ChangePassword", ("OldPassword", "secret!1"), ("Password", "newpw!22"), ("PasswordConfirm", "newpw!22"))));
        // Both logins run on the signed-in client: the old password must now fail and the new one
        // pass.
        Assert.False(Succeeded(await Login(client, userName, "secret!1")));
        Assert.True(Succeeded(await Login(client, userName, "newpw!22")));
    }

    [Fact]
    public async Task ForgotPassword_then_the_mails_link_lets_the_user_set_a_new_password()
    {
        var client = portal.NewClient();
        var userName = NewUserName();
        await Register(client, userName);
        // The mails come from the host's own identity singleton. The count taken before the posts
        // keeps mails sent by other tests out of the check.
        var mails = portal.Services.GetRequiredService<InMemoryIdentity>().SentMails;
        var sent = mails.Count;

        var unknown = await Post(client, "ForgotPassword", ("Email", "nobody" + userName + "@example.com"));
        Assert.Equal("Email không tồn tại.", Error(unknown));

        var answer = await Post(client, "ForgotPassword", ("Email", userName + "@example.com"));
        Assert.True(Succeeded(answer));
        Assert.Contains("u*********" + userName[^2..] + "@example.com", answer.GetProperty("description").GetString());
        var mail = Assert.Single(mails.Skip(sent));
        Assert.Equal(userName + "@example.com", mail.To);

        // The link is cut from the mail body at its first "http". Following it uses up the token,
        // signs this client in and redirects to the recovery page, without following the redirect.
        var link = await client.GetAsync(mail.Body[mail.Body.IndexOf("http", StringComparison.Ordinal)..]);
        Assert.Equal("/password-recovery", link.Headers.Location?.OriginalString);
        // The recovery post succeeds only because the link's sign-in cookie is on this client.
        Assert.True(Succeeded(await Post(client, "PasswordRecovery", ("Password", "recov!33"), ("PasswordConfirm", "recov!33"))));
        // A fresh client, without the recovery cookie, proves that the new password is stored.
        Assert.True(Succeeded(await Login(portal.NewClient(), userName, "recov!33")));
    }

    [Fact]
    public async Task Logout_signs_out_and_goes_home()
    {
        var client = portal.NewClient();
        var userName = NewUserName();
        await Register(client, userName);
        await Login(client, userName, "secret!1");

        var response = await client.GetAsync("/logout");

        // Logout answers with a redirect home that is marked with logout=true, and the next home
        // page shows the client signed out.
        Assert.Equal("/?logout=true", response.Headers.Location?.OriginalString);
        Assert.Contains("Chưa đăng nhập", await Home(client));
    }

    [Theory]
    [InlineData("Login", "Username=abcd&Password=secret!1", "Tên tài khoản tối thiểu 5 ký tự!")]
    [InlineData("Login", "Username=abcdef&Password=", "Mật khẩu không được để trống!")]
    [InlineData("Login", "Username=nobodyhere&Password=secret!1", "Tên đăng nhập hoặc mật khẩu không chính xác")]
    [InlineData("Register", "UserName=abcdef&Name=A&Email=a@b.com&PhoneNumber=1&Password=secret1&PasswordConfirm=secret1", "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt")]
    [InlineData("Register", "UserName=abcdef&Name=A&Email=a@b.com&PhoneNumber=1&Password=secret!1&PasswordConfirm=secret!2", "Mật khẩu xác nhận không trùng khớp!")]
    [InlineData("Register", "UserName=abcdef&Name=A&Email=not-an-email&PhoneNumber=1&Password=secret!1&PasswordConfirm=secret!1", "Vui lòng nhập đúng định dạng email: abc@xyz.com")]
    [InlineData("Register", "UserName=abcdef&Name=A&Email=a@b.com&PhoneNumber=&Password=secret!1&PasswordConfirm=secret!1", "Số điện thoại không được để trống!")]
    [InlineData("ChangePassword", "OldPassword=secret!1&Password=&PasswordConfirm=", "Mật khẩu xác nhận không được để trống!")]
    [InlineData("PasswordRecovery", "Password=recov!33&PasswordConfirm=recov!33", "Lỗi không xác định")]
    [InlineData("ForgotPassword", "Email=", "Email không được để trống!")]
    public async Task Handlers_send_a_wrong_entry_back_to_its_screen_with_the_error(string action, string form, string error)
    {
        // Turns "Username=abcd&Password=secret!1" into the pairs (Username, abcd) and (Password,
        // secret!1). "Password=" gives an empty value, so the forms here hold no '&' or '=' inside
        // a value. Each row posts from a fresh, signed-out client, which is why the
        // PasswordRecovery row, holding no recovery sign-in, expects the generic error.
        var fields = form.Split('&').Select(pair => pair.Split('=')).Select(pair => (pair[0], pair[1])).ToArray();
        Assert.Equal(error, Error(await Post(portal.NewClient(), action, fields)));
    }
}

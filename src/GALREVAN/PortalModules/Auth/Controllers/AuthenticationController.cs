/*
 * Handles the portal's account flows: password login, Google and Facebook external login,
 * registration, password change, password recovery, the forgot-password email and logout, all
 * scoped to the id returned by GetApplicationId. Each form action loads the portal settings for
 * that application, then validates the posted fields in a fixed order. It then calls the sign-in
 * manager, the user service or the email service. On success it redirects to a notification URL
 * built from a UiNotificationViewModel. On failure it redirects back to the configured form page
 * with returnUrl and an error in the query string. The external logins work in pairs: a challenge
 * action carries returnUrl in the authentication properties, and its callback finds the local user
 * by the email claim and signs them into the cookie scheme.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.PortalModules.Base.Controllers;
using GALREVAN.PortalModules.Base.Helper;
using GALREVAN.PortalModules.Common.Notifications;
using GALREVAN.PortalMng.Business;
using GALREVAN.PortalMVC.Configs;
using GALREVAN.PortalMVC.Controller;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Facebook;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Web;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;

namespace GALREVAN.PortalModules.Auth.Controllers
{
    /// <summary>
    /// Abstract, so these actions are reached only through a derived controller, and the POST
    /// actions are virtual so a subclass can replace a whole flow. The tenant settings go straight
    /// to the base controller, whose GetApplicationId and GetUserId every action depends on.
    /// </summary>
    public abstract class AuthenticationController : BaseMvcController
    {
        /// <summary>
        /// Used only by ForgotPassword to send the recovery email.
        /// </summary>
        private readonly IIdentityEmail _emailIdentity;
        private readonly ILogger<AuthenticationController> _logger;
        /// <summary>
        /// Supplies every page URL these actions redirect to: home, login, register, notification
        /// and the account pages.
        /// </summary>
        private readonly IPortalSettingService _portalSettingService;

        /// <summary>
        /// Checks passwords, builds user principals and signs out; the external callbacks call
        /// HttpContext.SignInAsync themselves with the principal it builds.
        /// </summary>
        private readonly ISignInManager _signInManager;
        private readonly IUserService _userService;

        public AuthenticationController(ISignInManager signInManager, IUserService userService,
            IIdentityEmail emailIdentity, IPortalSettingService portalSettingService, TenantSettings tenantSetting,
            ILogger<AuthenticationController> logger) : base(tenantSetting)
        {
            _portalSettingService = portalSettingService;
            _signInManager = signInManager;
            _userService = userService;
            _emailIdentity = emailIdentity;
            _logger = logger;
        }

        /// <summary>
        /// Each failing check overwrites error, so only the last failing check's message reaches
        /// the user. With an empty username and a valid password, the username message is shown; if
        /// the password is also empty, the password message replaces it.
        /// </summary>
        [HttpPost]
        public virtual async Task<IActionResult> Login(UserLoginViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            // Fetched before the try block, so a failure here is not turned into an error
            // redirect, and the catch block relies on this value for its login page URL.
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                string error = "";
                if (string.IsNullOrEmpty(viewModel.Username))
                {
                    error = "Tên tài khoản không được để trống!";
                }
                else if (viewModel.Username.Length < 5)
                {
                    error = "Tên tài khoản tối thiểu 5 ký tự!";
                }

                // The pattern allows 6 to 12 characters, ASCII letters and digits only, and its
                // two lookaheads require at least one letter and one digit. "abc123" passes, while
                // "abcdef" (no digit) and "abc12!" (symbol) fail.
                if (string.IsNullOrEmpty(viewModel.Password))
                {
                    error = "Mật khẩu không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z\d]{6,12}$"))
                {
                    error =
                        "Mật khẩu phải có ít nhất 6 ký tự, nhiều nhất 12 ký tự, bao gồm ít nhất 1 chữ cái và 1 số!";
                }

                if (string.IsNullOrEmpty(error))
                {
                    // An empty returnUrl becomes the home page URL. A successful login redirects
                    // to the notification page instead, so this value only appears in the failure
                    // redirect's query string.
                    if (string.IsNullOrEmpty(returnUrl))
                    {
                        returnUrl = Url.Content(portalSetting.HomePageUrl);
                    }

                    // Clears any existing session first, so a rejected attempt leaves the caller
                    // signed out rather than still in an earlier account.
                    await _signInManager.SignOutAsync();
                    var result = await _signInManager.PasswordSignInAsync(appId, viewModel.Username, viewModel.Password);
                    if (result.Succeeded)
                    {
                        if (viewModel.RememberMe)
                        {
                            // The username is stored UTF-8 encoded and then Base64 encoded
                            // ("alice" becomes "YWxpY2U=") in a cookie that expires one year from
                            // now; the sign-in call itself receives no remember-me flag.
                            HttpContext.Response.Cookies.Append("username",
                                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(viewModel.Username)),
                                new CookieOptions {Expires = DateTime.Now.AddYears(1)});
                        }

                        var uiNotification = new UiNotificationViewModel
                        {
                            Title = "Đăng nhập thành công!",
                            Content = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                            PrimaryLinkUrl = portalSetting.HomePageUrl,
                            PrimaryLinkText = "Tiếp tục"
                        };

                        var notificationUrl =
                            NotificationHelpers.BuildNotificationUrl(portalSetting.NotificationPageUrl,
                                uiNotification);

                        // LocalRedirect throws InvalidOperationException for a non-local URL, so
                        // the configured portal URLs must be relative paths; inside the try block
                        // such a throw falls to the catch block.
                        return LocalRedirect(notificationUrl);
                    }

                    // Reached only when the sign-in itself was rejected; a validation failure
                    // skips the sign-in and keeps its own message.
                    error = "Tên đăng nhập hoặc mật khẩu không chính xác";
                }

                // Both values are URL-encoded, so Vietnamese text and a returnUrl carrying its own
                // query string each survive as a single parameter.
                var fullPath = $"{portalSetting.LoginPageUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";

                return LocalRedirect(fullPath);
            }
            catch (Exception ex)
            {
                // The exception is logged with an empty message, and the user sees only a fixed
                // generic error, not its details.
                _logger.LogError(ex, "");
                var fullPath = $"{portalSetting.LoginPageUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return LocalRedirect(fullPath);
            }
        }

        /// Đăng nhập bằng Google

        [HttpGet]
        [Route("login-with-google")]
        public IActionResult LoginWithGoogle(string returnUrl = "/")
        {
            // Starts the Google login: the challenge sends the browser to Google, and the handler
            // comes back to GoogleCallback with these properties. returnUrl and the scheme name
            // travel in Items so the callback can read them from the authentication result.
            var properties = new AuthenticationProperties
            {
                RedirectUri = Url.Action(nameof(GoogleCallback)),
                Items =
                {
                    {"returnUrl", returnUrl},
                    {"scheme", GoogleDefaults.AuthenticationScheme}
                }
            };

            return Challenge(properties, GoogleDefaults.AuthenticationScheme);
        }

        [HttpGet]
        [Route("google-callback")]
        public async Task<IActionResult> GoogleCallback()
        {
            _logger.LogInformation("GoogleCallback call");
            var appId = GetApplicationId();
            // The identity is read from the cookie scheme, not the Google scheme, so the claims
            // come from whatever the cookie scheme holds when the callback runs.
            var result = await HttpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);

            // This action has no try block, so a missing principal, a missing email claim or an
            // unknown email each throws instead of redirecting to an error page.
            if (result.Principal == null) throw new Exception("Could not create a principal");

            var claims = result.Principal.Claims.ToList();

            _logger.LogInformation(
                $"Receive google login claims: {string.Join(",", claims.Select(x => x.Properties))}");
            // The type compared is the standard email address claim URI, the value of
            // ClaimTypes.Email; if several exist, only the first is used.
            var emailClaim = claims.FirstOrDefault(x =>
                x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress");

            if (emailClaim == null) throw new Exception("Could not extract email claim");


            // Matching is by email within the current application only. The account must already
            // exist locally, because no user is created here.
            var res = await _userService.FindUserByEmailAsync(appId, emailClaim.Value);

            if (res == null) throw new NotFoundException("UserNotFound");

            // The external identity is replaced by a principal built from the local user record,
            // so later requests carry local claims rather than the provider's.
            var principal = await _signInManager.CreateUserPrincipalAsync(res);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);


            // Items is a dictionary whose indexer throws KeyNotFoundException when the key is
            // absent. The ?? "/" fallback covers only null Properties or a null stored value.
            return LocalRedirect(result.Properties?.Items["returnUrl"] ?? "/");
        }

        /// Đăng nhập bằng facebook

        [HttpGet]
        public IActionResult LoginWithFacebook(string returnUrl = "/")
        {
            // Follows the Google challenge but puts no scheme entry in Items and has no route
            // attribute; Url.Action resolves FacebookLoginCallback through the app's routing.
            var properties = new AuthenticationProperties
            {
                RedirectUri = Url.Action(nameof(FacebookLoginCallback)),
                Items =
                {
                    {"returnUrl", returnUrl}
                }
            };
            return Challenge(properties, FacebookDefaults.AuthenticationScheme);
        }

        [HttpGet]
        public async Task<IActionResult> FacebookLoginCallback()
        {
            var appId = GetApplicationId();
            // Unlike GoogleCallback, the result is requested from the Facebook scheme itself. The
            // sign-in below still writes the local principal into the cookie scheme.
            var result = await HttpContext.AuthenticateAsync(FacebookDefaults.AuthenticationScheme);

            if (result.Principal == null) throw new Exception("Could not create a principal");

            var emailClaim = result.Principal.Claims.ToList().FirstOrDefault(x =>
                x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress");

            // Like GoogleCallback, a missing claim or unknown user throws rather than redirecting.
            if (emailClaim == null) throw new Exception("Could not extract email claim");


            var res = await _userService.FindUserByEmailAsync(appId, emailClaim.Value);

            if (res == null) throw new NotFoundException("UserNotFound");

            var principal = await _signInManager.CreateUserPrincipalAsync(res);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);


            return LocalRedirect(result.Properties?.Items["returnUrl"] ?? "/");
        }

        /// <summary>
        /// The checks run in the order username, name, email, password, confirmation, match, phone,
        /// and each failure overwrites error, so only the last failing check's message shows. For
        /// example, mismatched passwords plus an empty phone number show only the phone message.
        /// </summary>
        [HttpPost]
        public virtual async Task<IActionResult> Register(UserRegisterViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                string error = "";
                if (string.IsNullOrEmpty(viewModel.UserName))
                {
                    error = "Tên tài khoản không được để trống!";
                }
                else if (viewModel.UserName.Length < 5)
                {
                    error = "Tên tài khoản tối thiểu 5 ký tự!";
                }

                if (string.IsNullOrEmpty(viewModel.Name))
                {
                    error = "Họ tên không được để trống!";
                }

                // Email format is judged entirely by PortalHelper.IsValidEmail; the shown hint
                // text is only the message.
                if (string.IsNullOrEmpty(viewModel.Email))
                {
                    error = "Email không được để trống!";
                }
                else if (!PortalHelper.IsValidEmail(viewModel.Email))
                {
                    error = "Vui lòng nhập đúng định dạng email: abc@xyz.com";
                }

                if (string.IsNullOrEmpty(viewModel.Password))
                {
                    error = "Mật khẩu không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z\d]{6,12}$"))
                {
                    error =
                        "Mật khẩu phải có ít nhất 6 ký tự, nhiều nhất 12 ký tự, bao gồm ít nhất 1 chữ cái và 1 số!";
                }

                if (string.IsNullOrEmpty(viewModel.PasswordConfirm))
                {
                    error = "Mật khẩu xác nhận không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.PasswordConfirm, @"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z\d]{6,12}$"))
                {
                    error =
                        "Mật khẩu xác nhận phải có ít nhất 6 ký tự, nhiều nhất 12 ký tự, bao gồm ít nhất 1 chữ cái và 1 số!";
                }

                // The != on strings is an ordinal, case-sensitive comparison, so "Abc123" and
                // "abc123" do not match.
                if (viewModel.Password != viewModel.PasswordConfirm)
                {
                    error = "Mật khẩu xác nhận không trùng khớp!";
                }

                if (string.IsNullOrEmpty(viewModel.PhoneNumber))
                {
                    error = "Số điện thoại không được để trống!";
                }

                if (string.IsNullOrEmpty(error))
                {
                    // Every self-registered account is given the student type, set before mapping
                    // so the UserCreateModel carries it.
                    viewModel.TypeObj = UserTypeEnum.Student;
                    if (string.IsNullOrEmpty(returnUrl))
                    {
                        // Here the default returnUrl is the login page; it only appears in the
                        // failure redirect.
                        returnUrl = Url.Content(portalSetting.LoginPageUrl);
                    }

                    // AutoMap copies the view model into the create model, and the account is then
                    // marked active immediately, with no confirmation step in this action.
                    var user = viewModel.AutoMap<UserRegisterViewModel, UserCreateModel>();
                    user.IsActive = true;
                    // The request user is built with Guid.Empty as its user id.
                    var result = await _userService.CreateAsync(
                        appId,
                        user,
                        RequestUserUtils.CreateRequestUser(appId, Guid.Empty));
                    // A null result counts as failure and becomes a generic registration error; an
                    // exception goes to the catch block instead.
                    if (result != null)
                    {
                        var uiNotification = new UiNotificationViewModel
                        {
                            Title = "Đăng ký thành công!",
                            Content = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                            PrimaryLinkUrl = portalSetting.HomePageUrl,
                            PrimaryLinkText = "Tiếp tục",
                            SecondaryLinkUrl = portalSetting.HomePageUrl,
                            SecondaryLinkText = "Hủy bỏ"
                        };
                        var notificationUrl =
                            NotificationHelpers.BuildNotificationUrl(portalSetting.NotificationPageUrl,
                                uiNotification);

                        return LocalRedirect(notificationUrl);
                    }

                    error = "Thông tin đăng ký chưa chính xác!";
                }

                var fullPath =
                    $"{portalSetting.RegisterUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";
                return LocalRedirect(fullPath);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "");
                // Unlike the other actions, this catch puts the exception message into the error
                // parameter, after a fixed prefix.
                var fullPath =
                    $"{portalSetting.RegisterUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Có lỗi xảy ra: " + exception.Message)}";
                return LocalRedirect(fullPath);
            }
        }

        /// <summary>
        /// The new password and its confirmation go through the same overwrite-style checks as
        /// Register. OldPassword gets no format check here and is only verified by the user
        /// service.
        /// </summary>
        [HttpPost]
        public virtual async Task<IActionResult> ChangePassword(UserChangePasswordViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                string error = "";
                if (string.IsNullOrEmpty(viewModel.Password))
                {
                    error = "Mật khẩu không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z\d]{6,12}$"))
                {
                    error =
                        "Mật khẩu phải có ít nhất 6 ký tự, nhiều nhất 12 ký tự, bao gồm ít nhất 1 chữ cái và 1 số!";
                }

                if (string.IsNullOrEmpty(viewModel.PasswordConfirm))
                {
                    error = "Mật khẩu xác nhận không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.PasswordConfirm, @"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z\d]{6,12}$"))
                {
                    error =
                        "Mật khẩu xác nhận phải có ít nhất 6 ký tự, nhiều nhất 12 ký tự, bao gồm ít nhất 1 chữ cái và 1 số!";
                }

                if (viewModel.Password != viewModel.PasswordConfirm)
                {
                    error = "Mật khẩu xác nhận không trùng khớp!";
                }

                if (string.IsNullOrEmpty(error))
                {
                    // Without a signed-in user, GetUserId yields null and Guid.Empty is used, so
                    // VerifyPasswordAsync then receives an empty id.
                    var currentUserId = GetUserId() ?? Guid.Empty;
                    var res = await _userService.VerifyPasswordAsync(appId, currentUserId, viewModel.OldPassword);
                    // Any status other than Success falls through to one generic failure message,
                    // so the specific status is not shown to the user.
                    if (res.Status == VerifyPasswordStatusEnum.Success)
                    {
                        // Runs only after the old password is verified. Its return value is not
                        // inspected, so the success notification shows whenever the call does not
                        // throw.
                        await _userService.ChangePasswordAsync(appId, currentUserId, viewModel.Password,
                            RequestUserUtils.CreateRequestUser(appId, Guid.Empty));
                        var uiNotification = new UiNotificationViewModel

                        {
                            Title = "Đổi mật khẩu mật khẩu thành công!",
                            Content = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                            PrimaryLinkUrl = portalSetting.HomePageUrl,
                            PrimaryLinkText = "Tiếp tục",
                            SecondaryLinkUrl = portalSetting.HomePageUrl,
                            SecondaryLinkText = "Hủy bỏ"
                        };
                        var notificationUrl =
                            NotificationHelpers.BuildNotificationUrl(portalSetting.NotificationPageUrl,
                                uiNotification);
                        return LocalRedirect(notificationUrl);
                    }

                    error = "Đổi mật khẩu thất bại";
                }

                var fullPath =
                    $"{portalSetting.AccountChangePasswordUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";
                return LocalRedirect(fullPath);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "");
                var fullPath =
                    $"{portalSetting.AccountChangePasswordUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return LocalRedirect(fullPath);
            }
        }

        /// <summary>
        /// Sets a new password for the id GetUserId yields, using the same validation chain as
        /// ChangePassword. It reads no old password and no token.
        /// </summary>
        [HttpPost]
        public virtual async Task<IActionResult> PasswordRecovery(UserPasswordRecoveryViewModel viewModel,
            string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                string error = "";
                if (string.IsNullOrEmpty(viewModel.Password))
                {
                    error = "Mật khẩu không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z\d]{6,12}$"))
                {
                    error =
                        "Mật khẩu phải có ít nhất 6 ký tự, nhiều nhất 12 ký tự, bao gồm ít nhất 1 chữ cái và 1 số!";
                }

                if (string.IsNullOrEmpty(viewModel.PasswordConfirm))
                {
                    error = "Mật khẩu xác nhận không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.PasswordConfirm, @"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z\d]{6,12}$"))
                {
                    error =
                        "Mật khẩu xác nhận phải có ít nhất 6 ký tự, nhiều nhất 12 ký tự, bao gồm ít nhất 1 chữ cái và 1 số!";
                }

                if (viewModel.Password != viewModel.PasswordConfirm)
                {
                    error = "Mật khẩu xác nhận không trùng khớp!";
                }


                if (string.IsNullOrEmpty(error))
                {
                    var currentUserId = GetUserId() ?? Guid.Empty;
                    // On the success path, returnUrl is replaced by the login page URL whatever
                    // was posted.
                    returnUrl = Url.Content(portalSetting.LoginPageUrl);
                    await _userService.ChangePasswordAsync(appId, currentUserId, viewModel.Password,
                        RequestUserUtils.CreateRequestUser(appId, Guid.Empty));
                    // On success, the continue link goes to the login page and the cancel link
                    // goes to the home page.
                    var uiNotification = new UiNotificationViewModel
                    {
                        Title = "Thiết lập lại mật khẩu thành công!",
                        Content = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                        PrimaryLinkUrl = portalSetting.LoginPageUrl,
                        PrimaryLinkText = "Tiếp tục",
                        SecondaryLinkUrl = portalSetting.HomePageUrl,
                        SecondaryLinkText = "Hủy bỏ"
                    };
                    var notificationUrl =
                        NotificationHelpers.BuildNotificationUrl(portalSetting.NotificationPageUrl,
                            uiNotification);
                    return LocalRedirect(notificationUrl);
                }
                else
                {
                    // Only this else branch builds the validation-failure redirect; success
                    // returns above it.
                    var fullPath =
                        $"{portalSetting.AccountPasswordRecoveryUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";
                    return LocalRedirect(fullPath);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "");
                var fullPath =
                    $"{portalSetting.AccountPasswordRecoveryUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return LocalRedirect(fullPath);
            }
        }

        /// <summary>
        /// Validates the email and looks up the user, then sends a recovery email. On success it
        /// shows a notification naming the address with most of its local part masked.
        /// </summary>
        [HttpPost]
        public virtual async Task<IActionResult> ForgotPassword(UserForgotPasswordViewModel viewModel,
            string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                string error = "";
                if (string.IsNullOrEmpty(viewModel.Email))
                {
                    error = "Email không được để trống!";
                }
                else if (!PortalHelper.IsValidEmail(viewModel.Email))
                {
                    error = "Vui lòng nhập đúng định dạng email: abc@xyz.com";
                }


                // The model is filled only for an existing user, with the language fixed to "vn".
                var forgot = new ForgotPasswordModel();

                if (string.IsNullOrEmpty(error))
                {
                    var res = await _userService.FindUserByEmailAsync(GetApplicationId(), viewModel.Email);

                    if (res != null)
                    {
                        forgot.Email = viewModel.Email;
                        forgot.Language = "vn";
                        // A false return from the email service becomes an error naming the posted
                        // address; a thrown exception goes to the catch block.
                        if (await _emailIdentity.SendRecoverPasswordEmail(GetApplicationId(), forgot))
                        {
                            string mailhide = res.Email;
                            int indexmail = mailhide.IndexOf("@");
                            string domainMail = mailhide.Substring(indexmail);
                            string starMail = "";
                            // Math.Max keeps the count from going negative: a local part of three
                            // characters or fewer gets no stars and is shown unchanged.
                            int lenMail = Math.Max(0, mailhide.Length - domainMail.Length - 3);
                            for (int i = 0; i < lenMail; i++)
                            {
                                starMail += "*";
                            }

                            // Remove and Insert both start at index 1, so the first character
                            // always stays visible.
                            mailhide = mailhide.Remove(1, lenMail).Insert(1, starMail);


                            UiNotificationViewModel uiNotification = new()
                            {
                                Title = "Hệ thống đã gửi email để đặt lại mật khẩu!",
                                Content = "Đã gửi email đến địa chỉ " + mailhide +
                                          " của bạn. Thực hiện theo các hướng dẫn trong email để thiết lập lại mật khẩu của bạn",
                                PrimaryLinkUrl = portalSetting.LoginPageUrl,
                                PrimaryLinkText = "Xong",
                                SecondaryLinkUrl = "",
                                SecondaryLinkText = ""
                            };
                            var notificationUrl =
                                NotificationHelpers.BuildNotificationUrl(portalSetting.NotificationPageUrl,
                                    uiNotification);
                            return LocalRedirect(notificationUrl);
                        }

                        error = "Không gửi thông tin được tới email " + viewModel.Email + ".";
                    }
                    else
                    {
                        // An unknown email gets its own message, separate from the send-failure
                        // message above.
                        error = "Email không tồn tại.";
                    }
                }

                var fullPath =
                    $"{portalSetting.AccountForgotPasswordUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";

                return LocalRedirect(fullPath);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "");
                var fullPath =
                    $"{portalSetting.AccountForgotPasswordUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return LocalRedirect(fullPath);
            }
        }

        #region login

        /// <summary>
        /// Has no HTTP method attribute, so any verb on "logout" signs out. It uses Redirect rather
        /// than LocalRedirect, so an absolute HomePageUrl is accepted here.
        /// </summary>
        [Route("logout")]
        public virtual async Task<IActionResult> Logout()
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);

            await _signInManager.SignOutAsync();
            return Redirect(portalSetting.HomePageUrl);
        }

        #endregion
    }
}

/*
 * Handles the portal's account form posts (login, registration, password change, password reset
 * and forgot-password) plus logout, overriding the base authentication controller. Each post
 * action first loads the portal settings for the current application id. It then validates the
 * input with a chain of checks in which a later failure overwrites an earlier message, and calls
 * the sign-in manager, user service or email service. Outcomes come back as JSON: a success object
 * carrying a message and a continue URL, or an IsSucceed=false object whose Url points back at the
 * form page with returnUrl and error in the query string.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.PortalModules.Base.Helper;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using GALREVAN.PortalMVC.Controller;
// ReSharper disable Html.PathError

namespace GALREVAN.PortalModules.UserAuth.Controllers
{
    /// <summary>
    /// The fields below keep this class's own references to the same injected services that the
    /// base class receives.
    /// </summary>
    public class AuthenticationController : Auth.Controllers.AuthenticationController
    {
        private readonly IIdentityEmail _emailIdentity;
        private readonly ILogger<AuthenticationController> _logger;
        private readonly IPortalSettingService _portalSettingService;
        private readonly ISignInManager _signInManager;
        private readonly IUserService _userService;
        private readonly IUserRepository _userRepository;

        /// <summary>
        /// Passes every service to the base controller and stores the ones the overrides use; every
        /// action needs the portal settings service to resolve page URLs.
        /// </summary>
        public AuthenticationController(
            ISignInManager signInManager,
            IUserService userService,
            IIdentityEmail emailIdentity,
            IPortalSettingService portalSettingService,
            TenantSettings tenantSetting,
            ILogger<AuthenticationController> logger
        ) : base(signInManager, userService, emailIdentity, portalSettingService, tenantSetting, logger)
        {
            _portalSettingService = portalSettingService;
            _signInManager = signInManager;
            _userService = userService;
            _emailIdentity = emailIdentity;
            _logger = logger;
        }


        /// <summary>
        /// Validates the credentials, replaces any current sign-in with a password sign-in,
        /// optionally remembers the username in a cookie, and answers with JSON rather than a
        /// redirect.
        /// </summary>
        [HttpPost]
        public override async Task<IActionResult> Login(UserLoginViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            // Loaded outside the try block, so a failure here propagates out of the action instead
            // of becoming a JSON error.
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                // Each failing check overwrites this, so only the last failing check is reported:
                // an empty username plus an empty password yields the password message.
                var error = "";
                if (string.IsNullOrEmpty(viewModel.Username))
                {
                    error = "Tên tài khoản không được để trống!";
                }
                else if (viewModel.Username.Length < 5)
                {
                    error = "Tên tài khoản tối thiểu 5 ký tự!";
                }

                if (string.IsNullOrEmpty(viewModel.Password))
                {
                    error = "Mật khẩu không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[\W_]).{6,}$"))
                {
                    error = "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt";
                }

                if (string.IsNullOrEmpty(error))
                {
                    // The default returnUrl is set only on this path. When validation fails, the
                    // caller's returnUrl (possibly null) goes into the error URL unchanged, and a
                    // null encodes to an empty value.
                    if (string.IsNullOrEmpty(returnUrl))
                    {
                        returnUrl = Url.Content(portalSetting.HomePageUrl);
                    }

                    // SignOutAsync runs before the password check, so it happens whether or not
                    // the new credentials succeed.
                    await _signInManager.SignOutAsync();
                    var result = await _signInManager.PasswordSignInAsync(appId, viewModel.Username, viewModel.Password);
                    if (result.Succeeded)
                    {
                        if (viewModel.RememberMe)
                        {
                            // The cookie holds the username as Base64 of its UTF-8 bytes ('admin'
                            // becomes 'YWRtaW4='). It expires one year after the server's local
                            // time and carries no password.
                            HttpContext.Response.Cookies.Append("username",
                                                                Convert.ToBase64String(Encoding.UTF8.GetBytes(viewModel.Username)),
                                                                new CookieOptions {Expires = DateTime.Now.AddYears(1)}
                                                               );
                        }

                        // Builds the continue URL by appending login=true: '/home' becomes
                        // '/home?login=true', '/home?' becomes '/home?login=true', and a null
                        // setting gives '/?login=true'. Only an empty-string HomePageUrl skips the
                        // flag.
                        var url = portalSetting.HomePageUrl ?? "/";
                        if (!string.IsNullOrEmpty(url))
                        {
                            if (!url.EndsWith("?"))
                            {
                                url += "?";
                            }

                            url += "login=true";
                        }

                        // Success shape: Message and Description for the dialog, UrlTo (with the
                        // login flag) to continue, and UrlToCancel to the plain home page. Failure
                        // responses use a different shape (IsSucceed and Url), so callers must
                        // handle both.
                        return Json(new
                                    {
                                        Success = true,
                                        Message = "Đăng nhập thành công!",
                                        Description = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                                        UrlTo = url,
                                        Title = "Tiếp tục",
                                        UrlToCancel = portalSetting.HomePageUrl,
                                        TitleCancel = "Hủy bỏ"
                                    }
                                   );
                    }

                    // Reached only when sign-in did not succeed; unknown usernames and wrong
                    // passwords get the same message.
                    error = "Tên đăng nhập hoặc mật khẩu không chính xác";
                }

                // Points the user back at the login page with returnUrl and the message as
                // URL-encoded 'returnUrl' and 'error' query values, the same keys the module view
                // components read.
                var urlError = $"{portalSetting.UserLoginPageUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";

                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
            catch (Exception ex)
            {
                // Logs the exception and reports a fixed generic message, so exception details
                // stay out of the URL.
                _logger.LogError(ex, "");
                var urlError = $"{portalSetting.UserLoginPageUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
        }

        /// <summary>
        /// Validates the registration form, creates an active account of the plain user type
        /// through the user service, and on success points the client to the login page.
        /// </summary>
        [HttpPost]
        public override async Task<IActionResult> Register(UserRegisterViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                // As in Login, each failing check overwrites the message and the last one wins:
                // with an invalid email and an empty phone number, only the phone message is
                // returned.
                var error = "";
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
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[\W_]).{6,}$"))
                {
                    error = "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt";
                }

                if (string.IsNullOrEmpty(viewModel.PasswordConfirm))
                {
                    error = "Mật khẩu xác nhận không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.PasswordConfirm, @"^(?=.*[\W_]).{6,}$"))
                {
                    error = "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt";
                }

                // Ordinal comparison that runs after the format checks, so a mismatch message
                // replaces any earlier password message.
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
                    // Forces the user type before mapping, overwriting any value that came with
                    // the form.
                    viewModel.TypeObj = UserTypeEnum.User;
                    if (string.IsNullOrEmpty(returnUrl))
                    {
                        // After registration the default return target is the login page, not the
                        // home page as in Login.
                        returnUrl = Url.Content(portalSetting.UserLoginPageUrl);
                    }

                    var userCreate = AutoMapperUtils.AutoMap<UserRegisterViewModel, UserCreateModel>(viewModel);
                    // Set after mapping, so new accounts are active whatever the form posted.
                    userCreate.IsActive = true;

                    // Created on behalf of a request user built from the application id alone; a
                    // null result counts as a rejected registration.
                    var created = await _userService.CreateAsync(appId, userCreate, RequestUserUtils.CreateRequestUser(appId));
                    if (created != null)
                    {
                        return Json(new
                                    {
                                        Success = true,
                                        Message = "Đăng ký thành công!",
                                        Description = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                                        UrlTo = portalSetting.UserLoginPageUrl,
                                        Title = "Tiếp tục"
                                    }
                                   );
                    }

                    error = "Thông tin đăng ký chưa chính xác!";
                }

                // Validation and creation failures go back to the registration page URL.
                var urlError = $"{portalSetting.UserRegisterUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";

                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");

                // Unlike the other actions, this one appends the exception message to the
                // user-facing error text in the redirect URL.
                var urlError = $"{portalSetting.UserRegisterUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Có lỗi xảy ra: " + ex.Message)}";
                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
        }

        /// <summary>
        /// Checks the new password pair, verifies the old password for the signed-in user, then
        /// changes it and points the client to the home page.
        /// </summary>
        [HttpPost]
        public override async Task<IActionResult> ChangePassword(UserChangePasswordViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                var error = "";
                // Only the new password and its confirmation are format-checked; OldPassword goes
                // to verification as posted, even if empty.
                if (string.IsNullOrEmpty(viewModel.Password))
                {
                    error = "Mật khẩu không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[\W_]).{6,}$"))
                {
                    error = "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt";
                }

                if (string.IsNullOrEmpty(viewModel.PasswordConfirm))
                {
                    error = "Mật khẩu xác nhận không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.PasswordConfirm, @"^(?=.*[\W_]).{6,}$"))
                {
                    error = "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt";
                }

                // Runs after both format checks, so a mismatch message replaces either earlier
                // message.
                if (viewModel.Password != viewModel.PasswordConfirm)
                {
                    error = "Mật khẩu xác nhận không trùng khớp!";
                }

                if (string.IsNullOrEmpty(error))
                {
                    // When GetUserId returns null, Guid.Empty is used for both the verification
                    // and the change.
                    var currentUserId = GetUserId() ?? Guid.Empty;
                    var checkSuccess = await _userService.VerifyPasswordAsync(appId, currentUserId, viewModel.OldPassword);
                    // Any status other than Success, whatever its cause, yields the same generic
                    // failure message.
                    if (checkSuccess.Status == VerifyPasswordStatusEnum.Success)
                    {
                        // The result of ChangePasswordAsync is not inspected; the success response
                        // is sent once the call returns without throwing.
                        await _userService.ChangePasswordAsync(appId, currentUserId, viewModel.Password, RequestUserUtils.CreateRequestUser(appId));
                        return Json(new
                                    {
                                        Success = true,
                                        Message = "Đổi mật khẩu mật khẩu thành công!",
                                        Description = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                                        UrlTo = portalSetting.HomePageUrl,
                                        Title = "Tiếp tục"
                                    }
                                   );
                    }

                    error = "Đổi mật khẩu thất bại";
                }

                var urlError =
                    $"{portalSetting.AccountChangePasswordUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";
                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                var urlError =
                    $"{portalSetting.AccountChangePasswordUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
        }

        /// <summary>
        /// Sets a new password for the user resolved by GetUserId without asking for the old one,
        /// after the same new-password checks as ChangePassword.
        /// </summary>
        [HttpPost]
        public override async Task<IActionResult> PasswordRecovery(UserPasswordRecoveryViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                var error = "";
                if (string.IsNullOrEmpty(viewModel.Password))
                {
                    error = "Mật khẩu không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.Password, @"^(?=.*[\W_]).{6,}$"))
                {
                    error = "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt";
                }

                if (string.IsNullOrEmpty(viewModel.PasswordConfirm))
                {
                    error = "Mật khẩu xác nhận không được để trống!";
                }
                else if (!Regex.IsMatch(viewModel.PasswordConfirm, @"^(?=.*[\W_]).{6,}$"))
                {
                    error = "Mật khẩu phải có ít nhất 6 ký tự, bao gồm ít nhất 1 ký tự đặc biệt";
                }

                if (viewModel.Password != viewModel.PasswordConfirm)
                {
                    error = "Mật khẩu xác nhận không trùng khớp!";
                }

                if (string.IsNullOrEmpty(error))
                {
                    // A null user id falls back to Guid.Empty, as in ChangePassword.
                    var currentUserId = GetUserId() ?? Guid.Empty;
                    returnUrl = Url.Content(portalSetting.UserLoginPageUrl);
                    await _userService.ChangePasswordAsync(appId, currentUserId, viewModel.Password, RequestUserUtils.CreateRequestUser(appId));
                    return Json(new
                                {
                                    Success = true,
                                    Message = "Thiết lập lại mật khẩu thành công!",
                                    Description = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                                    UrlTo = portalSetting.UserLoginPageUrl,
                                    Title = "Tiếp tục",
                                    UrlToCancel = portalSetting.HomePageUrl,
                                    TitleCancel = "Hủy bỏ"
                                }
                               );
                }

                // Validation failures return to the password recovery page URL.
                var urlError =
                    $"{portalSetting.UserPasswordRecoveryUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";
                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                var urlError =
                    $"{portalSetting.UserPasswordRecoveryUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
        }

        /// <summary>
        /// Looks up the account by email, asks the email service to send a recovery message, and on
        /// success returns a confirmation showing a partly masked address.
        /// </summary>
        [HttpPost]
        public override async Task<IActionResult> ForgotPassword(UserForgotPasswordViewModel viewModel, string returnUrl = null)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            try
            {
                var error = "";
                if (string.IsNullOrEmpty(viewModel.Email))
                {
                    error = "Email không được để trống!";
                }
                else if (!PortalHelper.IsValidEmail(viewModel.Email))
                {
                    error = "Vui lòng nhập đúng định dạng email: abc@xyz.com";
                }

                if (string.IsNullOrEmpty(error))
                {
                    // A null result means no account has this email, and the form is told so.
                    var res = await _userService.FindUserByEmailAsync(appId, viewModel.Email);
                    if (res != null)
                    {
                        // The recovery request on this path uses the 'vn' language code.
                        var forgotPassword = new ForgotPasswordModel
                                             {
                                                 Email = viewModel.Email,
                                                 Language = "vn",
                                             };

                        // A false return keeps the user on the form with a send-failure message
                        // naming the posted address.
                        var isSend = await _emailIdentity.SendRecoverPasswordEmail(appId, forgotPassword);
                        if (isSend)
                        {
                            var email = res.Email;
                            // If the stored address has no '@', IndexOf returns -1 and Substring
                            // throws, which the catch turns into the generic error.
                            var indexAt = email.IndexOf("@", StringComparison.Ordinal);
                            var domainEmail = email.Substring(indexAt);

                            var stars = "";
                            var length = email.Length - domainEmail.Length - 3;
                            if (length < 0)
                            {
                                length = 0;
                            }

                            for (var i = 0; i < length; i++)
                            {
                                stars += "*";
                            }

                            var emailAddress = email.Remove(1, length).Insert(1, stars);

                            return Json(new
                                        {
                                            Success = true,
                                            Message = "Hệ thống đã gửi email để đặt lại mật khẩu!",
                                            Description = "Đã gửi email đến địa chỉ " + emailAddress + " của bạn. Thực hiện theo các hướng dẫn trong email để thiết lập lại mật khẩu của bạn",
                                            UrlTo = portalSetting.UserLoginPageUrl,
                                            Title = "Xong"
                                        }
                                       );
                        }

                        error = "Không gửi thông tin được tới email " + viewModel.Email + ".";
                    }
                    else
                    {
                        error = "Email không tồn tại.";
                    }
                }


                // Failures, including an unknown email and a send failure, go back to the password
                // recovery page URL.
                var urlError = $"{portalSetting.UserPasswordRecoveryUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode(error)}";

                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                var urlError = $"{portalSetting.UserPasswordRecoveryUrl}?returnUrl={HttpUtility.UrlEncode(returnUrl)}&error={HttpUtility.UrlEncode("Lỗi không xác định")}";
                return Json(new
                            {
                                IsSucceed = false,
                                Url = urlError
                            }
                           );
            }
        }

        /// <summary>
        /// Mapped to the 'logout' route. Signs out, then redirects to the home page with
        /// logout=true appended by the same rules as the login continue URL ('/home' becomes
        /// '/home?logout=true').
        /// </summary>
        [Route("logout")]
        public override async Task<IActionResult> Logout()
        {
            var appId = GetApplicationId();
            // Unlike the post actions, nothing here is wrapped in a try block, so a failure
            // loading settings or signing out propagates.
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);


            await _signInManager.SignOutAsync();
            var url = portalSetting.HomePageUrl ?? "/";
            if (!string.IsNullOrEmpty(url))
            {
                if (!url.EndsWith("?"))
                {
                    url += "?";
                }

                url += "logout=true";
            }

            return Redirect(url);
        }
    }
}

// Stand-in for the maker's identity service (GALREVAN.Identity), which no registry serves: its models and
// interfaces with only the members the module calls, and InMemoryIdentity, which keeps the users in memory
// while the host runs, signs them in with the cookie scheme and writes the recovery mail to the log.
using System.Collections.Concurrent;
using System.Security.Claims;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.Identity.Models.UserModels.UserInfo;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace GALREVAN.Identity.Entities.Enums
{
    public enum UserTypeEnum
    {
        User,
        Student,
        Operator
    }
}

namespace GALREVAN.Identity.DB.Entities
{
    public class UserProfile;

    public class UserProfile2;
}

namespace GALREVAN.Identity.DB.Entities.Enums
{
    public enum GenderTypeEnum : byte
    {
        Male = 1
    }
}

namespace GALREVAN.Identity.Models.UserModels.UserInfo
{
    public class UserDetail
    {
        public byte Gender { get; set; }
    }
}

namespace GALREVAN.Identity.Models.UserModels
{
    public class UserCreateModel
    {
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Password { get; set; }
        public bool IsActive { get; set; }
        public UserTypeEnum TypeObj { get; set; }
        public UserProfile UserProfile { get; set; }
        public UserProfile2 UserProfile2 { get; set; }
        public UserDetail UserDetail { get; set; }
    }

    public class UserModel
    {
        public Guid Id { get; set; }
        public Guid AppId { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PasswordHash { get; set; }
    }

    public class ForgotPasswordModel
    {
        public string Email { get; set; }
        public string Language { get; set; }
    }
}

namespace GALREVAN.Identity.Common
{
    public record RequestUser(Guid AppId, Guid UserId);

    public static class RequestUserUtils
    {
        public static RequestUser CreateRequestUser(Guid appId, Guid userId = default) => new(appId, userId);
    }
}

namespace GALREVAN.Identity.Business.Services
{
    public interface IUserRepository;
}

namespace GALREVAN.Identity.Business.Services.Results
{
    public enum VerifyPasswordStatusEnum
    {
        Success,
        WrongPassword,
        UserNotFound
    }

    public record VerifyPasswordResult(VerifyPasswordStatusEnum Status);
}

namespace GALREVAN.Identity.Authentication
{
    public interface ISignInManager
    {
        Task SignOutAsync();
        Task<SignInResult> PasswordSignInAsync(Guid appId, string userName, string password);
        Task<ClaimsPrincipal> CreateUserPrincipalAsync(UserModel user);
    }
}

namespace GALREVAN.Identity.Business
{
    public interface IUserService
    {
        Task<UserModel> CreateAsync(Guid appId, UserCreateModel model, RequestUser requestUser);
        Task<VerifyPasswordResult> VerifyPasswordAsync(Guid appId, Guid userId, string password);
        Task ChangePasswordAsync(Guid appId, Guid userId, string password, RequestUser requestUser);
        Task<UserModel> FindUserByEmailAsync(Guid appId, string email);
    }

    public interface IIdentityEmail
    {
        Task<bool> SendRecoverPasswordEmail(Guid appId, ForgotPasswordModel model);
    }

    public class InMemoryIdentity(IHttpContextAccessor httpContextAccessor, ILogger<InMemoryIdentity> logger)
        : ISignInManager, IUserService, IIdentityEmail
    {
        public const string RecoveryPath = "/identity/recover";
        private readonly ConcurrentDictionary<Guid, UserModel> _users = new();
        private readonly ConcurrentDictionary<string, Guid> _recoveryTokens = new();
        private readonly PasswordHasher<UserModel> _hasher = new();

        /// <summary>The recovery mails sent, newest last: the addressee and the text.</summary>
        public ConcurrentQueue<(string To, string Body)> SentMails { get; } = new();

        private HttpContext HttpContext => httpContextAccessor.HttpContext;

        private IEnumerable<UserModel> Users(Guid appId) => _users.Values.Where(user => user.AppId == appId);

        public Task<UserModel> CreateAsync(Guid appId, UserCreateModel model, RequestUser requestUser)
        {
            lock (_users)
            {
                if (Users(appId).Any(user => string.Equals(user.UserName, model.UserName, StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(user.Email, model.Email, StringComparison.OrdinalIgnoreCase)))
                {
                    return Task.FromResult<UserModel>(null);
                }

                var created = new UserModel
                {
                    Id = Guid.NewGuid(), AppId = appId, UserName = model.UserName, Name = model.Name, Email = model.Email
                };
                created.PasswordHash = _hasher.HashPassword(created, model.Password);
                _users[created.Id] = created;
                return Task.FromResult(created);
            }
        }

        public Task<VerifyPasswordResult> VerifyPasswordAsync(Guid appId, Guid userId, string password) =>
            Task.FromResult(new VerifyPasswordResult(
                !_users.TryGetValue(userId, out var user) || user.AppId != appId ? VerifyPasswordStatusEnum.UserNotFound
                : IsPassword(user, password) ? VerifyPasswordStatusEnum.Success
                : VerifyPasswordStatusEnum.WrongPassword));

        public Task ChangePasswordAsync(Guid appId, Guid userId, string password, RequestUser requestUser)
        {
            if (!_users.TryGetValue(userId, out var user) || user.AppId != appId)
            {
                throw new NotFoundException("UserNotFound");
            }

            user.PasswordHash = _hasher.HashPassword(user, password);
            return Task.CompletedTask;
        }

        public Task<UserModel> FindUserByEmailAsync(Guid appId, string email) =>
            Task.FromResult(Users(appId).FirstOrDefault(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase)));

        public async Task<SignInResult> PasswordSignInAsync(Guid appId, string userName, string password)
        {
            var user = Users(appId).FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
            if (user == null || !IsPassword(user, password))
            {
                return SignInResult.Failed;
            }

            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, await CreateUserPrincipalAsync(user));
            return SignInResult.Success;
        }

        public Task SignOutAsync() => HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

        public Task<ClaimsPrincipal> CreateUserPrincipalAsync(UserModel user) =>
            Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity(
            [
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.UserName),
                new Claim(ClaimTypes.Email, user.Email)
            ], CookieAuthenticationDefaults.AuthenticationScheme)));

        public async Task<bool> SendRecoverPasswordEmail(Guid appId, ForgotPasswordModel model)
        {
            var user = await FindUserByEmailAsync(appId, model.Email);
            if (user == null)
            {
                return false;
            }

            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            _recoveryTokens[token] = user.Id;
            var request = HttpContext.Request;
            var body = $"Mở liên kết sau để thiết lập lại mật khẩu: {request.Scheme}://{request.Host}{RecoveryPath}?token={token}";
            SentMails.Enqueue((user.Email, body));
            logger.LogInformation("Mail to {Email}: {Body}", user.Email, body);
            return true;
        }

        /// <summary>Maps the recovery mail's link: it signs the user in and leads to the password-recovery page.</summary>
        public static void MapRecoveryLink(IEndpointRouteBuilder endpoints) =>
            endpoints.MapGet(RecoveryPath, async (string token, InMemoryIdentity identity, IPortalSettingService settings, TenantSettings tenant, HttpContext context) =>
            {
                if (token == null || !identity._recoveryTokens.TryRemove(token, out var userId))
                {
                    return Results.NotFound();
                }

                await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
                    await identity.CreateUserPrincipalAsync(identity._users[userId]));
                return Results.Redirect((await settings.GetPortalSetting(tenant.ApplicationId)).UserPasswordRecoveryUrl);
            });

        private bool IsPassword(UserModel user, string password) =>
            password != null && _hasher.VerifyHashedPassword(user, user.PasswordHash, password) != PasswordVerificationResult.Failed;
    }
}

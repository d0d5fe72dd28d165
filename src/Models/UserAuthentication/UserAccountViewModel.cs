/*
 * Holds what a view needs about the current account: whether someone is signed in, their id,
 * names, avatar and super-user flag.
 */
namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UserAccountViewModel
    {
        public bool IsSignedIn { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Fullname { get; set; }
        public string Avatar { get; set; }
        public bool IsSuperUser { get; set; }
    }
}

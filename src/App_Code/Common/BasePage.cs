using System.Web.UI;

namespace WACommon.Web
{
    /// <summary>The member a session is signed in as; anonymous when UserId is 0.</summary>
    public class SiteUser
    {
        public SiteUser(int userId, string displayName)
        {
            UserId = userId;
            DisplayName = displayName;
        }

        public int UserId { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsAuthenticated { get { return UserId > 0; } }
    }

    public class BasePage : Page
    {
        public const string SessionKey = "CurrentUser";

        public SiteUser CurrentUser
        {
            // Missing or wrongly typed session entries give a new member with id 0 instead of
            // null, so callers can test IsAuthenticated directly.
            get { return Session[SessionKey] as SiteUser ?? new SiteUser(0, string.Empty); }
        }
    }
}

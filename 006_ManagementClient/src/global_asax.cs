using System.Web;

namespace ASP
{
    /// <summary>
    /// The application class of the admin site, as the pages name it (they have no handlers of
    /// their own for application events).
    /// </summary>
    public class global_asax : HttpApplication
    {
    }
}

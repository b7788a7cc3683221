namespace ASP
{
	/// <summary>
	/// The application class that EnrollUser's ApplicationInstance names. The site has no
	/// Global.asax (its generated class would take this very name), so the class is only declared.
	/// </summary>
	public class global_asax : System.Web.HttpApplication
	{
	}
}

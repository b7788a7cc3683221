using System.Reflection;

namespace Dorvinor.vgoSSR.SSPRResources
{
    /// <summary>
    /// The product's name and version as shown to users. Texts written for any brand carry the
    /// token $PRODUCT where the product's name goes.
    /// </summary>
    public static class Branding
    {
        public const string ProductName = "Self Service Password Reset";

        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public static string Brand(string szText)
        {
            return szText == null ? null : szText.Replace("$PRODUCT", ProductName);
        }
    }
}

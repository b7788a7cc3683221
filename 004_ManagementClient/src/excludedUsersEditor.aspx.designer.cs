namespace ManagementClient
{
    public partial class excludedUsersEditor
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.WebControls.TextBox txtSearchFilter;
        protected System.Web.UI.WebControls.DropDownList lbTrustDomains;
        protected System.Web.UI.WebControls.Button btSearch;
        protected System.Web.UI.WebControls.ListBox lbACL;
        protected System.Web.UI.WebControls.CheckBox ckShowUsers;
        protected System.Web.UI.WebControls.Label labelMessage;
        protected System.Web.UI.HtmlControls.HtmlButton btOK;
        protected System.Web.UI.HtmlControls.HtmlButton btCancel;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
    }
}

/*
 * Lets an admin search groups, and optionally users, through the admin service and list them for
 * selection. On first load the page fills the domain drop-down and preselects the domain saved in
 * the registry. A search click or a change to the users checkbox rebuilds the result list. Each
 * rebuild first saves the current domain choice back to the same registry value.
 */
using System;
using System.Web.UI;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using ManagementClient.AdminSvc;
using SSPRHelper;
using Microsoft.Win32;

namespace ManagementClient
{
    public partial class excludedUsersEditor : System.Web.UI.Page
    {
        private const String KeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Dorvinor\\SSPR\\SSPRService";

        protected void Page_Load(object sender, EventArgs e)
        {
            // Setup runs only on the first request, so postbacks keep the user's current choices
            // instead of re-running the setup.
            if (!IsPostBack)
            {
                Initialize();
            }
        }

        private void InitializeTrustedDomainsDropDownList()
        {
            List<string> domains = BaseDomainObjectEnumerator.GetAllTrustedDomains();
            foreach (string domain in domains)
            {
                lbTrustDomains.Items.Add(domain);
            }

            //Initialize With Registry Value If Any
            string machineDomain = BaseDomainObjectEnumerator.GetMachineDomain();
            // The machine domain is returned when the DisplayDomain value is absent; if the key
            // itself is missing the result is null, nothing matches below, and the drop-down keeps
            // its default selection.
            String registeredDisplayDomain = (String)Registry.GetValue(KeyName, "DisplayDomain", machineDomain);
            // The loop does not stop at the first match, so if two entries share the saved text,
            // the last one is selected.
            for (int i = 0; i < lbTrustDomains.Items.Count; i++)
            {
                if (lbTrustDomains.Items[i].Text == registeredDisplayDomain)
                {
                    lbTrustDomains.SelectedIndex = i;
                }
            }
        }

        void Initialize()
        {
            btSearch.Text = GuiHelper.GetString("Admin.Settings~ButtonSearch");
            ckShowUsers.Text = GuiHelper.GetString("Admin.Settings~ShowUsers");
            GuiHelper.AnimateButton(btOK);
            GuiHelper.AnimateButton(btCancel);

            InitializeTrustedDomainsDropDownList();            
        }

        protected void btSearch_Click(object sender, EventArgs e)
        {
            PopulateAvailableGroupsAndUsers();
        }

        protected void ckShowUsers_OnCheckedChanged(object sender, EventArgs e)
        {
            PopulateAvailableGroupsAndUsers();
        }

        private void PopulateAvailableGroupsAndUsers()
        {
            // The selected domain is only stored here; the request built below carries just the
            // filter text.
            Registry.SetValue(KeyName, "DisplayDomain", lbTrustDomains.SelectedValue);
            // Clearing before the call means a failed search leaves an empty list rather than
            // stale results.
            lbACL.Items.Clear();

            try
            {
                AclInfoRequest aclInfoRequest = new AclInfoRequest();
                AclSearchForAllDomain asrForAllDomain = new AclSearchForAllDomain();
                asrForAllDomain.Filter = txtSearchFilter.Text.ToString();

                aclInfoRequest.Item = asrForAllDomain;
                AdminSvc.Administration svcAdmin = new AdminSvc.Administration();

                RequestResult rr = svcAdmin.ExecuteRequest(aclInfoRequest);
                if (rr.Succeeded)
                {
                    // A reply whose Item is not an SSPRAcl array throws here and is reported by
                    // the catch below.
                    SSPRAcl[] results = (SSPRAcl[])rr.Item;

                    foreach (SSPRAcl aclInfo in results)
                    {
                        if (aclInfo.SecurityType == SecurityType.Group)
                        {
                            // The value encodes type, domain and name, e.g. domain CORP and
                            // description Admins give "G:CORP\Admins", while only "Admins" is
                            // shown.
                            lbACL.Items.Add(new System.Web.UI.WebControls.ListItem(aclInfo.Description, "G:" + aclInfo.Domain + "\\" + aclInfo.Description));
                        }
                    }

                    // A second pass over the results puts every user after all groups.
                    if (ckShowUsers.Checked)
                    {
                        foreach (SSPRAcl aclInfo in results)
                        {
                            if (aclInfo.SecurityType == SecurityType.User)
                            {
                                lbACL.Items.Add(new System.Web.UI.WebControls.ListItem(aclInfo.Description, "U:" + aclInfo.Domain + "\\" + aclInfo.Description));
                            }
                        }
                    }
                }
                else
                {
                    GuiHelper.ShowErrorMessage(rr.ErrorMessage, labelMessage);
                }
            }
            catch (Exception exp)
            {
                // Any exception from the service call or the cast ends up as text in the message
                // label.
                GuiHelper.ShowErrorMessage(exp.Message, labelMessage);
            }
        }
    }
}

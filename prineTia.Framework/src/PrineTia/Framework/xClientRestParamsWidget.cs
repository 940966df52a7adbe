/*
 * The REST connector's panel (ClientRest): the service settings the REST translators read from
 * their module parameters, where Accept puts them.
 */
namespace prineTia.Framework
{
    public class xClientRestParamsWidget : xParamsPanel
    {
        public xClientRestParamsWidget() : base("Connector")
        {
            AddText("Base URL", "base_url");
            AddText("User Agent", "user_agent");
            AddText("Authentication", "authentication");
            AddText("User Name", "auth_username");
            AddText("Password", "auth_password").UseSystemPasswordChar = true;
        }
    }
}

/*
 * Holds a user's credentials; assigning Password clears the internal reset flag that
 * RecoverPassword sets before re-attaching.
 */
namespace LibIpConnector.Model
{
    public class IpConnectorUser
    {
        private string _password;
        public string UserUID { get; set; }
        public string Username { get; set; }

        public string Password { get {
                return _password;
            }
            set {
                _password = value;
                ShouldResetPassword = false;
            }
        }
        internal bool ShouldResetPassword{get;set;}
    }
}

/*
 * Credentials wraps one username and password pair under a credentials property.
 */
namespace PelveRa.Data
{
    public class LoginData
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class Credentials
    {
        public LoginData credentials { get; set; }
    }
}

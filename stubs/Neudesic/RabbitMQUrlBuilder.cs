// Stands in for the outside Neudesic library, which no registry serves: only what Pulse.IO calls.
namespace Neudesic.Data
{
    using System;
    using System.Web;

    public enum XHaPolicy
    {
        None,
        All
    }

    /// <summary>
    /// Reads a broker URL of the form amqp://user:password@host/?x-ha-policy=all. A string that is
    /// no absolute URL throws UriFormatException.
    /// </summary>
    public class RabbitMQUrlBuilder
    {
        public RabbitMQUrlBuilder(string url)
        {
            var uri = new Uri(url, UriKind.Absolute);
            this.Host = uri.Host;

            var userInfo = uri.UserInfo.Split(new[] { ':' }, 2);
            this.Username = Uri.UnescapeDataString(userInfo[0]);
            this.Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : string.Empty;

            var policy = HttpUtility.ParseQueryString(uri.Query)["x-ha-policy"];
            this.XHaPolicy = string.Equals(policy, "all", StringComparison.OrdinalIgnoreCase) ? XHaPolicy.All : XHaPolicy.None;
        }

        public string Host { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public XHaPolicy XHaPolicy { get; private set; }
    }
}

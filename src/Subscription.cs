/*
 * Holds a filter string fixed at construction, settable only through the constructor.
 */
namespace Pulse.IO
{
    public class Subscription
    {
        public Subscription(string filter)
        {
            this.Filter = filter;
        }

        public string Filter { get; private set; }
    }
}

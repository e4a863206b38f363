/*
 * Contract for a topic queue: a Connect and Disconnect lifecycle, handlers subscribed by filter
 * that receive message strings, and a Publish that returns a Task for the send.
 */
namespace Pulse.IO
{
    using System.Threading.Tasks;
    using System;

    public interface IQueue
    {
        void Connect();
        void Disconnect();

        void Unsubscribe(string filter, Action<string> handler);
        void Subscribe(string filter, Action<string> handler);

        Task Publish(string to, string message);

        event EventHandler Connected;
        event EventHandler Disconnected;

        bool IsConnected { get; }
    }
}

// Stand-in for MAUI's MessagingCenter, which MAUI 10 keeps internal: a message sent is delivered to
// each subscriber of that message and sender type, and of that source when one was given, until it
// unsubscribes.
namespace Microsoft.Maui.Controls
{
    public static class MessagingCenter
    {
        record Subscription(object Subscriber, string Message, Type SenderType, Type ArgsType, object Source, Delegate Callback);

        /// <summary>
        /// Keeps each subscriber alive until it unsubscribes, unlike MAUI, which holds subscribers
        /// by weak reference.
        /// </summary>
        static readonly List<Subscription> subscriptions = new();

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            subscriptions.Add(new Subscription(subscriber, message, typeof(TSender), null, source, callback));
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            subscriptions.Add(new Subscription(subscriber, message, typeof(TSender), typeof(TArgs), source, callback));
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.SenderType == typeof(TSender) && s.ArgsType == null);
        }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
        {
            subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.SenderType == typeof(TSender) && s.ArgsType == typeof(TArgs));
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            foreach (var s in subscriptions.ToList())
            {
                if (s.Message == message && s.SenderType == typeof(TSender) && s.ArgsType == null && (s.Source == null || s.Source == sender))
                {
                    ((Action<TSender>)s.Callback)(sender);
                }
            }
        }
    }
}

/*
 * Builds the client binding and the channel layer that sits above its binary encoding and TCP
 * transport. Create stacks FaultReplyBindingElement over the encoder and transport. That element
 * builds a FaultReplyChannelFactory, which wraps each inner duplex session channel in a
 * FaultReplyChannel. On send, the channel records each outgoing request's message id and action.
 * On receive, it removes the matching record and rebuilds faults with a qualified code and the
 * request's reply action. The record list is per channel and is locked because sends and receives
 * can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace uFdiDtm.Interfaces
{
    /// <summary>
    /// The binding a client of uFdiDtm.Server uses: net.tcp, binary, no security, as the server's NetTcpBinding.
    /// Under Mono the server writes a fault's code unqualified ("Sender"), which Mono's client cannot read,
    /// and the client does not hand a fault to the call that waits for it. The client's channel therefore
    /// qualifies the fault code and gives the fault the reply action of the request it answers.
    /// </summary>
    public static class ClientBinding
    {
        /// <summary>
        /// Used both to find the fault's Value elements and as the namespace bound to the prefix
        /// fc.
        /// </summary>
        private const string Soap12Namespace = "http://www.w3.org/2003/05/soap-envelope";

        public static Binding Create()
        {
            // Each call returns a new binding. The reader quotas and MaxReceivedMessageSize are
            // raised to int.MaxValue so large arrays, strings and messages are not rejected by the
            // default limits.
            var encoding = new BinaryMessageEncodingBindingElement();
            encoding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            encoding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            // Binding elements run from first to last with the transport last, so the fault layer
            // sees every message above the encoder.
            return new CustomBinding(new FaultReplyBindingElement(), encoding, new TcpTransportBindingElement { MaxReceivedMessageSize = int.MaxValue })
            {
                // With no receive timeout, the duplex session is not dropped while it waits idle
                // for the server. The send timeout bounds each call, including the wait for its
                // reply.
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(10)
            };
        }

        private class FaultReplyBindingElement : BindingElement
        {
            /// <summary>
            /// The element holds no state, so a new instance is a full clone.
            /// </summary>
            public override BindingElement Clone() => new FaultReplyBindingElement();

            public override T GetProperty<T>(BindingContext context) => context.GetInnerProperty<T>();

            /// <summary>
            /// This refuses every channel shape except the duplex session channel, and only when
            /// the inner elements can build it too.
            /// </summary>
            public override bool CanBuildChannelFactory<TChannel>(BindingContext context) =>
                typeof(TChannel) == typeof(IDuplexSessionChannel) && context.CanBuildInnerChannelFactory<TChannel>();

            /// <summary>
            /// The cast holds because CanBuildChannelFactory allows only IDuplexSessionChannel as
            /// TChannel.
            /// </summary>
            public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) =>
                (IChannelFactory<TChannel>)new FaultReplyChannelFactory(context.BuildInnerChannelFactory<IDuplexSessionChannel>());
        }

        private class FaultReplyChannelFactory : ChannelFactoryBase<IDuplexSessionChannel>
        {
            private readonly IChannelFactory<IDuplexSessionChannel> _Inner;

            public FaultReplyChannelFactory(IChannelFactory<IDuplexSessionChannel> inner)
            {
                _Inner = inner;
            }

            /// <summary>
            /// Each channel gets its own wrapper and so its own pending-request list.
            /// </summary>
            protected override IDuplexSessionChannel OnCreateChannel(EndpointAddress address, Uri via) =>
                new FaultReplyChannel(this, _Inner.CreateChannel(address, via));

            protected override void OnOpen(TimeSpan timeout) => _Inner.Open(timeout);

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => _Inner.BeginOpen(timeout, callback, state);

            protected override void OnEndOpen(IAsyncResult result) => _Inner.EndOpen(result);

            protected override void OnClose(TimeSpan timeout)
            {
                // Closing the base first closes the channels this factory created, before the
                // inner factory they depend on is closed.
                base.OnClose(timeout);
                _Inner.Close(timeout);
            }

            public override T GetProperty<T>() => _Inner.GetProperty<T>();
        }

        private class FaultReplyChannel : ChannelBase, IDuplexSessionChannel
        {
            private readonly IDuplexSessionChannel _Inner;
            /// <summary>
            /// Holds message id and action pairs in send order. It is a list and not a dictionary
            /// because the fault fallback in AsReply needs the oldest entry.
            /// </summary>
            private readonly List<KeyValuePair<UniqueId, string>> _PendingRequests = new List<KeyValuePair<UniqueId, string>>();

            public FaultReplyChannel(ChannelManagerBase manager, IDuplexSessionChannel inner) : base(manager)
            {
                _Inner = inner;
            }

            public IDuplexSession Session => _Inner.Session;
            public EndpointAddress LocalAddress => _Inner.LocalAddress;
            public EndpointAddress RemoteAddress => _Inner.RemoteAddress;
            public Uri Via => _Inner.Via;

            public override T GetProperty<T>() => _Inner.GetProperty<T>();

            #region Send

            private Message Remember(Message message)
            {
                // Only requests that await a reply are recorded. Messages without a MessageId are
                // one-way, and messages with RelatesTo are replies this client sends.
                if (message.Headers.MessageId != null && message.Headers.RelatesTo == null)
                {
                    lock (_PendingRequests)
                    {
                        _PendingRequests.Add(new KeyValuePair<UniqueId, string>(message.Headers.MessageId, message.Headers.Action));
                    }
                }
                // The message is returned unchanged so each Send overload can wrap its argument in
                // this call.
                return message;
            }

            public void Send(Message message) => _Inner.Send(Remember(message));
            public void Send(Message message, TimeSpan timeout) => _Inner.Send(Remember(message), timeout);
            public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) => _Inner.BeginSend(Remember(message), callback, state);
            public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) => _Inner.BeginSend(Remember(message), timeout, callback, state);
            public void EndSend(IAsyncResult result) => _Inner.EndSend(result);

            #endregion

            #region Receive

            /// <summary>
            /// Returns the message, or the fault as the reply of the request it answers: the one it relates to,
            /// else the oldest one waiting, as Mono's client hands replies to its waiting calls in order.
            /// </summary>
            private Message AsReply(Message message)
            {
                // A null message (nothing received) and a plain message with no RelatesTo, such as
                // a server callback, pass through untouched.
                if (message == null || (!message.IsFault && message.Headers.RelatesTo == null))
                {
                    return message;
                }

                string requestAction = null;
                lock (_PendingRequests)
                {
                    int index = _PendingRequests.FindIndex(request => request.Key == message.Headers.RelatesTo);
                    // A fault without a matching RelatesTo is paired with the oldest waiting
                    // request. For example, with requests A then B pending, such a fault answers A
                    // and only B remains.
                    if (index < 0 && message.IsFault && _PendingRequests.Count > 0)
                    {
                        index = 0;
                    }
                    // Matched normal replies are removed too, so the list holds only unanswered
                    // requests.
                    if (index >= 0)
                    {
                        requestAction = _PendingRequests[index].Value;
                        _PendingRequests.RemoveAt(index);
                    }
                }

                if (!message.IsFault)
                {
                    return message;
                }

                var fault = new XmlDocument();
                // Reading the body consumes the message, so a new fault message has to be built
                // below.
                fault.Load(message.GetReaderAtBodyContents());
                foreach (XmlElement value in fault.GetElementsByTagName("Value", Soap12Namespace))
                {
                    // An unqualified code such as "Sender" becomes "fc:Sender", with fc declared
                    // on that element. A code such as "s:Sender" already has a prefix and is left
                    // as it is.
                    if (!value.InnerText.Contains(":"))
                    {
                        value.SetAttribute("xmlns:fc", Soap12Namespace);
                        value.InnerText = "fc:" + value.InnerText.Trim();
                    }
                }

                var qualified = Message.CreateMessage(message.Version, null, new XmlNodeReader(fault.DocumentElement));
                // The fault element is wrapped in a message to create the MessageFault;
                // int.MaxValue is the buffer size allowed for reading it.
                var reply = Message.CreateMessage(message.Version, MessageFault.CreateFault(qualified, int.MaxValue), null);
                reply.Headers.CopyHeadersFrom(message);
                // For example, a fault for a request with action ".../Read" gets
                // ".../ReadResponse". If no request was pending, the fault keeps its own action.
                reply.Headers.Action = requestAction == null ? message.Headers.Action : requestAction + "Response";
                return reply;
            }

            public Message Receive() => AsReply(_Inner.Receive());
            public Message Receive(TimeSpan timeout) => AsReply(_Inner.Receive(timeout));
            /// <summary>
            /// The Begin methods only start the receive; the message is rewritten in the matching
            /// End method.
            /// </summary>
            public IAsyncResult BeginReceive(AsyncCallback callback, object state) => _Inner.BeginReceive(callback, state);
            public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) => _Inner.BeginReceive(timeout, callback, state);
            public Message EndReceive(IAsyncResult result) => AsReply(_Inner.EndReceive(result));

            public bool TryReceive(TimeSpan timeout, out Message message)
            {
                bool received = _Inner.TryReceive(timeout, out message);
                // AsReply returns null for null, so a receive that timed out still yields no
                // message, and the flag stays as the inner channel set it.
                message = AsReply(message);
                return received;
            }

            public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state) => _Inner.BeginTryReceive(timeout, callback, state);

            public bool EndTryReceive(IAsyncResult result, out Message message)
            {
                bool received = _Inner.EndTryReceive(result, out message);
                message = AsReply(message);
                return received;
            }

            /// <summary>
            /// Waiting does not take a message from the channel, so there is nothing to rewrite
            /// here.
            /// </summary>
            public bool WaitForMessage(TimeSpan timeout) => _Inner.WaitForMessage(timeout);
            public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) => _Inner.BeginWaitForMessage(timeout, callback, state);
            public bool EndWaitForMessage(IAsyncResult result) => _Inner.EndWaitForMessage(result);

            #endregion

            #region Open and close

            /// <summary>
            /// The channel's lifecycle is forwarded to the inner channel, which owns the session
            /// and transport.
            /// </summary>
            protected override void OnAbort() => _Inner.Abort();
            protected override void OnOpen(TimeSpan timeout) => _Inner.Open(timeout);
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => _Inner.BeginOpen(timeout, callback, state);
            protected override void OnEndOpen(IAsyncResult result) => _Inner.EndOpen(result);
            protected override void OnClose(TimeSpan timeout) => _Inner.Close(timeout);
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => _Inner.BeginClose(timeout, callback, state);
            protected override void OnEndClose(IAsyncResult result) => _Inner.EndClose(result);

            #endregion
        }
    }
}

/*
 * Wraps a lazily created WCF channel for a contract type. ClientList builds a Connection that
 * holds the type, the endpoint configuration name and an optional user name and password, with no
 * channel or factory yet. The first read of Connection.Channel builds a ChannelFactory<T> through
 * reflection, sets its user-name credentials and asks it for a channel, all under a per-Connection
 * lock; later reads return the stored channel. Setting Channel aborts and clears a channel or
 * factory that is not Opened, so the next read rebuilds it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Trade.Client
{
    public sealed class ClientList
    {
        public Connection _connection;
        private Type _type;
        private String _clientConfig;
        private string _userName;
        private string _password;
        public ClientList(Type clientContractType, String clientConfig)
        {
            _clientConfig = clientConfig;
            _type = clientContractType;
            
            // Passing a null channel and factory defers their creation to the first Channel read.
            _connection = new Connection(_type, null, _clientConfig,null);
        }

        public ClientList(Type clientContractType, String clientConfig, string userName, string password)
        {
            _clientConfig = clientConfig;
            _type = clientContractType;
            _userName = userName;
            _password = password;
            _connection = new Connection(_type, null, _clientConfig, null, userName, password);
        }

        public class Connection
        {
            private IChannel _channel = null;
            private String _clientConfig;
            private ChannelFactory _factory;
            public Type _type;

            private string _userName;
            private string _password;

            /// <summary>
            /// Serializes creation and reset of _channel and _factory.
            /// </summary>
            private object _channelLock = new object();

            public Connection(Type type, IChannel channel, String clientConfig, ChannelFactory factory)
            {
                _type = type;
                _channel = channel;
                _clientConfig = clientConfig;
                _factory = factory;
            }

            public Connection(Type type, IChannel channel, String clientConfig, ChannelFactory factory,string userName,string password)
            {
                _type = type;
                _channel = channel;
                _clientConfig = clientConfig;
                _factory = factory;
                _userName = userName;
                _password = password;
            }

            /// <summary>
            /// Closes a generic definition over one type argument and calls the constructor that
            /// matches args; for example, typeof(ChannelFactory&lt;&gt;) with a contract type T
            /// gives a ChannelFactory&lt;T&gt;.
            /// </summary>
            public static object CreateGeneric(Type generic, Type innerType, params object[] args)
            {
                Type specificType = generic.MakeGenericType(innerType);
                return Activator.CreateInstance(specificType, args);
            }

            public static object createChannelFactory(Type theType, String clientConfiguration,string userName, string password)
            {
                // The single string argument selects the ChannelFactory<T> constructor that takes
                // an endpoint configuration name.
                ChannelFactory newCh = (ChannelFactory)CreateGeneric
                (
                    typeof(ChannelFactory<>)
                    , theType
                    , new object[] { clientConfiguration }
                );
                // Set on every factory; on the path without credentials, both values are null.
                newCh.Credentials.UserName.UserName = userName;
                newCh.Credentials.UserName.Password = password;
                return newCh;

            }

            

            /// <summary>
            /// Read by the Channel getter when it builds the factory, so a change matters only
            /// before a factory exists.
            /// </summary>
            public String ClientConfig
            {
                get
                {
                    return _clientConfig;
                }
                set
                {
                    _clientConfig = value;
                }
            }

            /// <summary>
            /// CreateChannel is defined on the generic ChannelFactory&lt;T&gt;, not on the
            /// non-generic base, so it is invoked by name through reflection and the returned proxy
            /// is cast to IChannel. A null factory yields null instead of an exception.
            /// </summary>
            public static IChannel createChannel(object channelFactory)
            {

                if (channelFactory == null) return null;
                return (IChannel)channelFactory.GetType().InvokeMember(
                                                   "CreateChannel",
                                                   System.Reflection.BindingFlags.Public
                                                   | System.Reflection.BindingFlags.InvokeMethod
                                                   | System.Reflection.BindingFlags.Instance,
                                                   null,
                                                   channelFactory,
                                                   null);

            }
            public IChannel Channel
            {
                get
                {
                    // Reading the field once lets the common path return without taking the lock.
                    IChannel c = _channel;
                    if (c == null)
                    {
                        lock (_channelLock)
                        {
                            // Rechecking under the lock means concurrent first readers create at
                            // most one factory and one channel.
                            if(_factory == null)
                            {
                                _factory = (ChannelFactory)createChannelFactory(_type,ClientConfig,_userName,_password);
                            }
                            
                            if (_channel == null)
                            {
                                _channel = createChannel(_factory);
                            }
                            return _channel;
                        }
                    }

                    return c;
                }
                set
                {
                    lock (_channelLock)
                    {
                        if (_channel != null)
                        {
                            // An Opened channel is left in place; any other state, such as
                            // Created, Faulted or Closed, is aborted and cleared so that the next
                            // get creates a new one.
                            if (_channel.State != CommunicationState.Opened)
                            {
                                _channel.Abort();
                                _channel = null;
                            }
                        }

                        // The factory follows the same rule; a factory that stays Opened is reused
                        // by the next get to make the channel.
                        if (_factory != null)
                        {
                            if (_factory.State != CommunicationState.Opened)
                            {
                                _factory.Abort();
                                _factory = null;

                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Assigning a factory before the first Channel read makes the getter use it instead of
            /// building one from ClientConfig.
            /// </summary>
            public ChannelFactory Factory
            {
                get
                {
                    return _factory;

                }
                set
                {
                    _factory = value;

                }
            }

        }
    }
}

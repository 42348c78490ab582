/*
 * Shares one ClientList per service contract type across all Client instances, keyed by the type's
 * full name in a static dictionary guarded by a lock. Each constructor looks the key up and, on a
 * miss, builds a ClientList from its own config (and credentials) and stores it, so the first
 * Client for a type decides those settings. Channel forwards to the cached Connection, and
 * ClearCache drops the whole dictionary so that later Clients build fresh entries.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;

namespace Trade.Client
{
    public class Client
    {
        public ClientList connection;

        
        private String _clientConfig;
        private Type _type;
        /// <summary>
        /// Created lazily by the constructors; null again after ClearCache.
        /// </summary>
        static Dictionary<String, ClientList> connectionDictionary;
        // Guards connectionDictionary, which Clients built on other threads and ClearCache share.
        static readonly object connectionDictionaryLock = new object();
        public Client(Type clientContractType, String clientConfig)
        {
            _type = clientContractType;
            _clientConfig = clientConfig;
            lock (connectionDictionaryLock)
            {
                if (connectionDictionary == null)
                {
                    connectionDictionary = new Dictionary<string, ClientList>();
                }

                try
                {
                    // A missing key throws, and the catch below handles that as a cache miss.
                    connection = connectionDictionary[_type.FullName];
               
                }
                catch
                {
                    connection = new ClientList(clientContractType, clientConfig);
                    connectionDictionary.Add(_type.FullName, connection);
                }
            }
        }

        public Client(Type clientContractType, String clientConfig, string userName, string password)
        {
            _type = clientContractType;
            _clientConfig = clientConfig;
            lock (connectionDictionaryLock)
            {
                if (connectionDictionary == null)
                {
                    connectionDictionary = new Dictionary<string, ClientList>();
                }

                try
                {
                    connection = connectionDictionary[_type.FullName];
                }
                catch
                {
                    // The credentials apply only when this call creates the entry; an existing
                    // entry for the type is returned unchanged.
                    connection = new ClientList(clientContractType, clientConfig, userName, password);
                    connectionDictionary.Add(_type.FullName, connection);
                }
            }
        }

        public IChannel Channel
        {
            get
            {
                return connection._connection.Channel;

            }
            set
            {
                // Assigning any value runs the Connection's reset logic.
                connection._connection.Channel = value;
            }
        }

        public static void ClearCache()
        {
            lock (connectionDictionaryLock)
            {
                // Clients already built keep their ClientList; only later constructors see an
                // empty cache.
                connectionDictionary = null;
            }
        }
    }
}

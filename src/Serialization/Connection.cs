using System;
using System.Collections.Generic;

namespace ViperEngine.Serialization
{
    /// <summary>
    /// Holds fixed references to both sockets. The id starts as a fresh Guid for each instance, and
    /// SetId can replace it.
    /// </summary>
    public class Connection : GraphElement
    {
        private readonly Socket _sourceSocket;
        private readonly Socket _destinationSocket;

        private Guid _id = Guid.NewGuid();

        /// <summary>
        /// Connect source socket to destination socket
        /// </summary>
        /// <param name="source">helper socket to specify data source range</param>
        /// <param name="destination">helper socket to specify data destination range</param>
        public Connection(Socket source, Socket destination)
        {
            _sourceSocket = source;
            _destinationSocket = destination;
        }

        /// <summary>
        /// Copies the entries into a new dictionary, so later key changes stay separate but stored
        /// values are shared. Sockets and id are not taken.
        /// </summary>
        public void TakePropertiesFrom(Connection c)
        {
            Properties = new Dictionary<string, object>(c.Properties);
        }

        public Guid GetId()
        {
            return _id;
        }

        public void SetId(Guid id)
        {
            _id = id;
        }


        public Socket GetSourceSocket()
        {
            return _sourceSocket;
        }


        public Socket GetDestinationSocket()
        {
            return _destinationSocket;
        }
    }
}

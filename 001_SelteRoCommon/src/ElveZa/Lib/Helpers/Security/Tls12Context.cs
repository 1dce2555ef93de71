using System;
using System.Net;

namespace ElveZa.Lib.Helpers.Security
{
    /// <summary>
    /// Lets outgoing requests use TLS 1.2 until disposed, then restores the protocols in force.
    /// </summary>
    public sealed class Tls12Context : IDisposable
    {
        private readonly SecurityProtocolType previous;

        public Tls12Context()
        {
            previous = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol = previous | SecurityProtocolType.Tls12;
        }

        public void Dispose() => ServicePointManager.SecurityProtocol = previous;
    }
}

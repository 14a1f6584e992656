using System;

namespace RalsaVia.Abstraction
{
    /// <summary>
    /// Connection of Obnevio License Server
    /// </summary>
    public class LFDSConnectionInfo
    {
        public string Server { get; private set; }
        public string Database { get; private set; }
        public bool UseSSL { get; private set; }

        /// <summary>
        /// Constructor that include pre-process of string sanitation
        /// </summary>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="useSSL"></param>
		public LFDSConnectionInfo(string server, string database, bool useSSL = true)
		{
            // The server is normalized once here. Database is stored exactly as passed.
            Server = PreProcessServerString(server);
            Database = database;
            UseSSL = useSSL;
		}

        /// <summary>
        /// Some user may enter URL by mistake instead of host
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        private string PreProcessServerString(string server)
        {
			// Removing https for https server calls
			if (string.IsNullOrEmpty(server))
			{
				// Null or empty input is returned unchanged.
				return server;
			}
			if (server.StartsWith("https://"))
			{
				server = server.Substring("https://".Length);
			}

            // Removing http
            if (server.StartsWith("http://"))
            {
                server = server.Substring("http://".Length);
            }

            // Removing LFDS auth path
            if (server.EndsWith("/LFDS"))
			{
				// Only an exact trailing "/LFDS" is removed. "host/LFDS/" is left as it is.
				server = server.Substring(0, server.Length - "/LFDS".Length);
			}
			return server;
        }
    }
}

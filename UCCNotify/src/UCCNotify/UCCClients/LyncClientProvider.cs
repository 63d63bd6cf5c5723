using System;
using Microsoft.Lync.Model;

namespace UCCNotify.UCCClients
{
    /// <summary>
    /// Hands out the running client between Start and Stop; outside that it gives null.
    /// </summary>
    public class LyncClientProvider
    {
        private bool Started = false;

        public void Start()
        {
            Started = true;
        }

        /// <summary>
        /// Errors of the client lookup, such as no client running, reach the caller.
        /// </summary>
        public LyncClient GetLyncClient()
        {
            Global.Log.TraceIn();
            LyncClient client = Started ? LyncClient.GetClient() : null;
            Global.Log.TraceOut();
            return client;
        }

        public void Stop()
        {
            Started = false;
        }
    }
}

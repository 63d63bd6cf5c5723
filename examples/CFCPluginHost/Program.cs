using System;
using Intel.CFC.Plugin;

namespace CFCPluginHost
{
    // A tiny plug-in: it greets the hub when the host starts it.
    class HelloPlugin : CFCPluginInjector
    {
        public override void Start()
        {
            Fire_OnToastMessage(new ToastArgs { ToastMessage = "Hello from the plug-in", DelayInSeconds = 5 });
            Fire_OnInjectUIEvent(new InjectUIEventArgs(Guid.NewGuid(), "button pressed"));
        }

        public override void Stop()
        {
            Console.WriteLine("plug-in stopped");
        }
    }

    // Plays the host: subscribes, starts and stops the plug-in and prints what arrived.
    class Program
    {
        static void Main()
        {
            var plugin = new HelloPlugin();
            plugin.OnToastMessage += (s, e) => Console.WriteLine("toast: {0} ({1} s)", e.ToastMessage, e.DelayInSeconds);
            plugin.OnInjectUIEvent += (s, e) => Console.WriteLine("UI event {0}: {1}", e.ElementId, e.EventData);
            plugin.Start();
            plugin.Stop();
        }
    }
}

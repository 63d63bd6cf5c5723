/*
 * Checks, through a test subclass, that Start and Stop called through the CFCPluginInjector type
 * reach the overrides, and that the toast and UI-event firing methods reach every subscribed
 * handler in subscription order. The subclass records its Start and Stop calls in Calls and
 * exposes the protected firing methods as Toast and Inject, so each test can raise the events
 * directly.
 */
using System;
using System.Collections.Generic;
using Intel.CFC.Plugin;
using Xunit;

namespace IXVEVO.Tests
{
    public class CFCPluginInjectorTests
    {
        class Plugin : CFCPluginInjector
        {
            public List<string> Calls = new List<string>();
            public override void Start() { Calls.Add("Start"); }
            public override void Stop() { Calls.Add("Stop"); }
            public void Toast(ToastArgs e) { Fire_OnToastMessage(e); }
            public void Inject(InjectUIEventArgs e) { Fire_OnInjectUIEvent(e); }
        }

        [Fact]
        public void HostStartsAndStopsThePlugin()
        {
            // Typed as the base class so Start and Stop go through the overrides; the cast below
            // only reads the record.
            CFCPluginInjector plugin = new Plugin();
            plugin.Start();
            plugin.Stop();
            Assert.Equal(new[] { "Start", "Stop" }, ((Plugin)plugin).Calls);
        }

        [Fact]
        public void ToastReachesEveryHandlerInSubscriptionOrder()
        {
            var plugin = new Plugin();
            var seen = new List<string>();
            var toast = new ToastArgs { ToastMessage = "hi", DelayInSeconds = 3 };
            // Assert.Same checks that the handler gets the plugin itself as sender and the very
            // args object that was fired.
            plugin.OnToastMessage += (s, e) => { Assert.Same(plugin, s); Assert.Same(toast, e); seen.Add("first"); };
            plugin.OnToastMessage += (s, e) => seen.Add("second");
            plugin.Toast(toast);
            Assert.Equal(new[] { "first", "second" }, seen);
        }

        [Fact]
        public void UIEventReachesEveryHandlerInSubscriptionOrder()
        {
            var plugin = new Plugin();
            var seen = new List<string>();
            var id = Guid.NewGuid();
            // The first handler folds the id and the data into one string, so the assertion checks
            // that both reached it.
            plugin.OnInjectUIEvent += (s, e) => seen.Add("first " + e.ElementId + " " + e.EventData);
            plugin.OnInjectUIEvent += (s, e) => seen.Add("second");
            plugin.Inject(new InjectUIEventArgs(id, "data"));
            Assert.Equal(new[] { "first " + id + " data", "second" }, seen);
        }

        [Fact]
        public void FiringWithNoHandlerDoesNothing()
        {
            // No assertion: the test passes as long as neither call throws when no handler is
            // subscribed.
            var plugin = new Plugin();
            plugin.Toast(new ToastArgs());
            plugin.Inject(new InjectUIEventArgs());
        }
    }
}

// Stand-in for the host program, the POS terminal that loads the plug-in: it sets up the plug-in API
// with the stop-list file named as its first argument, creates the plug-in, then publishes one screen a
// line read from standard input (LockScreen, or any other name for another screen) until quit.
using System;
using System.Windows.Forms;
using Resto.Front.Api;
using Resto.Front.Api.Data.Screens;
using RenviNo.SyrvePOS.StopListMonitorPlugin;

public static class Host
{
    public static void Main(string[] args)
    {
        PluginContext.Init(args[0]);
        // The host has shown its own window before it loads plug-ins. Under Mono this first form sets
        // up the shared display and font state that the plug-in's three UI threads would race to set up.
        new Form().Dispose();
        var plugin = new StopListMonitorPlugin();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            PluginContext.Notifications.ScreenChanged.OnNext(line.Trim() == "LockScreen" ? (IScreen)new LockScreen() : new OrderScreen());
        }

        plugin.Dispose();
        // The plug-in's threads are foreground and never end.
        Environment.Exit(0);
    }
}

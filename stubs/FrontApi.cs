// Stand-in for the host's plug-in API (Resto.Front.Api), which no registry serves: only the members
// that the plug-in calls. Whoever hosts the plug-in (stubs/Host, the tests) calls PluginContext.Init
// with the stop-list file; the services then do the host's work for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static Operations Operations { get; private set; }
        public static Notifications Notifications { get; private set; }
        public static Log Log { get; } = new Log();

        public static void Init(string stopListFile)
        {
            Operations = new Operations(stopListFile);
            Notifications = new Notifications();
        }
    }

    public class Operations
    {
        private readonly string stopListFile;
        private readonly Restaurant restaurant = new Restaurant();

        public Operations(string stopListFile)
        {
            this.stopListFile = stopListFile;
        }

        public Restaurant GetHostRestaurant() => restaurant;

        // The stop list is read afresh at each call, one product a line: name;amount.
        public Dictionary<Product, decimal> GetStopListProductsRemainingAmounts()
        {
            return File.ReadAllLines(stopListFile)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(';'))
                .ToDictionary(parts => new Product(parts[0].Trim()), parts => decimal.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }

    public class Restaurant
    {
        public Guid CrmId { get; } = Guid.NewGuid();
    }

    public class Product
    {
        public Product(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Notifications
    {
        // The host publishes each screen it switches to here.
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
    }

    public class Log
    {
        public void Info(string message) => Console.WriteLine(message);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public class LockScreen : IScreen
    {
    }

    public class OrderScreen : IScreen
    {
    }
}

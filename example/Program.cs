using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Logging.InteractiveLogger;

// The Path in appsettings.json is relative, so the logs go under the example's output.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
// Every provider gets the same Logging section; the tests show a provider's own subsection, such
// as Interactive, is read before the shared keys.
var section = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("Logging");

var subscription = new PlatformInteractiveLoggerSubscription();
// The handler receives a whole batch of entries, not one entry per call.
subscription.Raised += (sender, args) =>
{
    foreach (var message in args.Messages)
    {
        Console.WriteLine("interactive: {0} {1} {2}", message.LogLevel, message.Category, message.Message);
    }
};

// A Trace minimum keeps the factory from dropping entries, so only each provider's configured
// levels filter them.
using (var factory = LoggerFactory.Create(builder => builder
    .SetMinimumLevel(LogLevel.Trace)
    .AddPlatformConsoleLogger(section)
    .AddPlatformFileLogger(section)
    .AddPlatformDatabaseLogger(section)
    .AddPlatformHttpLogger(section)
    .AddPlatformInteractiveLogger(section)))
{
    var orders = factory.CreateLogger("Example.Orders");
    var billing = factory.CreateLogger("Example.Billing");
    orders.LogInformation(new EventId(1, "OrderPlaced"), "Order {Id} placed", 42);
    orders.LogDebug("Order {Id} holds:\nitem A\nitem B", 42);
    billing.LogWarning("Payment for order {Id} is late", 42);
    billing.LogError(new EventId(2, "PaymentFailed"), new InvalidOperationException("card declined"), "Payment for order {Id} failed", 42);
    billing.LogDebug("Not logged: Example.Billing takes the Default level");
    // Entries are queued and written in batches; Flush waits until they are written, here before
    // the factory is disposed.
    orders.Flush();
}
// Disposed after the factory so the final batch still reaches the handler; a disposed subscription
// receives nothing more.
subscription.Dispose();
Console.WriteLine("Log files: {0}", Path.GetFullPath("logs"));

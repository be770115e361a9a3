// The start: does the host program's part for the plug-in and no more. Sets the [Parameter]
// properties from Name=Value arguments, prints what the plug-in reports, and passes one command a
// line from standard input: snapshot, filter <date>, filter, list.
using System;
using Itgmbh.Elvis.CustomBehaviour;
using WebCamLogger;

/// <summary>
/// ConsoleHost serves as host, project and log at once, so Project and GetLogger both return this
/// same instance and every message the plug-in logs ends up on the console.
/// </summary>
class ConsoleHost : ICustomProcessPortHost, IElvisProject, IElvisLog
{
    public IElvisProject Project => this;
    public IElvisLog GetLogger(string name) => this;
    public void OnStatusChanged(bool online) => Console.WriteLine("status: " + (online ? "online" : "offline"));

    /// <summary>
    /// Prints each listed item with its "ImageUri" meta entry, which the indexer requires every
    /// item to carry.
    /// </summary>
    public void ContentAvailable(string parentId, bool includeFolders, bool includeItems, MediaContent[] items)
    {
        Console.WriteLine("list of {0} ({1} items):", parentId, items.Length);
        foreach (var item in items)
            Console.WriteLine("  {0}  {1}", item.DisplayName, item.MetaInfo["ImageUri"]);
    }

    public void Info(string message) => Console.WriteLine("info: " + message);
    public void Warn(string message) => Console.WriteLine("warn: " + message);
    public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
    public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
    public void ErrorFormat(string format, params object[] args) => Console.WriteLine("error: " + string.Format(format, args));
}

static class Program
{
    static void Main(string[] args)
    {
        var logger = new Logger();
        foreach (var arg in args)
        {
            // Splits at the first '=' only, so "Password=a=b" sets "a=b". An argument without '='
            // leaves pair[1] missing and throws before Open.
            var pair = arg.Split(new[] { '=' }, 2);
            // The lookup is case-sensitive. An unknown name gives null, and SetValue then throws.
            var property = typeof(Logger).GetProperty(pair[0]);
            // ChangeType turns the text into the property's type, so "MaximumItems=3" gives the
            // number 3.
            property.SetValue(logger, Convert.ChangeType(pair[1], property.PropertyType));
        }
        logger.Open(new ConsoleHost(), null);
        // The first listing happens here. Later lists arrive through ContentAvailable whenever the
        // plug-in reports them.
        logger.GetContent("snapshots", false, true);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits only at the first space, so "filter 2026/01/01 10:00:04" keeps the date
            // whole. A bare word passes "" as its value.
            var command = line.Trim().Split(new[] { ' ' }, 2);
            try
            {
                // Every word except "list" is passed on as the address, so the plug-in decides
                // which commands and spellings it accepts.
                if (command[0] == "list")
                    logger.GetContent("snapshots", false, true);
                else
                    logger.WriteValue(command[0], command.Length > 1 ? command[1] : "", null);
            }
            catch (Exception ex)
            {
                // A failing command is reported and the loop goes on with the next line.
                Console.WriteLine("failed: " + ex.Message);
            }
        }
        // Reached only when standard input ends.
        logger.Close();
    }
}

// The start: does the host framework's part and no more. It creates the framework stand-in and its app context,
// sets the application name ("--pc" runs the PC service), creates and initializes DataStorageController, prints
// every DTO published on the bus as one line "TypeName {json}", publishes each such line typed on standard input,
// and calls Cleanup at the end of input.
using System;
using System.Linq;
using DTOProcessor;
using Framework;
using NServiceKit.Text;
using ZENVANIX.DataStorage;

namespace Host
{
    public static class Program
    {
        private static readonly object ConsoleLock = new object();

        public static void Main(string[] args)
        {
            var framework = new FrameworkImp();
            framework.AppContext.ApplicationName = args.Contains("--pc") ? "ZENVANIX PC Service Application" : "ZENVANIX Instrument Application";
            var bus = framework.GetDtoProcessor();
            bus.Published += dto =>
            {
                lock (ConsoleLock)
                {
                    Console.WriteLine(dto.GetType().Name + " " + JsonSerializer.SerializeToString(dto));
                }
            };

            var controller = new DataStorageController();
            controller.Initialize(framework.AppContext);

            var dtoTypes = new[] { typeof(DataStorageController).Assembly, typeof(IDataTransferObject).Assembly }.SelectMany(a => a.GetTypes())
                .Where(t => typeof(IDataTransferObject).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                var space = line.IndexOf(' ');
                var name = space < 0 ? line : line.Substring(0, space);
                var type = dtoTypes.FirstOrDefault(t => t.Name == name);
                try
                {
                    if (type == null) throw new ArgumentException("Unknown DTO type: " + name);
                    var dto = (IDataTransferObject)JsonSerializer.DeserializeFromString(space < 0 ? "{}" : line.Substring(space + 1), type);
                    bus.Publish(dto);
                }
                catch (Exception e)
                {
                    lock (ConsoleLock)
                    {
                        Console.WriteLine(e);
                    }
                }
            }
            controller.Cleanup();
        }
    }
}

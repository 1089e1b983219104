// Stand-in for the host's plug-in SDK, which this project can't have: the members that the
// plug-in calls, written from its callers. The wrapper reads a request, finds the handler that
// the CommandMapper holds for its contract and command name, and answers with the handler's reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Logging;
using Evritra.Modern.Utilities.Services;
using RequestHandler = System.Func<Evritra.Modern.ImController.ImClient.Models.ContractRequest, System.Func<string, bool>,
    System.Threading.CancellationToken, System.Threading.Tasks.Task<Evritra.Modern.ImController.ImClient.Models.BrokerResponseTask>>;

namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        public string Name { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
    }

    public class BrokerResponseTask
    {
        public ContractResponse ContractResponse { get; set; }
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
    }

    public class ResponseData
    {
        public string Data { get; set; }
        public string DataType { get; set; }
    }
}

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace Evritra.Modern.Utilities.Logging
{
    public static class Logger
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

namespace Evritra.Modern.ImController.PluginUtilities
{
    public interface IPlugin
    {
        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);
        string HandleEvent(string eventReaction);
    }

    public class CommandMapper
    {
        private readonly Dictionary<string, RequestHandler> _handlers = new Dictionary<string, RequestHandler>();

        public void RegisterRequestCommandHandler(string contractName, string commandName, RequestHandler handler)
        {
            _handlers[contractName + "/" + commandName] = handler;
        }

        internal RequestHandler GetHandler(string contractName, string commandName)
        {
            RequestHandler handler;
            _handlers.TryGetValue(contractName + "/" + commandName, out handler);
            return handler;
        }
    }

    public class PluginEntryWrapper
    {
        private readonly CommandMapper _commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            _commandMapper = commandMapper;
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            try
            {
                ContractRequest request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
                var handler = _commandMapper.GetHandler(request.Name, request.Command.Name);
                if (handler == null)
                {
                    Logger.Error("No handler for " + request.Name + "/" + request.Command.Name);
                    return null;
                }

                // The source is left undisposed, so a late cancel callback never meets a disposed source.
                var cancellation = new CancellationTokenSource();
                RegisteredWaitHandle registration = null;
                if (cancelEvent != null)
                {
                    if (cancelEvent.WaitOne(0))
                        cancellation.Cancel();
                    else
                        registration = ThreadPool.RegisterWaitForSingleObject(cancelEvent,
                            (state, timedOut) => cancellation.Cancel(), null, Timeout.Infinite, true);
                }

                try
                {
                    return Serializer.Serialize(handler(request, responseFunction, cancellation.Token).GetAwaiter().GetResult());
                }
                finally
                {
                    registration?.Unregister(null);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// The plug-in registers no event handler, so every event is answered with null.
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            return null;
        }
    }
}

/*
 * Exposes the keyboard plugin to its host through two entry points, HandleEvent and
 * HandleAppRequest, both of which pass their input straight to a PluginEntryWrapper. The
 * constructor builds one RequestResponder, one CommandMapper and a wrapper that is handed that
 * same mapper. It then registers five responder methods on the mapper, each keyed by a contract
 * name and a command name. All five registrations use the Get contract name, including the
 * backlight set command, so every handler bound here is a method of the single shared
 * RequestResponder instance.
 */
using System;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.Utilities.Logging;
using System.Threading;
using Evritra.Modern.Contracts.Keyboard;
using Evritra.Modern.Utilities.Services;

namespace ThinkKeyboardPlugin
{
    public class PluginEntry : IPlugin
    {
        #region Fields

        /// <summary>
        /// Single responder whose methods act as the request handlers; it keeps no fields, so each
        /// handler call creates its own hardware access object.
        /// </summary>
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        #endregion Fields

        #region Constructor

        public PluginEntry()
        {
            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            // The wrapper receives the mapper before any handler is registered; the registrations
            // below target this same mapper object, so the wrapper and the constructor share it.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            // The capability command is answered by trying a backlight level read and reporting
            // whether that read succeeded.
            _commandMapper.RegisterRequestCommandHandler(
                KeyboardContractConstants.Get.ContractName,
                KeyboardContractConstants.Get.CommandNameGetCapabilities,
                _requestResponder.GetCapability);

            _commandMapper.RegisterRequestCommandHandler(
                KeyboardContractConstants.Get.ContractName,
                KeyboardContractConstants.Get.CommandNameGetAllSettings,
                _requestResponder.GetAllSettings);

            _commandMapper.RegisterRequestCommandHandler(
                KeyboardContractConstants.Get.ContractName,
                KeyboardContractConstants.Get.CommandNameGetBacklight,
                _requestResponder.GetBackLightStatus);

            // Long-running command: its handler keeps watching for backlight changes and reports
            // them through the progress callback.
            _commandMapper.RegisterRequestCommandHandler(
                KeyboardContractConstants.Get.ContractName,
                KeyboardContractConstants.Get.CommandNameGetBacklightOnSystemChange,
                _requestResponder.GetBacklightOnSystemChange);

            // The set command is registered under the same contract name as the read commands.
            _commandMapper.RegisterRequestCommandHandler(
                KeyboardContractConstants.Get.ContractName,
                KeyboardContractConstants.Get.CommandNameSetBacklight,
                _requestResponder.HandleSetCommand);

        }
        #endregion Constructor

        #region public methods

        public string HandleEvent(string eventReaction)
        {
            // Event text is forwarded unchanged and the wrapper's reply is returned as is.
            return _pluginEntryWrapper.HandleEvent(eventReaction);
        }

        private bool TempResponseFunction(string input)
        {
            return true;
        }

        /// <summary>
        /// Plugin standard entry point for handling the request and returning the response.
        /// </summary>
        /// <param name="contractRequestXml">The client's request in XML format.<see cref="T:Evritra.Modern.ImController.ImClient.Models.BrokerResponseTask" /></param>
        /// <param name="responseFunction">The intermediate callback function for sending intermediate progress, this will be ignored for this particular plugin for now.</param>
        /// <param name="cancelEvent">The wait handle that will be signaled if the broker is cancelling the operation.</param>
        /// <returns></returns>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction,
            WaitHandle cancelEvent)
        {
            // All three arguments are forwarded unchanged to the wrapper.
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }
        #endregion public methods
    }
}

/*
 * Answers keyboard-backlight contract commands by reading or setting hardware state through a new
 * KeyboardControl for each read or write, then wrapping the outcome in a serialized
 * BrokerResponseTask. The read handlers build Setting entries through two private helpers and
 * share one path that serializes a KeyboardSettingsResponse into a completed response, while the
 * set handler reports a single error code through a CommonResponse. GetBacklightOnSystemChange is
 * the one long-running handler: it starts the hardware background monitor, waits on a named system
 * event and pushes each status change to the caller through the progress callback until the
 * requested duration, a quiet minute, cancellation or a refused callback ends the watch. The async
 * handlers contain no await, so they run synchronously and hand back already-completed tasks.
 */
using Evritra.Modern.Contracts.Keyboard;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Logging;
using Evritra.Modern.Utilities.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using DBA = Keyboard_Core;

namespace ThinkKeyboardPlugin
{
    internal class RequestResponder
    {
        #region public functions
        /// <summary>
        /// Get response for getCapability
        /// </summary>
        /// <param name="request"></param>
        /// <param name="intermediateResponseFunction"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<BrokerResponseTask> GetCapability(ContractRequest request,
           Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // The capability value is "True" only when the level read returns status 0; the level
            // itself is not used.
            CapabilityList list = new CapabilityList();
            Capability keyboardBacklightControlCapability = new Capability();

            keyboardBacklightControlCapability.key = KeyboardContractConstants.Get.ValueKeyboardBacklightControl;

            DBA.KeyboardControl keyboard = new DBA.KeyboardControl();
            int backlightLevel = 0;
            uint status = keyboard.GetKeyboardBackLightLevel(ref backlightLevel);

            if (status == 0)
            {
                keyboardBacklightControlCapability.value = bool.TrueString;
            }
            else
            {
                keyboardBacklightControlCapability.value = bool.FalseString;
            }

            list.Items.Add(keyboardBacklightControlCapability);

            CapabilityResponse capability = new CapabilityResponse { List = list };

            var brokerResponseTask = new BrokerResponseTask
            {
                ContractResponse = new ContractResponse
                {
                    ContractVersion = KeyboardContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = Serializer.Serialize(capability),
                        DataType = KeyboardContractConstants.Get.DataTypeCapabilityResponse
                    }
                },
                IsComplete = true,
                PercentageComplete = 100
            };

            return brokerResponseTask;
        }

        /// <summary>
        /// Get backlight setting
        /// </summary>
        /// <param name="request"></param>
        /// <param name="intermediateResponseFunction"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<BrokerResponseTask> GetBackLightStatus(ContractRequest request,
             Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // Level setting first, then status setting, each from its own hardware read.
            var list = new SettingList();
            list.Items.Add(GetKeyboardBLLevelSetting());
            list.Items.Add(GetKeyboardBLStatusSetting());

            return CreateGetBrokerResponseTask(list);
        }

        public async Task<BrokerResponseTask> GetAllSettings(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // Builds the same two settings in the same order as GetBackLightStatus, so both
            // commands return identical payloads.
            var list = new SettingList();
            list.Items.Add(GetKeyboardBLLevelSetting());
            list.Items.Add(GetKeyboardBLStatusSetting());

            return CreateGetBrokerResponseTask(list);
        }

        /// <summary>
        /// Set backlight setting with required enable/disable parameters
        /// </summary>
        /// <param name="request"></param>
        /// <param name="intermediateResponseFunction"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<BrokerResponseTask> HandleSetCommand(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // NotSupported is what the caller receives when no item carries the backlight-status
            // key or every such item has an unparseable value.
            ErrorCodeType ErrorCode = ErrorCodeType.NotSupported;
            KeyboardSettingsRequest requestdata = Serializer.Deserialize<KeyboardSettingsRequest>(request.Command.Parameter);
            DBA.KeyboardControl keyboard = new DBA.KeyboardControl();

            // Each matching item is applied in turn and overwrites ErrorCode, so the last applied
            // item decides the result; a valid item followed by an unparseable one reports the
            // valid item's outcome.
            foreach (Setting set in requestdata.List.Items)
            {
                if (set.key == KeyboardContractConstants.Get.ValueKeyboardBacklightStatus)
                {
                    BacklightLevelType level = BacklightLevelType.Level_0;
                    try
                    {
                        // Enum.Parse accepts a member name or a numeric string, and a numeric
                        // string parses even when it names no defined member; a rejected value
                        // skips only this item.
                        level = (BacklightLevelType)Enum.Parse(typeof(BacklightLevelType), set.value);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // The hardware call's raw return code is cast straight to ErrorCodeType.
                    ErrorCode = (ErrorCodeType)keyboard.SetKeyboardBackLightStatus((int)level);
                }
            }

            return CreateSetBrokerResponseTask(ErrorCode);
        }

        /// <summary>
        /// Wait for system state changed, then get backlight setting
        /// </summary>
        /// <param name="request"></param>
        /// <param name="intermediateResponseFunction"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<BrokerResponseTask> GetBacklightOnSystemChange(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // When the token is already cancelled on entry, this default, empty task is returned
            // without touching the hardware.
            BrokerResponseTask brokerResponseTask = new BrokerResponseTask();

            if (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    KeyboardSettingsRequest requestdata = Serializer.Deserialize<KeyboardSettingsRequest>(request.Command.Parameter);
                    // A missing or empty list skips the watch and answers at once with the current
                    // status.
                    if (requestdata.List != null && requestdata.List.Items.Count > 0)
                    {
                        // A missing duration item leaves s null, so reading s.value throws; that
                        // and an unparseable duration both end in the catch below, which returns a
                        // completed response with empty data.
                        Setting s = requestdata.List.Items.Find(i => i.key == KeyboardContractConstants.Get.ValueIntermediateDuration);
                        TimeSpan totalTime;
                        // For example, "00:05:00" parses to five minutes.
                        if (!TimeSpan.TryParse(s.value, out totalTime))
                            throw new ArgumentNullException();

                        // The named event can be opened by name from other processes; being
                        // auto-reset, each signal releases one wait and then resets itself.
                        EventWaitHandle statusChangeHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Selnotra_Backlight_StatusChanged");

                        DBA.KeyboardControl keyboard = new DBA.KeyboardControl();
                        // The monitor is started before any waiting; the finally block below stops
                        // it on every exit from the loop.
                        keyboard.StartBackgroundMonitor();

                        // This source cancels itself once totalTime elapses, turning the requested
                        // duration into a waitable handle.
                        CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource(totalTime);
                        // Array order fixes the WaitAny indices: 0 is the caller's cancellation, 1
                        // the status-change event, 2 the duration expiry; when several are
                        // signaled WaitAny returns the lowest index, so cancellation outranks a
                        // pending change.
                        WaitHandle[] handles = new WaitHandle[] { cancellationToken.WaitHandle, statusChangeHandle, cancellationTokenSource.Token.WaitHandle };
                        try
                        {
                            // Each pass waits at most one minute, so a minute without a signal
                            // ends the watch even when the duration is longer: with a five-minute
                            // duration and changes at 10 and 40 seconds, two progress responses
                            // are sent and the loop exits at about 100 seconds.
                            while (true)
                            {
                                //wait for 1 min
                                int i = WaitHandle.WaitAny(handles, 60000);
                                if (i == 0)
                                {
                                    // Caller cancellation becomes an exception, so after the
                                    // finally block the outer catch returns the empty-data
                                    // response instead of a status.
                                    throw new Exception();
                                }
                                else if (i == 1)
                                {
                                    // Each change sends only the status setting, marked incomplete
                                    // at 0 percent, on the same response object that later carries
                                    // the final answer.
                                    brokerResponseTask.ContractResponse = CreateGetContractResponse(new SettingList()
                                    {
                                        Items = new System.Collections.Generic.List<Setting>() { GetKeyboardBLStatusSetting() }
                                    });
                                    brokerResponseTask.IsComplete = false;
                                    brokerResponseTask.PercentageComplete = 0;

                                    // A true return from the callback keeps watching; false is
                                    // handled like cancellation.
                                    if (intermediateResponseFunction.Invoke(Serializer.Serialize<BrokerResponseTask>(brokerResponseTask)))
                                    {
                                        continue;
                                    }

                                    throw new Exception();
                                }
                                else if (i == 2 || i == WaitHandle.WaitTimeout)
                                {
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            // The monitor stops and both handles are released however the watch ends.
                            keyboard.StopBackgroundMonitor();
                            statusChangeHandle.Dispose();
                            cancellationTokenSource.Dispose();
                        }

                        // After a duration expiry or a quiet minute, the status is read once more
                        // and sent as the completed final response.
                        brokerResponseTask.ContractResponse = CreateGetContractResponse(new SettingList()
                        {
                            Items = new System.Collections.Generic.List<Setting>() { GetKeyboardBLStatusSetting() }
                        });
                        brokerResponseTask.IsComplete = true;
                        brokerResponseTask.PercentageComplete = 100;
                    }
                    else
                    {
                        brokerResponseTask.ContractResponse = CreateGetContractResponse(new SettingList()
                        {
                            Items = new System.Collections.Generic.List<Setting>() { GetKeyboardBLStatusSetting() }
                        });
                        brokerResponseTask.IsComplete = true;
                        brokerResponseTask.PercentageComplete = 100;
                    }
                }
                catch
                {
                    // Every failure inside the try, including cancellation and a refused callback,
                    // yields a completed response with empty data but the keyboard response data
                    // type.
                    brokerResponseTask.ContractResponse = new ContractResponse()
                    {
                        ContractVersion = KeyboardContractConstants.Get.ContractVersion,
                        Response = new ResponseData()
                        {
                            Data = string.Empty,
                            DataType = KeyboardContractConstants.Get.DataTypeKeyboardResponse
                        }
                    };
                    brokerResponseTask.IsComplete = true;
                    brokerResponseTask.PercentageComplete = 100;
                }
            }

            // The method is not async, so its whole result, blocking wait included, is produced
            // before the task is returned.
            return Task.FromResult<BrokerResponseTask>(brokerResponseTask);
        }
        #endregion

        #region private functions
        /// <summary>
        /// Reports the backlight level named through BacklightMaxLevelType, enabled only when the
        /// read returns Success; on failure the value still names whatever backlightLevel holds, 0
        /// unless the call changed it.
        /// </summary>
        private Setting GetKeyboardBLLevelSetting()
        {
            Setting setting = new Setting();
            setting.key = KeyboardContractConstants.Get.ValueKeyboardBacklightLevel;

            DBA.KeyboardControl keyboard = new DBA.KeyboardControl();
            int backlightLevel = 0;
            ErrorCodeType ErrorCode = (ErrorCodeType)keyboard.GetKeyboardBackLightLevel(ref backlightLevel);
            setting.value = ((BacklightMaxLevelType)backlightLevel).ToString();
            setting.errorCode = ErrorCode.ToString();
            if (ErrorCode != ErrorCodeType.Success)
            {
                setting.enabled = XMLBoolean.False;
            }
            else
            {
                setting.enabled = XMLBoolean.True;
            }

            return setting;
        }

        /// <summary>
        /// Reports the status named through BacklightLevelType, the same enum HandleSetCommand
        /// parses, so a value read here can be sent back as a set value; enabled is False whatever
        /// the error code.
        /// </summary>
        private Setting GetKeyboardBLStatusSetting()
        {
            Setting setting = new Setting();
            setting.key = KeyboardContractConstants.Get.ValueKeyboardBacklightStatus;

            DBA.KeyboardControl keyboard = new DBA.KeyboardControl();
            int backlightStatus = 0;
            ErrorCodeType ErrorCode = (ErrorCodeType)keyboard.GetKeyboardBackLightStatus(ref backlightStatus);

            setting.value = ((BacklightLevelType)backlightStatus).ToString();
            setting.errorCode = ErrorCode.ToString();

            setting.enabled = XMLBoolean.False;
            return setting;
        }

        /// <summary>
        /// Wraps a setting list in a serialized KeyboardSettingsResponse tagged with the keyboard
        /// response data type; completion fields are left to the callers.
        /// </summary>
        private ContractResponse CreateGetContractResponse(SettingList list)
        {
            KeyboardSettingsResponse response = new KeyboardSettingsResponse();

            response.List = list;

            var ContractResponse = new ContractResponse()
            {
                ContractVersion = KeyboardContractConstants.Get.ContractVersion,
                Response = new ResponseData()
                {
                    Data = Serializer.Serialize<KeyboardSettingsResponse>(response),
                    DataType = KeyboardContractConstants.Get.DataTypeKeyboardResponse
                }
            };

            return ContractResponse;
        }

        /// <summary>
        /// The error code travels as its enum member name, for example "NotSupported" when no item
        /// was applied.
        /// </summary>
        private BrokerResponseTask CreateSetBrokerResponseTask(ErrorCodeType error)
        {
            CommonResponse response = new CommonResponse();
            response.ErrorCode = error.ToString();

            var ContractResponse = new ContractResponse()
            {
                ContractVersion = KeyboardContractConstants.Get.ContractVersion,
                Response = new ResponseData()
                {
                    Data = Serializer.Serialize<CommonResponse>(response),
                    DataType = KeyboardContractConstants.Get.DataTypeCommonResponse,
                }
            };

            var brokerResponseTask = new BrokerResponseTask
            {
                ContractResponse = ContractResponse,
                IsComplete = true,
                PercentageComplete = 100
            };

            return brokerResponseTask;
        }

        /// <summary>
        /// Completed response used by the read commands, marked 100 percent.
        /// </summary>
        private BrokerResponseTask CreateGetBrokerResponseTask(SettingList list)
        {
            var brokerResponseTask = new BrokerResponseTask
            {
                ContractResponse = CreateGetContractResponse(list),
                IsComplete = true,
                PercentageComplete = 100
            };

            return brokerResponseTask;
        }
        #endregion
    }
}

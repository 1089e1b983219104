/*
 * Tests the keyboard plug-in end to end through PluginEntry.HandleAppRequest. Each test builds a
 * ContractRequest, serializes it, and deserializes the returned BrokerResponseTask and the
 * settings or error code in its Data. The backlight status persists between requests, so most
 * tests first set a known status with SetBacklight. The watch tests run GetBacklightOnSystemChange
 * on another task and change the status or signal cancellation while it waits, then check the
 * intermediate responses sent to the callback and the final one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.Keyboard;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using ThinkKeyboardPlugin;
using Xunit;

// The keyboard stand-in keeps one backlight status for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThinkKeyboardPlugin.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does: request XML into PluginEntry.HandleAppRequest, response XML out.
    /// </summary>
    public class PluginEntryTests
    {
        private const string Status = KeyboardContractConstants.Get.ValueKeyboardBacklightStatus;

        [Fact]
        public void GetCapabilitiesReportsTheBacklightControllable()
        {
            BrokerResponseTask task = Send(KeyboardContractConstants.Get.CommandNameGetCapabilities, null);

            Assert.Equal(KeyboardContractConstants.Get.DataTypeCapabilityResponse, task.ContractResponse.Response.DataType);
            Capability capability = Serializer.Deserialize<CapabilityResponse>(task.ContractResponse.Response.Data).List.Items.Single();
            Assert.Equal(KeyboardContractConstants.Get.ValueKeyboardBacklightControl, capability.key);
            // Capability.value is a plain string, so this comparison is exact and case-sensitive:
            // "True" passes and "true" would not.
            Assert.Equal("True", capability.value);
        }

        [Theory]
        [InlineData(KeyboardContractConstants.Get.CommandNameGetAllSettings)]
        [InlineData(KeyboardContractConstants.Get.CommandNameGetBacklight)]
        public void GetCommandsReportLevelThenStatus(string command)
        {
            SetStatus("Level_1");

            List<Setting> settings = Settings(Send(command, null));

            // Both commands must list the level before the status; the key order is part of what
            // is checked.
            Assert.Equal(new[] { KeyboardContractConstants.Get.ValueKeyboardBacklightLevel, Status }, settings.Select(s => s.key));
            // Level_2 is the highest status the keyboard offers, not the Level_1 status set above.
            Assert.Equal("Level_2", settings[0].value);
            Assert.Equal(XMLBoolean.True, settings[0].enabled);
            Assert.Equal("Level_1", settings[1].value);
            Assert.Equal("Success", settings[1].errorCode);
        }

        [Fact]
        public void SetBacklightChangesTheStatusThatGetReads()
        {
            // Starting from Level_0 makes setting Level_2 a real change that the following Get can
            // tell apart.
            SetStatus("Level_0");

            Assert.Equal("Success", SetStatus("Level_2"));
            Assert.Equal("Level_2", CurrentStatus());
        }

        [Theory]
        [InlineData("Bright")]
        [InlineData("7")]
        public void SetBacklightWithAValueTheDeviceCannotTakeIsNotSupported(string value)
        {
            SetStatus("Level_1");

            Assert.Equal("NotSupported", SetStatus(value));
            Assert.Equal("Level_1", CurrentStatus());
        }

        [Fact]
        public async Task WatchSendsEachStatusChangeThenCompletesAfterItsDuration()
        {
            SetStatus("Level_0");
            var intermediates = new List<BrokerResponseTask>();

            // Send blocks until the final response arrives, so the watch runs on another task. Its
            // duration is in hh:mm:ss form, here two seconds.
            Task<BrokerResponseTask> watch = Task.Run(() => Watch("00:00:02", response =>
            {
                intermediates.Add(Serializer.Deserialize<BrokerResponseTask>(response));
                return true;
            }));
            // The delay lets the watch get going before the change, so the change falls inside the
            // watch.
            await Task.Delay(500);
            SetStatus("Level_2");
            BrokerResponseTask final = await watch;

            // Other intermediates may also arrive, so the test only requires that one of them is
            // not complete and carries Level_2.
            Assert.Contains(intermediates, i => !i.IsComplete && Settings(i).Single().value == "Level_2");
            Assert.True(final.IsComplete);
            Assert.Equal("Level_2", Settings(final).Single(s => s.key == Status).value);
        }

        [Fact]
        public void WatchWithoutSettingsReturnsTheStatusOnce()
        {
            SetStatus("Level_1");
            int intermediates = 0;

            // A new KeyboardSettingsRequest leaves List null. The plug-in then answers at once
            // with the status and makes no callback, whereas a list that lacks a duration item
            // gives the empty completed response checked in the next test.
            BrokerResponseTask task = Send(KeyboardContractConstants.Get.CommandNameGetBacklightOnSystemChange,
                Serializer.Serialize(new KeyboardSettingsRequest()), response =>
            {
                intermediates++;
                return true;
            });

            Assert.Equal(0, intermediates);
            Assert.True(task.IsComplete);
            Assert.Equal("Level_1", Settings(task).Single(s => s.key == Status).value);
        }

        [Fact]
        public async Task WatchEndedOtherThanByTime()
        {
            // No duration item among the settings.
            BrokerResponseTask noDuration = Send(KeyboardContractConstants.Get.CommandNameGetBacklightOnSystemChange,
                SettingsRequest(new Setting { key = Status, value = "Level_1" }));
            AssertEmptyCompleted(noDuration);

            // Cancelled by the host during the watch.
            using (var cancelEvent = new ManualResetEvent(false))
            {
                // One minute is far longer than the test waits, so only the cancel event can end
                // this watch.
                Task<BrokerResponseTask> watch = Task.Run(() => Watch("00:01:00", response => true, cancelEvent));
                await Task.Delay(300);
                // A ManualResetEvent stays signalled after Set, which the request sent on arrival
                // below relies on.
                cancelEvent.Set();
                AssertEmptyCompleted(await watch);

                // Cancelled before the request arrives: nothing is answered.
                BrokerResponseTask cancelledOnArrival = Watch("00:01:00", response => true, cancelEvent);
                // The reply still deserializes, but it has no ContractResponse and is not
                // complete, unlike a cancel during the watch, which completed with empty data.
                Assert.Null(cancelledOnArrival.ContractResponse);
                Assert.False(cancelledOnArrival.IsComplete);
            }

            // The host's callback refuses the intermediate response.
            SetStatus("Level_0");
            int intermediates = 0;
            // The callback refuses the first intermediate response. The watch must stop there, so
            // the count stays at 1 and the minute never runs out.
            Task<BrokerResponseTask> refused = Task.Run(() => Watch("00:01:00", response =>
            {
                intermediates++;
                return false;
            }));
            await Task.Delay(500);
            SetStatus("Level_2");
            AssertEmptyCompleted(await refused);
            Assert.Equal(1, intermediates);

            // The ended watches left no monitor running, so this change reaches no later watch.
            SetStatus("Level_1");
            int stale = 0;
            Watch("00:00:01", response =>
            {
                stale++;
                return true;
            });
            // The one-second watch ends by time without reporting the Level_1 change made before
            // it started.
            Assert.Equal(0, stale);
        }

        /// <summary>
        /// This is the shape of a watch that ended without a result: complete, with empty Data, yet
        /// still typed KeyboardResponse.
        /// </summary>
        private static void AssertEmptyCompleted(BrokerResponseTask task)
        {
            Assert.True(task.IsComplete);
            Assert.Equal(string.Empty, task.ContractResponse.Response.Data);
            Assert.Equal(KeyboardContractConstants.Get.DataTypeKeyboardResponse, task.ContractResponse.Response.DataType);
        }

        /// <summary>
        /// Wraps the command and its parameter XML in a Keyboard contract request and passes it to
        /// a new PluginEntry. A null callback is replaced by one that accepts every intermediate
        /// response.
        /// </summary>
        private static BrokerResponseTask Send(string command, string parameter,
            Func<string, bool> responseFunction = null, WaitHandle cancelEvent = null)
        {
            string request = Serializer.Serialize(new ContractRequest
            {
                Name = KeyboardContractConstants.Get.ContractName,
                Command = new ContractCommandRequest { Name = command, Parameter = parameter }
            });
            string response = new PluginEntry().HandleAppRequest(request, responseFunction ?? (r => true), cancelEvent);
            // A null reply from the plug-in would make this deserialization throw, which fails the
            // test.
            return Serializer.Deserialize<BrokerResponseTask>(response);
        }

        private static BrokerResponseTask Watch(string duration, Func<string, bool> responseFunction, WaitHandle cancelEvent = null)
        {
            return Send(KeyboardContractConstants.Get.CommandNameGetBacklightOnSystemChange,
                SettingsRequest(new Setting { key = KeyboardContractConstants.Get.ValueIntermediateDuration, value = duration }),
                responseFunction, cancelEvent);
        }

        private static string SetStatus(string value)
        {
            BrokerResponseTask task = Send(KeyboardContractConstants.Get.CommandNameSetBacklight,
                SettingsRequest(new Setting { key = Status, value = value }));
            // Returns the CommonResponse error code as text, such as "Success" or "NotSupported".
            return Serializer.Deserialize<CommonResponse>(task.ContractResponse.Response.Data).ErrorCode;
        }

        private static string CurrentStatus()
        {
            return Settings(Send(KeyboardContractConstants.Get.CommandNameGetBacklight, null)).Single(s => s.key == Status).value;
        }

        private static string SettingsRequest(Setting setting)
        {
            // Items = { setting } adds to the list that SettingList already creates, rather than
            // assigning a new one.
            return Serializer.Serialize(new KeyboardSettingsRequest { List = new SettingList { Items = { setting } } });
        }

        private static List<Setting> Settings(BrokerResponseTask task)
        {
            // This reads only the settings list. Watch results with empty Data would throw here,
            // which is why AssertEmptyCompleted checks them instead.
            return Serializer.Deserialize<KeyboardSettingsResponse>(task.ContractResponse.Response.Data).List.Items;
        }
    }
}

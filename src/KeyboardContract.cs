/*
 * Names and XML data shapes of the keyboard contract: string constants for the contract, its
 * commands, setting keys and response data types; enums for error codes and backlight levels; and
 * plain classes that an XmlSerializer turns into and out of the text carried by a request's
 * parameter and a response's data. The list types hold key and value items, so one message can
 * carry several values.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.Keyboard
{
    /// <summary>
    /// Names of the keyboard contract: the contract, its commands, its setting keys and its data types.
    /// </summary>
    public static class KeyboardContractConstants
    {
        public static class Get
        {
            public const string ContractName = "Keyboard";
            public const string ContractVersion = "1.0";

            public const string CommandNameGetCapabilities = "GetCapabilities";
            public const string CommandNameGetAllSettings = "GetAllSettings";
            public const string CommandNameGetBacklight = "GetBacklight";
            public const string CommandNameGetBacklightOnSystemChange = "GetBacklightOnSystemChange";
            public const string CommandNameSetBacklight = "SetBacklight";

            public const string ValueKeyboardBacklightControl = "KeyboardBacklightControl";
            public const string ValueKeyboardBacklightLevel = "KeyboardBacklightLevel";
            public const string ValueKeyboardBacklightStatus = "KeyboardBacklightStatus";
            public const string ValueIntermediateDuration = "IntermediateDuration";

            public const string DataTypeCapabilityResponse = "CapabilityResponse";
            public const string DataTypeKeyboardResponse = "KeyboardResponse";
            public const string DataTypeCommonResponse = "CommonResponse";
        }
    }

    public enum ErrorCodeType
    {
        Success = 0,
        NotSupported = 1
    }

    /// <summary>
    /// Backlight status: off, low and high.
    /// </summary>
    public enum BacklightLevelType
    {
        Level_0 = 0,
        Level_1 = 1,
        Level_2 = 2
    }

    /// <summary>
    /// The highest backlight status a keyboard offers.
    /// </summary>
    public enum BacklightMaxLevelType
    {
        /// <summary>
        /// There is no zero member, so off can never be the highest status a keyboard reports.
        /// </summary>
        Level_1 = 1,
        Level_2 = 2
    }

    /// <summary>
    /// XmlEnum makes XmlSerializer write and read these as lowercase true and false, the XML Schema
    /// boolean form, instead of the member names True and False.
    /// </summary>
    public enum XMLBoolean
    {
        [XmlEnum("true")]
        True,
        [XmlEnum("false")]
        False
    }

    public class Capability
    {
        /// <summary>
        /// XmlSerializer names elements after properties by default, so these lowercase names are
        /// the element names in the XML.
        /// </summary>
        public string key { get; set; }
        public string value { get; set; }
    }

    public class CapabilityList
    {
        /// <summary>
        /// This starts as an empty list rather than null, so a new object can take items at once,
        /// as a collection initializer such as Items = { setting } requires.
        /// </summary>
        public List<Capability> Items { get; set; } = new List<Capability>();
    }

    public class CapabilityResponse
    {
        public CapabilityList List { get; set; }
    }

    public class Setting
    {
        public string key { get; set; }
        public string value { get; set; }
        public string errorCode { get; set; }
        public XMLBoolean enabled { get; set; }
    }

    public class SettingList
    {
        public List<Setting> Items { get; set; } = new List<Setting>();
    }

    /// <summary>
    /// It has the same shape as KeyboardSettingsResponse but is a separate type. XmlSerializer
    /// names the root element after the class, so request and response XML differ in their root
    /// element.
    /// </summary>
    public class KeyboardSettingsRequest
    {
        public SettingList List { get; set; }
    }

    public class KeyboardSettingsResponse
    {
        public SettingList List { get; set; }
    }

    public class CommonResponse
    {
        /// <summary>
        /// This is a string rather than ErrorCodeType, so the XML carries whatever text the sender
        /// puts here.
        /// </summary>
        public string ErrorCode { get; set; }
    }
}

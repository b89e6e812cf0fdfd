/*
 * Gathers the string keys, literal values, size thresholds and result codes the library compares
 * against, all as compile-time const members except one static field. Values are grouped by use:
 * tracking event names, ad and template type names, response keys, API command names, user
 * actions, API parameters, service property keys, HTTP header values, local data, storage and
 * battery keys, connection names and integer results. Several groups reuse the same literal, so a
 * value alone does not tell which group or constant it came from.
 */
using System;

namespace DraleRel
{
    /// <summary>
    /// With no access modifier the class is internal, and being const, each value is copied into
    /// every use at compile time, so changing one means rebuilding the code that reads it.
    /// </summary>
    class Constants
    {
        internal const string DRALEREL_LONG_VERSION = "6.4.1.0";
        internal const string DRALEREL_SHORT_VERSION = "6.4.1";
        internal const string TPAT_POSTROLL_CLICK = "postroll_click";
        internal const string TPAT_POSTROLL_VIEW = "postroll_view";
        internal const string TPAT_MUTE = "mute";
        internal const string TPAT_UNMUTE = "unmute";
        internal const string TPAT_VIDEO_CLOSE = "video_close";
        internal const string TPAT_PLAY_PERCENTAGE = "play_percentage";
        /// <summary>
        /// Composite format string filled by String.Format: passing 25 gives "play_percentage_25",
        /// while the plain TPAT_PLAY_PERCENTAGE above has no suffix.
        /// </summary>
        internal const string TPAT_PLAY_FORMAT = "play_percentage_{0}";
        internal const string ZENTEZA_PRIVACY = "https://www.zenteza.com/privacy/";

        internal const string AD_TYPE_LEGACY = "zenteza_local";
        internal const string AD_TYPE_ZENTEZA_MRAID = "zenteza_mraid";
        internal const string AD_TYPE_THIRD_PARTY_MRAID = "third_party_mraid";
        internal const string AD_TYPE_STREAMING = "zenteza_streaming";

        internal const string TEMPLATE_TYPE_FLEXVIEW = "flexview";
        internal const string TEMPLATE_TYPE_FLEXFEED = "flexfeed";

        internal const string RESPONSE_ADTYPE = "adType";
        /// <summary>
        /// Unlike its neighbours this is a static field, not a const, so it is read at run time,
        /// can be reassigned by any code in the assembly, and cannot appear in a switch case label
        /// or attribute.
        /// </summary>
        internal static String k_emptyJsonValue = "---EMPTY---_JSON--VALUE--";
        internal const string RESPONSE_TEMPLATE_TYPE = "template_type";
        internal const string RESPONSE_ID = "id";
        internal const string RESPONSE_URL = "url";
        internal const string RESPONSE_URLS = "urls";
        /// <summary>
        /// These keys mix the String alias and the string keyword; both name System.String, which
        /// is why the using directive above is needed.
        /// </summary>
        internal const String RESPONSE_POSTBUNDLE = "postBundle";
        internal const String RESPONSE_CAMPAIGN = "campaign";
        internal const String RESPONSE_EXPIRY = "expiry";
        internal const String RESPONSE_MRAIDCONTENT = "mraidContent";
        internal const String RESPONSE_TEMPLATEURL = "templateURL";
        internal const String RESPONSE_TEMPLATESETTINGS = "templateSettings";
        internal const String RESPONSE_NORMALREPLACEMENTS = "normal_replacements";
        internal const String RESPONSE_CACHEABLEREPLACEMENTS = "cacheable_replacements";
        internal const String RESPONSE_EXTENSION = "extension";
        internal const String RESPONSE_CHECKPOINT = "checkpoint";
        internal const String RESPONSE_TPAT = "tpat";

        internal const String RESPONSE_SLEEP = "sleep";
        internal const String RESPONSE_SLEEPCODE = "sleepCode";
        internal const String RESPONSE_SLEEPCODE_PUBNOTFOUND = "pubNotFound";

        internal const string RESPONSE_SHOWCLOSE = "showClose";
        internal const string RESPONSE_SHOWCLOSEINCENTIVIZED = "showCloseIncentivized";

        // CTA
        internal const string RESPONSE_CTAOVERLAY = "cta_overlay";
        internal const string RESPONSE_CTA_ENABLED = "enabled";
        internal const string RESPONSE_CTA_CLICKAREA = "click_area";
        internal const string RESPONSE_CALLTOACTIONURL = "callToActionUrl";
        internal const string RESPONSE_CALLTOACTIONDEST = "callToActionDest";

        internal const string ADPART_VIDEO = "video";
        /// <summary>
        /// Same literal as RESPONSE_POSTBUNDLE, and ADPART_TEMPLATEURL below matches
        /// RESPONSE_TEMPLATEURL, so a comparison cannot tell an ad part name from a response key.
        /// </summary>
        internal const string ADPART_POSTBUNDLE = "postBundle";
        internal const string ADPART_TEMPLATEURL = "templateURL";

        internal const string TEMPLATESETTINGS_NORMAL_REPLACEMENTS_START_MUTED = "START_MUTED";

        internal const string DESIGN_FRAMEWORK_INDEX = "DESIGN_FRAMEWORK_INDEX";

        internal const string INCENTIVIZED_TITLE = "INCENTIVIZED_TITLE_TEXT";
        internal const string INCENTIVIZED_BODY = "INCENTIVIZED_BODY_TEXT";
        internal const string INCENTIVIZED_CLOSE = "INCENTIVIZED_CLOSE_TEXT";
        internal const string INCENTIVIZED_CONTINUE = "INCENTIVIZED_CONTINUE_TEXT";

        internal const string OPTED_IN = "opted_in";
        internal const string OPTED_OUT = "opted_out";

        /// <summary>
        /// Several command names share literals with USER_ACTION values ("download", "replay",
        /// "close"), and API_TPAT equals RESPONSE_TPAT, so which group applies must come from
        /// context, not from the string.
        /// </summary>
        internal const string API_DOWNLOAD = "download";
        internal const string API_REPLAY = "replay";
        internal const string API_PRIVACY = "privacy";
        internal const string API_CLOSE = "close";
        internal const string API_OPENPRIVACY = "openprivacy";
        internal const string API_TPAT = "tpat";
        internal const string API_OPEN = "open";
        internal const string API_SETORIENTATION = "setorientationproperties";
        internal const string API_ERROR = "error";
        internal const string API_USECUSTOMCLOSE = "usecustomclose";
        internal const string API_USECUSTOMPRIVACY = "usecustomprivacy";
        internal const string API_USERINTERACTION = "action";
        internal const string API_ACTIONWITHVALUE = "actionwithvalue";
        internal const string API_SUCCESSFULVIEW = "successfulview";

        internal const string API_CONSENTACTION = "consentaction";

        internal const string USER_ACTION_CTA = "cta";
        internal const string USER_ACTION_DOWNLOAD = "download";
        internal const string USER_ACTION_CLOSE = "close";
        internal const string USER_ACTION_REPLAY = "replay";
        internal const string USER_ACTION_BACK = "back";

        /// <summary>
        /// These are "muted" and "unmuted", not the "mute" and "unmute" of the TPAT constants, so
        /// the two sets do not match each other in a string comparison.
        /// </summary>
        internal const string USER_ACTION_MUTE = "muted";
        internal const string USER_ACTION_UNMUTE = "unmuted";

        internal const string APIPARAM_INVISIBLE = "invisible";
        internal const string APIPARAM_VISIBLE = "visible";
        internal const string APIPARAM_GONE = "gone";

        internal const string APIPARAM_PORTRAIT = "portrait";
        internal const string APIPARAM_LANDSCAPE = "landscape";
        internal const string APIPARAM_NONE = "none";
        internal const string APIPARAM_UNDEFINED = "undefined";

        /// <summary>
        /// Lowercase values, while bool.ToString() yields "True" and "False", so an ordinal
        /// comparison against a formatted bool never matches these.
        /// </summary>
        internal const string APIPARAM_TRUE = "true";
        internal const string APIPARAM_FALSE = "false";

        // ServiceInfo properties

        internal const string PROPERTYKEY_OS = "os";
        internal const string PROPERTYKEY_OSVERSION = "osVersion";
        internal const string PROPERTYKEY_OSVERSION_WIN10 = "Win10";
        internal const string PROPERTYKEY_OSVERSION_WINPHONE81 = "WinPhone81";
        internal const string PROPERTYKEY_OSVERSION_WIN81 = "Win81";
        internal const string PROPERTYKEY_SCREENSIZE = "screenSize";
        internal const string PROPERTYKEY_DEFAULTPOSITION = "defaultPosition";
        internal const string PROPERTYKEY_SUPPORTS = "supports";
        internal const string PROPERTYKEY_CURRENTPOSITION = "currentPosition";
        internal const string PROPERTYKEY_VERSION = "version";
        internal const string PROPERTYKEY_MAXSIZE = "maxSize";
        internal const string PROPERTYKEY_ENABLEBACKIMMEDIATELY = "enableBackImmediately";
        internal const string PROPERTYKEY_INCENTIVIZED = "incentivized";
        internal const string PROPERTYKEY_ISVIEWABLE = "isViewable";
        internal const string PROPERTYKEY_ORIENTATIONPROPERTIES = "orientationProperties";
        internal const string PROPERTYKEY_STATE = "state";
        internal const string PROPERTYKEY_EXPANDPROPERTIES = "expandProperties";
        internal const string PROPERTYKEY_RESIZEPROPERTIES = "resizeProperties";
        internal const string PROPERTYKEY_PLACEMENTTYPE = "placementType";

        internal const string PROPERTYKEY_GDPR_CONSENT_REQUIRED = "consentRequired";
        internal const string PROPERTYKEY_GDPR_CONSENT_TITLE_TEXT = "consentTitleText";
        internal const string PROPERTYKEY_GDPR_CONSENT_BODY_TEXT = "consentBodyText";
        internal const string PROPERTYKEY_GDPR_CONSENT_ACCEPT_BUTTON_TEXT = "consentAcceptButtonText";
        internal const string PROPERTYKEY_GDPR_CONSENT_DENY_BUTTON_TEXT = "consentDenyButtonText";

        internal const string SUPPORTSKEY_INLINEVIDEO = "inlineVideo";
        internal const string SUPPORTSKEY_SMS = "sms";
        internal const string SUPPORTSKEY_STOREPICTURE = "storePicture";
        internal const string SUPPORTSKEY_CALENDAR = "calendar";
        internal const string SUPPORTSKEY_TEL = "tel";

        internal const string SIZE_X = "x";
        internal const string SIZE_Y = "y";
        internal const string SIZE_HEIGHT = "height";
        internal const string SIZE_WIDTH = "width";

        /// <summary>
        /// Per HTTP, a Content-Encoding of gzip means the body is gzip-compressed and must be
        /// decompressed before parsing; header names compare case-insensitively, but this constant
        /// keeps its usual casing.
        /// </summary>
        internal const string HEADER_KEY_ENCODING = "Content-Encoding";
        internal const string HEADER_ENCODING_GZIP = "gzip";
        
        // Local data
        internal const string LOCALDATA_RELATIVE_HEADER = "/relativePath/";

        /// <summary>
        /// Worked out: 50 * 1024 * 1024 = 52,428,800 bytes, computed as an int constant that fits
        /// and is then widened to ulong; the init and ad thresholds are currently equal but are
        /// kept separate.
        /// </summary>
        internal const ulong MINIMUM_BYTES_FOR_INIT = (50 * 1024 * 1024);
        internal const ulong MINIMUM_BYTES_FOR_AD = 50 * 1024 * 1024;
        internal const string REQUEST_DISK_FREE_SPACE = "bytesAvailable";
        internal const string BATTERY_LEVEL = "batteryLevel";
        //This tells us if the Battery saver/optimization is on. This is not the reported battery level.
        internal const string BATTERY_OPTIMIZATION = "isBatterySaverEnabled";
        internal const string BATTERY_STATE = "batteryState";


        /// <summary>
        /// Two vocabularies: lowercase connection types here and uppercase connection names below,
        /// and "wifi" and "WIFI" differ only by case, so an ordinal comparison treats them as
        /// different values.
        /// </summary>
        internal const string CONNECTION_TYPE_MOBILE = "mobile";
        internal const string CONNECTION_TYPE_WIFI = "wifi";
        internal const string CONNECTION_UNKNOWN = "UNKNOWN";
        internal const string CONNECTION_WIFI = "WIFI";

        internal const string CONNECTION_EDGE = "EDGE";
        internal const string CONNECTION_GPRS = "GPRS";
        internal const string CONNECTION_CDMA = "CDMA";
        internal const string CONNECTION_1XRTT = "1xRTT";
        internal const string CONNECTION_3XRTT = "3xRTT";
        internal const string CONNECTION_UMB = "UMB";
        internal const string CONNECTION_EVDV = "1xEVDV";
        internal const string CONNECTION_IDEN = "IDEN";

        internal const string CONNECTION_UMTS = "UMTS";
        internal const string CONNECTION_EVDO = "EVDO_0";
        internal const string CONNECTION_EVDOA = "EVDO_A";
        internal const string CONNECTION_EVDOB = "EVDO_B";
        internal const string CONNECTION_HSDPA = "HSDPA";
        internal const string CONNECTION_HSUPA = "HSUPA";
        internal const string CONNECTION_HSPA = "HSPA";
        internal const string CONNECTION_EHRPD = "EHRPD";
        internal const string CONNECTION_HSPAP = "HSPAP";
        internal const string CONNECTION_LTE = "LTE";

        /// <summary>
        /// RESULT_NONE is 0, the default of an int, so an int field that was never assigned reads
        /// as none.
        /// </summary>
        internal const int RESULT_NONE = 0;
        internal const int RESULT_CONTINUE = 1;
        internal const int RESULT_CLOSE = 2;
    }
}

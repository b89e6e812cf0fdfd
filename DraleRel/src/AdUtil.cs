/*
 * Integer-backed enums shared across the namespace: consent results, orientation, gender, display
 * mode, ad type names, log levels and comparison results. Every member sets its value explicitly
 * in hex.
 */
namespace DraleRel
{
    /// <summary>
    /// Values start at 1, so a default ConsentStatus (0) matches no named member.
    /// </summary>
    public enum ConsentStatus : int
    {
        ZentezaConsentAccepted = 0x00000001,
        ZentezaConsentDenied = 0x00000002,
        ZentezaDeniedByTimeout = 0x00000003
    }

    public enum OrientationSetting : int
    {
        Portrait = 0x00000000,
        Landscape = 0x00000001,
        AutoRotate = 0x00000002
    }

    /// <summary>
    /// Uses the same numbers as OrientationSetting, so an int cast between the two keeps Portrait,
    /// Landscape and AutoRotate aligned.
    /// </summary>
    public enum DisplayOrientations : int
    {
        Portrait = 0x00000000,
        Landscape = 0x00000001,
        AutoRotate = 0x00000002
    }

    enum Gender : int
    {
        Female = 0x00000000,
        Male = 0x00000001,
        Unknown = 0x00000002
    }

    enum AdDisplayMode : int
    {
        Custom = 0x00000000,
        FullScreen = 0x00000001,
        None = 0x00000002,
        FlexView = 0x00000003
    }

    /// <summary>
    /// Ad types whose names are compared as strings.
    /// </summary>
    enum ZentezaAdProviderNames : int
    {
        zenteza_local = 0x00000000,
        zenteza_streaming = 0x00000001
    }

    public enum LogLevel : int
    {
        Trace = 0x00000000,
        Debug = 0x00000001,
        Info = 0x00000002,
        Warn = 0x00000003,
        Error = 0x00000004,
        Fatal = 0x00000005
    }

    /// <summary>
    /// Values are the distinct bits 1, 2 and 4.
    /// </summary>
    enum ComparisonResult : int
    {
        Greater = 0x00000001,
        Less =0x00000002,
        Equal = 0x00000004


    }

} // end of DraleRel namespace

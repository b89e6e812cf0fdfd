// Stand-in: namespaces of the Windows Runtime that DraleRel's files import (a using line) but take no
// member from; each holds only an internal marker so that the namespace exists.
namespace Windows.ApplicationModel.Email.DataProvider { internal static class NamespaceMarker { } }
namespace Windows.ApplicationModel.Resources.Core { internal static class NamespaceMarker { } }
namespace Windows.Data.Xml.Dom { internal static class NamespaceMarker { } }
namespace Windows.Devices.HumanInterfaceDevice { internal static class NamespaceMarker { } }
namespace Windows.Foundation.Diagnostics { internal static class NamespaceMarker { } }
namespace Windows.Media.Audio { internal static class NamespaceMarker { } }
namespace Windows.Media.MediaProperties { internal static class NamespaceMarker { } }
namespace Windows.Media.Playback { internal static class NamespaceMarker { } }
namespace Windows.Networking.BackgroundTransfer { internal static class NamespaceMarker { } }
namespace Windows.Security.Cryptography.Certificates { internal static class NamespaceMarker { } }
namespace Windows.Storage.Pickers { internal static class NamespaceMarker { } }
namespace Windows.System.Display { internal static class NamespaceMarker { } }
namespace Windows.System.Threading { internal static class NamespaceMarker { } }
namespace Windows.UI.Input.Inking { internal static class NamespaceMarker { } }
namespace Windows.UI.Notifications { internal static class NamespaceMarker { } }
namespace Windows.UI.Xaml.Data { internal static class NamespaceMarker { } }
namespace Windows.UI.Xaml.Markup { internal static class NamespaceMarker { } }
namespace Windows.UI.Xaml.Shapes { internal static class NamespaceMarker { } }

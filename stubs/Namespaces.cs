// Stand-in: namespaces of the host's libraries that LACN's files import but from which the
// compiled files use no type. They each hold one internal marker type so that the namespace exists in
// the stand-in assembly and the imports resolve.
namespace RemoteATFPDS { internal static class NamespaceMarker { } }
namespace Requests.SaveIllnessCertificate { internal static class NamespaceMarker { } }
namespace Utility_2._0 { internal static class NamespaceMarker { } }
namespace X1V1Common { internal static class NamespaceMarker { } }
namespace Logger { internal static class NamespaceMarker { } }
namespace Utility.CN { internal static class NamespaceMarker { } }
namespace Millennium.Security.SmartcardLibrary.CardEntry { internal static class NamespaceMarker { } }
namespace StandardExtendedTrace { internal static class NamespaceMarker { } }
namespace DAO_BASE { internal static class NamespaceMarker { } }

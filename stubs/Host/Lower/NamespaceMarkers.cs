// Stand-in markers for lower "cart" host namespaces that 004 imports but takes no type from (see README.md, "Stand-ins").
namespace MDCSToolBox.CAN { public static class NamespaceMarker { } }
namespace MDCSToolBox.Medulla.Chassis.SpecialCar { public static class NamespaceMarker { } }
namespace MDCSToolBox.Medulla.FEC.CAN { public static class NamespaceMarker { } }
namespace MDCSToolBox.Medulla.IO { public static class NamespaceMarker { } }
namespace Medulla.Types { public static class NamespaceMarker { } }
namespace MedullaCore.Core { public static class NamespaceMarker { } }

// Stand-in for the host program: the host lets the runtime plug-in reach its internal members
// (e.g. the setter of Connection.Status, which the runtime's connections override).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("HttpRuntime")]

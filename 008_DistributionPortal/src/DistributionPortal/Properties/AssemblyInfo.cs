using System.Runtime.CompilerServices;

// The library example (example/PortalControls.csproj) uses the internal ControlExtensions and AsyncProcess.
[assembly: InternalsVisibleTo("PortalControls")]

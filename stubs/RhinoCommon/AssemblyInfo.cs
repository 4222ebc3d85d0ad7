// Stand-in for RhinoCommon's assembly attributes: the stand-in Rhino program loads plug-ins through internal members.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RhinoHost")]

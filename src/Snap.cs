// The selection tool bars import the namespace Snap; the folder kind they compare is
// LDrawPathLibrary.PathType. The import needs the namespace to exist.
namespace Snap
{
}

// ConnFromPEFile imports the namespace Util and uses nothing from it (its helpers, such as
// Matrix4x4Util and Vector3Util, are global); the import needs the namespace to exist.
namespace Util
{
}

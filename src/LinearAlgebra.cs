// Import_File imports the namespace LinearAlgebra and uses nothing from it (the vector helpers it
// calls, Vector3Util, are global); the import needs the namespace to exist.
namespace LinearAlgebra
{
}

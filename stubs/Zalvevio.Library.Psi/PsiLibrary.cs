// Stand-in for the Zalvevio.Library.Psi namespace of an outside library; empty: the files name the namespace but use no type from it.
namespace Zalvevio.Library.Psi
{
	static class PsiLibrary
	{
	}
}

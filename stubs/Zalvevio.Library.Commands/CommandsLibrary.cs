// Stand-in for the Zalvevio.Library.Commands namespace of an outside library; empty: the files name the namespace but use no type from it.
namespace Zalvevio.Library.Commands
{
	static class CommandsLibrary
	{
	}
}

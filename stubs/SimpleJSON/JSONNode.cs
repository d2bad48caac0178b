// Stand-in for the SimpleJSON library's JSONNode (SimpleJSON); empty: the files name the namespace but use none of its members.
namespace SimpleJSON
{
	public abstract class JSONNode
	{
	}
}

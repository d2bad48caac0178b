// Stand-in for the EZObjectPools library's EZObjectPool (EZObjectPools); empty: the files name the namespace but use none of its members.
namespace EZObjectPools
{
	public class EZObjectPool
	{
	}
}

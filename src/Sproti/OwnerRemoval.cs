using HarmonyLib;
using Object = UnityEngine.Object;

namespace Sproti;

// Only the owner removes the object, so the request is passed on until it reaches the owner.
internal static class OwnerRemoval
{
	private const string Rpc = "Sproti_Remove";
	/// <summary>
	/// Caps forwarding so a request cannot bounce forever while ownership keeps moving.
	/// </summary>
	private const int MaxHops = 3;

	public static void Register(ZNetView nview, System.Action remove)
	{
		nview.Register<int>(Rpc, (sender, hops) => Handle(nview, remove, hops));
	}

	public static void Request(ZNetView nview)
	{
		if (nview && nview.IsValid())
		{
			nview.InvokeRPC(Rpc, 0);
		}
	}

	private static void Handle(ZNetView nview, System.Action remove, int hops)
	{
		if (!nview.IsValid())
		{
			return;
		}
		if (nview.IsOwner())
		{
			remove();
		}
		else if (nview.GetZDO().GetOwner() != 0 && hops < MaxHops)
		{
			nview.InvokeRPC(Rpc, hops + 1);
		}
	}
}

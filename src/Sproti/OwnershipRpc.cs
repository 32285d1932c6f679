/*
 * Gets ownership of a networked object for this client. It claims ownership directly when the
 * object has no owner, and otherwise sends a routed RPC to the owning peer. That peer gives up
 * ownership only for a container that is not in use. The handler is registered on every
 * Game.Start.
 */
using HarmonyLib;
using Object = UnityEngine.Object;

namespace Sproti;

internal static class OwnershipRpc
{
	private const string Name = "Sproti_RequestOwn";

	[HarmonyPatch(typeof(Game), nameof(Game.Start))]
	private static class Register
	{
		private static void Postfix() =>
			ZRoutedRpc.instance.Register<ZDOID>(Name, RPC_RequestOwn);
	}

	public static void Request(ZNetView nview)
	{
		// Does nothing when the view is invalid or this client already owns the object.
		if (!nview.IsValid() || nview.IsOwner())
		{
			return;
		}
		ZDO zdo = nview.GetZDO();
		if (!zdo.HasOwner())
		{
			nview.ClaimOwnership();
			return;
		}
		ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), Name, zdo.m_uid);
	}

	// The current owner hands over only containers, and never one that is in use.
	private static void RPC_RequestOwn(long sender, ZDOID id)
	{
		var zdo = ZDOMan.instance.GetZDO(id);
		// Ignored when this peer does not know the object or no longer owns it.
		if (zdo == null || !zdo.IsOwner())
		{
			return;
		}
		UnityEngine.GameObject instance = ZNetScene.instance.FindInstance(id);
		var container = instance ? instance.GetComponent<Container>() : null;
		if (!container || container.IsInUse())
		{
			return;
		}
		// Sends the current data to the requester before ownership passes to it.
		ZDOMan.instance.ForceSendZDO(sender, id);
		zdo.SetOwner(sender);
	}
}

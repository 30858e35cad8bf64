// Stand-in for the optional mod MultiUserChest (chest contents changed by requests to the chest's owner,
// so several players can use one chest): its plug-in id, the request and response types and the owner's
// handlers the plug-in reaches by name (MultiUserChest.IRequest, Request*/Request*Response with
// WriteToPackage, ContainerRPCHandler.RPC_Request* and FallbackResponse), the routed calls that carry
// them ("MUC_RequestItem*" and their "...Response"), and the player's side: a move-click of an item
// into the open chest, and a click or right click on one of its items, become these requests. Written
// from the plug-in's calls; loaded only when asked.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MultiUserChest
{
    [BepInPlugin(Guid, "MultiUserChest", "1.0.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.maxsch.valheim.MultiUserChest";

        private ZRoutedRpc _registered;

        public void Awake()
        {
            new Harmony(Guid).CreateClassProcessor(typeof(InventoryScreen)).Patch();
        }

        /// <summary>The routed calls are registered on each new network session.</summary>
        public void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registered)
            {
                return;
            }
            _registered = rpc;
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemAdd", ContainerRPCHandler.RPC_RequestItemAdd);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemRemove", ContainerRPCHandler.RPC_RequestItemRemove);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemConsume", ContainerRPCHandler.RPC_RequestItemConsume);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemMove", ContainerRPCHandler.RPC_RequestItemMove);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestDrop", ContainerRPCHandler.RPC_RequestDrop);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemAddResponse", ContainerHandler.RPC_AddResponse);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemRemoveResponse", ContainerHandler.RPC_RemoveResponse);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemConsumeResponse", ContainerHandler.RPC_Answered);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemMoveResponse", ContainerHandler.RPC_Answered);
            rpc.Register<ZDOID, ZPackage>("MUC_RequestItemDropResponse", ContainerHandler.RPC_Answered);
        }
    }

    /// <summary>A request to a chest's owner; it travels as its package.</summary>
    public interface IRequest
    {
        ZPackage WriteToPackage();
    }

    /// <summary>The owner's answer to a request.</summary>
    public interface IResponse
    {
        bool Success { get; }

        ZPackage WriteToPackage();

        /// <summary>Makes this the answer of a request that was not carried out: nothing changed, and
        /// whatever the request carried goes back to its sender.</summary>
        void Refuse(IRequest request);
    }

    /// <summary>One item in a package, in the game's own inventory format (null: no item).</summary>
    public static class ItemPackage
    {
        public static void Write(ZPackage pkg, ItemDrop.ItemData item)
        {
            var holder = new Inventory("", null, 1, 1);
            if (item != null)
            {
                holder.m_inventory.Add(item);
            }
            holder.Save(pkg);
        }

        public static ItemDrop.ItemData Read(ZPackage pkg)
        {
            var holder = new Inventory("", null, 1, 1);
            holder.Load(pkg);
            return holder.m_inventory.FirstOrDefault();
        }
    }

    /// <summary>Puts an item into the chest (at a slot, or anywhere with -1).</summary>
    public sealed class RequestChestAdd : IRequest
    {
        public ItemDrop.ItemData Item;
        public Vector2i Slot = new Vector2i(-1, -1);

        public RequestChestAdd(ItemDrop.ItemData item)
        {
            Item = item;
        }

        public RequestChestAdd(ZPackage package)
        {
            Item = ItemPackage.Read(package);
            Slot = new Vector2i(package.ReadInt(), package.ReadInt());
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            ItemPackage.Write(pkg, Item);
            pkg.Write(Slot.x);
            pkg.Write(Slot.y);
            return pkg;
        }
    }

    /// <summary>What did not go in comes back.</summary>
    public sealed class RequestChestAddResponse : IResponse
    {
        public bool Success { get; set; }
        public ItemDrop.ItemData Returned;

        public RequestChestAddResponse()
        {
        }

        public RequestChestAddResponse(ZPackage package)
        {
            Success = package.ReadBool();
            Returned = ItemPackage.Read(package);
        }

        public void Refuse(IRequest request)
        {
            Success = false;
            Returned = (request as RequestChestAdd)?.Item;
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Success);
            ItemPackage.Write(pkg, Returned);
            return pkg;
        }
    }

    /// <summary>Takes an amount of the item at a slot out of the chest.</summary>
    public sealed class RequestChestRemove : IRequest
    {
        public Vector2i Slot;
        public int Amount;

        public RequestChestRemove(Vector2i slot, int amount)
        {
            Slot = slot;
            Amount = amount;
        }

        public RequestChestRemove(ZPackage package)
        {
            Slot = new Vector2i(package.ReadInt(), package.ReadInt());
            Amount = package.ReadInt();
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Slot.x);
            pkg.Write(Slot.y);
            pkg.Write(Amount);
            return pkg;
        }
    }

    /// <summary>The items taken out, for the sender's inventory.</summary>
    public sealed class RequestChestRemoveResponse : IResponse
    {
        public bool Success { get; set; }
        public ItemDrop.ItemData Item;

        public RequestChestRemoveResponse()
        {
        }

        public RequestChestRemoveResponse(ZPackage package)
        {
            Success = package.ReadBool();
            Item = ItemPackage.Read(package);
        }

        public void Refuse(IRequest request)
        {
            Success = false;
            Item = null;
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Success);
            ItemPackage.Write(pkg, Item);
            return pkg;
        }
    }

    /// <summary>Uses up an amount of an item (by its name) from the chest, as crafting from it does.</summary>
    public sealed class RequestConsume : IRequest
    {
        public string Name;
        public int Amount;

        public RequestConsume(string name, int amount)
        {
            Name = name;
            Amount = amount;
        }

        public RequestConsume(ZPackage package)
        {
            Name = package.ReadString();
            Amount = package.ReadInt();
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Name ?? "");
            pkg.Write(Amount);
            return pkg;
        }
    }

    /// <summary>Moves an amount from one slot of the chest to another.</summary>
    public sealed class RequestMove : IRequest
    {
        public Vector2i From;
        public Vector2i To;
        public int Amount;

        public RequestMove(Vector2i from, Vector2i to, int amount)
        {
            From = from;
            To = to;
            Amount = amount;
        }

        public RequestMove(ZPackage package)
        {
            From = new Vector2i(package.ReadInt(), package.ReadInt());
            To = new Vector2i(package.ReadInt(), package.ReadInt());
            Amount = package.ReadInt();
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(From.x);
            pkg.Write(From.y);
            pkg.Write(To.x);
            pkg.Write(To.y);
            pkg.Write(Amount);
            return pkg;
        }
    }

    /// <summary>Drops an amount of the item at a slot on the ground beside the chest.</summary>
    public sealed class RequestDrop : IRequest
    {
        public Vector2i Slot;
        public int Amount;

        public RequestDrop(Vector2i slot, int amount)
        {
            Slot = slot;
            Amount = amount;
        }

        public RequestDrop(ZPackage package)
        {
            Slot = new Vector2i(package.ReadInt(), package.ReadInt());
            Amount = package.ReadInt();
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Slot.x);
            pkg.Write(Slot.y);
            pkg.Write(Amount);
            return pkg;
        }
    }

    /// <summary>Whether consume, move and drop were carried out, and how many items they touched.</summary>
    public abstract class DoneResponse : IResponse
    {
        public bool Success { get; set; }
        public int Amount;

        protected DoneResponse()
        {
        }

        protected DoneResponse(ZPackage package)
        {
            Success = package.ReadBool();
            Amount = package.ReadInt();
        }

        public void Refuse(IRequest request)
        {
            Success = false;
            Amount = 0;
        }

        public ZPackage WriteToPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Success);
            pkg.Write(Amount);
            return pkg;
        }
    }

    public sealed class RequestConsumeResponse : DoneResponse
    {
        public RequestConsumeResponse()
        {
        }

        public RequestConsumeResponse(ZPackage package) : base(package)
        {
        }
    }

    public sealed class RequestMoveResponse : DoneResponse
    {
        public RequestMoveResponse()
        {
        }

        public RequestMoveResponse(ZPackage package) : base(package)
        {
        }
    }

    public sealed class RequestDropResponse : DoneResponse
    {
        public RequestDropResponse()
        {
        }

        public RequestDropResponse(ZPackage package) : base(package)
        {
        }
    }

    /// <summary>The chest owner's side: each request is carried out on the chest's inventory and
    /// answered to its sender.</summary>
    public static class ContainerRPCHandler
    {
        /// <summary>The answer of a request that is not carried out (request may be null).</summary>
        public static T FallbackResponse<T>(IRequest request) where T : IResponse, new()
        {
            var response = new T();
            response.Refuse(request);
            return response;
        }

        private static Container Chest(ZDOID containerId)
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(containerId) : null;
            Container container = view != null ? view.GetComponentInChildren<Container>() : null;
            return container != null && view.IsOwner() ? container : null;
        }

        private static void Answer(long sender, string rpc, ZDOID containerId, IResponse response) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, rpc, containerId, response.WriteToPackage());

        public static void RPC_RequestItemAdd(long sender, ZDOID containerId, ZPackage package)
        {
            var request = new RequestChestAdd(package);
            Container chest = Chest(containerId);
            var response = FallbackResponse<RequestChestAddResponse>(request);
            if (chest != null && request.Item != null)
            {
                Inventory inventory = chest.GetInventory();
                ItemDrop.ItemData item = request.Item;
                bool placed = request.Slot.x >= 0
                    ? inventory.MoveItemToThis(null, item, item.m_stack, request.Slot.x, request.Slot.y) && item.m_stack <= 0
                    : inventory.AddItem(item);
                response.Success = true;
                response.Returned = placed || item.m_stack <= 0 ? null : item;
            }
            Answer(sender, "MUC_RequestItemAddResponse", containerId, response);
        }

        public static void RPC_RequestItemRemove(long sender, ZDOID containerId, ZPackage package)
        {
            var request = new RequestChestRemove(package);
            Container chest = Chest(containerId);
            var response = FallbackResponse<RequestChestRemoveResponse>(request);
            ItemDrop.ItemData item = chest != null ? chest.GetInventory().GetItemAt(request.Slot.x, request.Slot.y) : null;
            if (item != null && request.Amount > 0)
            {
                int amount = Mathf.Min(request.Amount, item.m_stack);
                ItemDrop.ItemData taken = item.Clone();
                taken.m_stack = amount;
                chest.GetInventory().RemoveItem(item, amount);
                response.Success = true;
                response.Item = taken;
            }
            Answer(sender, "MUC_RequestItemRemoveResponse", containerId, response);
        }

        public static void RPC_RequestItemConsume(long sender, ZDOID containerId, ZPackage package)
        {
            var request = new RequestConsume(package);
            Container chest = Chest(containerId);
            var response = FallbackResponse<RequestConsumeResponse>(request);
            if (chest != null && request.Amount > 0)
            {
                int amount = Mathf.Min(request.Amount, chest.GetInventory().CountItems(request.Name));
                chest.GetInventory().RemoveItem(request.Name, amount);
                response.Success = amount > 0;
                response.Amount = amount;
            }
            Answer(sender, "MUC_RequestItemConsumeResponse", containerId, response);
        }

        public static void RPC_RequestItemMove(long sender, ZDOID containerId, ZPackage package)
        {
            var request = new RequestMove(package);
            Container chest = Chest(containerId);
            var response = FallbackResponse<RequestMoveResponse>(request);
            ItemDrop.ItemData item = chest != null ? chest.GetInventory().GetItemAt(request.From.x, request.From.y) : null;
            if (item != null)
            {
                int before = item.m_stack;
                response.Success = chest.GetInventory().MoveItemToThis(chest.GetInventory(), item, request.Amount, request.To.x, request.To.y);
                response.Amount = before - Mathf.Max(0, item.m_stack);
            }
            Answer(sender, "MUC_RequestItemMoveResponse", containerId, response);
        }

        public static void RPC_RequestDrop(long sender, ZDOID containerId, ZPackage package)
        {
            var request = new RequestDrop(package);
            Container chest = Chest(containerId);
            var response = FallbackResponse<RequestDropResponse>(request);
            ItemDrop.ItemData item = chest != null ? chest.GetInventory().GetItemAt(request.Slot.x, request.Slot.y) : null;
            if (item != null && request.Amount > 0)
            {
                int amount = Mathf.Min(request.Amount, item.m_stack);
                ItemDrop.DropItem(item, amount, chest.transform.position + Vector3.up, Quaternion.identity);
                chest.GetInventory().RemoveItem(item, amount);
                response.Success = true;
                response.Amount = amount;
            }
            Answer(sender, "MUC_RequestItemDropResponse", containerId, response);
        }
    }

    /// <summary>The player's side: requests sent to the chest's owner, and their answers.</summary>
    public static class ContainerHandler
    {
        /// <summary>The answer last received, for the one who asked to read.</summary>
        public static string LastAnswer = "";

        private static long OwnerOf(Container container) => container.m_nview.GetZDO().GetOwner();

        /// <summary>Sends amount of the item from the player's inventory to the chest; it leaves the
        /// inventory now, and what the chest does not take comes back with the answer.</summary>
        public static bool AddItemToChest(Container container, Inventory from, ItemDrop.ItemData item, int amount)
        {
            amount = Mathf.Min(amount, item?.m_stack ?? 0);
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || amount <= 0)
            {
                return false;
            }
            ItemDrop.ItemData sent = item.Clone();
            sent.m_stack = amount;
            sent.m_equipped = false;
            from.RemoveItem(item, amount);
            ZRoutedRpc.instance.InvokeRoutedRPC(OwnerOf(container), "MUC_RequestItemAdd",
                container.m_nview.GetZDO().m_uid, new RequestChestAdd(sent).WriteToPackage());
            return true;
        }

        /// <summary>Asks the chest for amount of the item at its slot; it arrives with the answer.</summary>
        public static bool RemoveItemFromChest(Container container, ItemDrop.ItemData item, int amount)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || item == null || amount <= 0)
            {
                return false;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(OwnerOf(container), "MUC_RequestItemRemove",
                container.m_nview.GetZDO().m_uid, new RequestChestRemove(item.m_gridPos, amount).WriteToPackage());
            return true;
        }

        /// <summary>Whatever comes back goes into the player's inventory, or to the ground beside them.</summary>
        private static void Receive(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (item == null || item.m_stack <= 0 || player == null)
            {
                return;
            }
            if (!player.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        public static void RPC_AddResponse(long sender, ZDOID containerId, ZPackage package)
        {
            var response = new RequestChestAddResponse(package);
            LastAnswer = (response.Success ? "added" : "refused") + (response.Returned != null ? $", {response.Returned.m_stack} returned" : "");
            Receive(response.Returned);
        }

        public static void RPC_RemoveResponse(long sender, ZDOID containerId, ZPackage package)
        {
            var response = new RequestChestRemoveResponse(package);
            LastAnswer = response.Success ? $"removed {response.Item?.m_stack ?? 0}" : "refused";
            Receive(response.Item);
        }

        public static void RPC_Answered(long sender, ZDOID containerId, ZPackage package)
        {
            LastAnswer = package.ReadBool() ? "done " + package.ReadInt() : "refused";
        }
    }

    /// <summary>On the inventory screen, putting into and taking out of the open chest become requests
    /// to its owner instead of changing its inventory here.</summary>
    [HarmonyPatch]
    internal static class InventoryScreen
    {
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem)), HarmonyPrefix]
        private static bool Selected(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            Container chest = __instance.m_currentContainer;
            if (item == null || chest == null || Player.m_localPlayer == null)
            {
                return true;
            }
            if (grid == __instance.m_playerGrid && mod == InventoryGrid.Modifier.Move)
            {
                return !ContainerHandler.AddItemToChest(chest, Player.m_localPlayer.GetInventory(), item, item.m_stack);
            }
            if (grid == __instance.m_containerGrid)
            {
                return !ContainerHandler.RemoveItemFromChest(chest, item, mod == InventoryGrid.Modifier.Split ? 1 : item.m_stack);
            }
            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem)), HarmonyPrefix]
        private static bool RightClick(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            Container chest = __instance.m_currentContainer;
            if (item == null || grid != __instance.m_containerGrid || chest == null || Player.m_localPlayer == null)
            {
                return true;
            }
            return !ContainerHandler.RemoveItemFromChest(chest, item, 1);
        }
    }
}

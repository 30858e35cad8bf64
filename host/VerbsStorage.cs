// The storage area's player verbs: the open chest's screen (put, take, take all, stack all, list,
// close), each through the inventory screen's own methods as a click on it; and clicks on the
// clickable squares (cells) and rows (chips) of the plug-in's windows.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeTra.Host
{
    public static class VerbsStorage
    {
        /// <summary>
        /// Open is null whenever this is, so the code after an Open check uses Gui without checking
        /// it again.
        /// </summary>
        private static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// A chest counts as open only while the inventory screen is visible; a container left in
        /// m_currentContainer with the screen hidden gives null.
        /// </summary>
        private static Container Open => Gui != null && InventoryGui.IsVisible() ? Gui.m_currentContainer : null;

        /// <summary>The stacks of an item (prefab or display name), fullest first.</summary>
        private static List<ItemDrop.ItemData> Stacks(Inventory inventory, string name) =>
            inventory.GetAllItems()
                .Where(i => (i.m_dropPrefab != null && i.m_dropPrefab.name == name) || i.m_shared.m_name == name)
                .OrderByDescending(i => i.m_stack).ToList();

        [Verb("chest", ": lists the open chest's items")]
        private static void Chest(string[] args)
        {
            Container open = Open;
            if (open == null) { Verbs.Say("no chest open"); return; }
            // An empty chest prints "empty"; otherwise each stack is listed by prefab name, or by
            // display name when it has no drop prefab, so two stacks of one kind appear twice.
            Verbs.Say("chest " + open.GetHoverName() + ": " + (open.GetInventory().NrOfItems() == 0 ? "empty" : string.Join(", ",
                open.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab?.name ?? i.m_shared.m_name} x{i.m_stack}"))));
        }

        [Verb("close", ": closes the inventory screen and the chest open in it")]
        private static void Close(string[] args)
        {
            if (Gui == null || !InventoryGui.IsVisible()) { Verbs.Say("nothing open"); return; }
            Gui.Hide();
            Verbs.Say("closed");
            GameHost.Frame();
        }

        /// <summary>
        /// Put clicks on the player's grid and Take on the chest's, because Move must click the
        /// grid that holds the source stacks; the last argument is the word printed.
        /// </summary>
        [Verb("put", "<item> [n]: puts n (default: a stack) of an item from the inventory into the open chest")]
        private static void Put(string[] args) => Move(args, Verbs.Me.GetInventory(), Gui?.m_playerGrid, "put");

        [Verb("take", "<item> [n]: takes n (default: a stack) of an item out of the open chest")]
        private static void Take(string[] args) => Move(args, Open?.GetInventory(), Gui?.m_containerGrid, "took");

        // Stack by stack: a whole stack is a move-click, one item of the chest a right click, a
        // part of a stack the split dialog.
        private static void Move(string[] args, Inventory from, InventoryGrid grid, string done)
        {
            // For take, from is null when no chest is open; Open is checked as well, so put also
            // needs an open chest.
            if (Open == null || from == null) { Verbs.Say("no chest open"); return; }
            // With no item word the list stays empty and the verb stops with "no item there".
            List<ItemDrop.ItemData> stacks = args.Length > 0 ? Stacks(from, args[0]) : new List<ItemDrop.ItemData>();
            if (stacks.Count == 0) { Verbs.Say("no " + (args.Length > 0 ? args[0] : "item") + " there"); return; }
            // Counts use the fullest stack's shared name, so every stack of that kind is counted,
            // whichever name was typed.
            string name = stacks[0].m_shared.m_name;
            Inventory chest = Open.GetInventory();
            // The chest's count before the moves: the report prints the absolute change, which is
            // a rise for put and a fall for take.
            int before = chest.CountItems(name);
            // Without a count, one stack's worth is moved: the size of the fullest stack.
            int left = Verbs.Int(args, 1, stacks[0].m_stack);
            foreach (ItemDrop.ItemData item in stacks)
            {
                // Open is read again on each pass, so the loop ends if the screen stops showing a
                // chest.
                if (left <= 0 || Open == null) break;
                int had = from.CountItems(name);
                // Example: take 25 with stacks of 30 and 10. The 30 stack is more than 25, so the
                // split path moves 25 and left reaches 0. With take 35, the 30 stack goes whole by
                // a move-click, leaving 5 to split from the 10 stack.
                if (left >= item.m_stack)
                    Gui.OnSelectedItem(grid, item, item.m_gridPos, InventoryGrid.Modifier.Move);
                else if (left == 1 && grid == Gui.m_containerGrid)
                    Gui.OnRightClickItem(grid, item, item.m_gridPos);
                else
                {
                    // Fills in the split dialog's state as opening it on this stack would, with
                    // the slider at the amount, then confirms it.
                    Gui.m_splitItem = item;
                    Gui.m_splitInventory = from;
                    Gui.m_splitDialog.m_splitSlider.value = left;
                    Gui.OnSplitOk();
                }
                // What moved is measured as the drop in the source's count of that kind; when a
                // click moves nothing, the loop stops instead of trying the remaining stacks.
                int moved = had - from.CountItems(name);
                if (moved <= 0) break;
                left -= moved;
            }
            // Example: taking 25 from a chest that holds 30 leaves 5, and |5 - 30| prints x25. The
            // name printed is the one typed.
            Verbs.Say(done + " " + args[0] + " x" + System.Math.Abs(chest.CountItems(name) - before));
            GameHost.Frame();
        }

        /// <summary>The chest looked at, when no chest is open.</summary>
        private static Container Looked => Verbs.Target != null ? Verbs.Target.GetComponentInChildren<Container>() : null;

        [Verb("takeall", ": takes everything out of the open chest (with none open: asks the chest looked at, as for a tombstone)")]
        private static void TakeAll(string[] args)
        {
            if (Open != null)
            {
                // The chest's total item count before. If the chest is no longer open after
                // OnTakeAll, the count after is taken as 0, so every item is reported as taken.
                int before = Open.GetInventory().GetAllItems().Sum(i => i.m_stack);
                Gui.OnTakeAll();
                Verbs.Say("took " + (before - (Open?.GetInventory().GetAllItems().Sum(i => i.m_stack) ?? 0)) + " items");
            }
            else if (Looked != null)
            {
                // Without an open chest, the looked-at chest's own TakeAll is called and nothing
                // is counted, so only the request is reported.
                Looked.TakeAll();
                Verbs.Say("asked to take all");
            }
            else Verbs.Say("no chest open or looked at");
            GameHost.Frame();
        }

        [Verb("stackall", ": puts the inventory's items onto the stacks of the same kind in the open chest (with none open: the chest looked at, as a quick-stack)")]
        private static void StackAll(string[] args)
        {
            // An open chest takes precedence over the one looked at.
            Container chest = Open ?? Looked;
            if (chest == null) { Verbs.Say("no chest open or looked at"); return; }
            chest.StackAll();
            Verbs.Say("asked to stack");
            GameHost.Frame();
        }

        /// <summary>The clickable squares ("Cell") and rows ("Chip") on screen, with their labels.</summary>
        private static IEnumerable<(string kind, string label, GameObject go)> Clickables()
        {
            // Jotunn's front GUI canvas holds the plug-in's windows; without it nothing is listed.
            GameObject front = Jotunn.Managers.GUIManager.CustomGUIFront;
            if (front == null) yield break;
            // The false argument leaves out inactive objects, so hidden windows give no
            // clickables.
            foreach (Transform t in front.GetComponentsInChildren<Transform>(false))
            {
                // Only objects named exactly Cell or Chip that have a click handler count.
                if ((t.name != "Cell" && t.name != "Chip") || t.GetComponent<IPointerClickHandler>() == null) continue;
                // The icon is the first active image with a sprite below the object, skipping any
                // image on the object itself.
                Image icon = t.GetComponentsInChildren<Image>(false).FirstOrDefault(i => i.gameObject != t.gameObject && i.sprite != null);
                string text = t.GetComponentsInChildren<Text>(false).Select(x => x.text).FirstOrDefault(x => !string.IsNullOrEmpty(x));
                // A chip is named by its text; a square by its icon, or its text when it has none.
                string label = t.name == "Chip" ? text ?? icon?.sprite.name : icon?.sprite.name ?? text;
                // A clickable with neither an icon nor a text gets an empty label.
                yield return (t.name == "Chip" ? "chip" : "cell", label ?? "", t.gameObject);
            }
        }

        [Verb("cells", ": lists the clickable squares (cells) and rows (chips) on screen")]
        private static void Cells(string[] args)
        {
            foreach (var (kind, label, go) in Clickables())
            {
                // The other non-empty texts under the object, besides its label, are shown after a
                // bar.
                string more = string.Join(" ", go.GetComponentsInChildren<Text>(false).Select(x => x.text).Where(x => !string.IsNullOrEmpty(x) && x != label));
                Verbs.Say($"[{kind}] {label}" + (more.Length > 0 ? " | " + more : ""));
            }
        }

        [Verb("cell", "<label> [n] [right]: clicks the (n-th) square on screen with that item or icon name (right: a right click)")]
        private static void Cell(string[] args) => ClickOn("cell", args);

        [Verb("chip", "<label> [n] [right]: clicks the (n-th) row on screen with that label (a category, an instance)")]
        private static void Chip(string[] args) => ClickOn("chip", args);

        private static void ClickOn(string kind, string[] args)
        {
            var words = args.ToList();
            // Trailing words are options. In "Iron 2 right", right is removed, then 2 becomes nth
            // and is removed, leaving the label Iron. A lone word is always the label, and 0 or a
            // negative number stays in the label.
            bool right = words.Count > 1 && words[words.Count - 1] == "right";
            if (right) words.RemoveAt(words.Count - 1);
            int nth = words.Count > 1 && int.TryParse(words[words.Count - 1], out int n) && n > 0 ? n : 1;
            // A trailing 1 is dropped too, since nth is 1 either way.
            if (nth > 1 || (words.Count > 1 && words[words.Count - 1] == "1")) words.RemoveAt(words.Count - 1);
            string label = string.Join(" ", words);
            var all = Clickables().Where(c => c.kind == kind).ToList();
            // An exact match is tried first (ordinal, after Verbs.Words), taking the nth hit; only
            // when none is found is a case-insensitive prefix tried with the same nth.
            var hit = all.Where(c => Verbs.Words(c.label) == label).Skip(nth - 1).FirstOrDefault();
            // A default tuple has a null go, which marks no hit.
            if (hit.go == null) hit = all.Where(c => Verbs.Words(c.label).StartsWith(label, System.StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault();
            if (hit.go == null) { Verbs.Say("no " + kind + " " + label); return; }
            var click = new PointerEventData { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
            // Every click handler on the object gets the same event, with only the button set.
            foreach (IPointerClickHandler handler in hit.go.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(click);
            Verbs.Say((right ? "right-clicked " : "clicked ") + kind + " " + hit.label);
            GameHost.Frame();
        }
    }
}

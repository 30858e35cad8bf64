/*
 * Builds Valheim-styled uGUI elements and converts rich text for them. Every factory creates a
 * GameObject that already has a RectTransform under the given parent and attaches layout
 * components, so position and size come from the enclosing layout groups rather than fixed
 * coordinates. Chip and Cell attach a UiCell, which keeps the background tints and swaps them on
 * pointer events; it creates its corner label and marker on demand through CellCorner and
 * CellMarker. UiRichText walks a string one tag at a time with ParseTag, rebuilds colour and size
 * tags through UiColor and UiSize, and keeps a stack of open tags so its output stays well nested.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeTra.UI
{
  // UI toolkit custom elements are built from. Positions come from anchors and layout
  // components rather than fixed pixel placement, and text uses Valheim's own fonts and
  // palette through GUIManager.
  internal static class Ui
  {
    /// <summary>
    /// Beige and Orange are read from GUIManager.Instance once, when the type is first initialised,
    /// so later palette changes are not picked up.
    /// </summary>
    internal static readonly Color Beige = GUIManager.Instance.ValheimBeige;
    internal static readonly Color Orange = GUIManager.Instance.ValheimOrange;
    internal static readonly Color Muted = new(0.72f, 0.70f, 0.65f);
    internal static readonly Color Good = new(0.55f, 0.85f, 0.45f);
    internal static readonly Color Bad = new(0.90f, 0.40f, 0.35f);
    internal static readonly Color BoxColor = new(0f, 0f, 0f, 0.35f);
    internal static readonly Color CellColor = new(0f, 0f, 0f, 0.45f);
    /// <summary>
    /// CellHover and CellSelected feed UiCell.SetSelected; a selected cell uses CellSelected for
    /// both states, so it shows no hover change.
    /// </summary>
    internal static readonly Color CellHover = new(0.25f, 0.20f, 0.12f, 0.7f);
    internal static readonly Color CellSelected = new(0.45f, 0.3f, 0.08f, 0.8f);

    /// <summary>
    /// The cast throws if the object lacks a RectTransform; objects made by Node always have one.
    /// </summary>
    internal static RectTransform Rect(GameObject go) => (RectTransform)go.transform;

    /// <summary>
    /// Left, top, right and bottom are insets from the parent's edges. Stretch(rt, 2, 0, 4, 2)
    /// gives offsetMin (2, 2) and offsetMax (-4, 0).
    /// </summary>
    internal static void Stretch(RectTransform rt, float left = 0f, float top = 0f, float right = 0f,
      float bottom = 0f)
    {
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.pivot = new Vector2(0.5f, 0.5f);
      rt.offsetMin = new Vector2(left, bottom);
      // The top-right offset is negated so that positive inputs move the edges inward.
      rt.offsetMax = new Vector2(-right, -top);
    }

    internal static GameObject Node(string name, Transform parent)
    {
      var go = new GameObject(name, typeof(RectTransform));
      // worldPositionStays is false, so the node keeps its local values and lives in the parent's
      // coordinate space instead of holding its world position.
      go.transform.SetParent(parent, false);
      return go;
    }

    // Preferred size for layout groups; a negative dimension leaves that axis to the
    // group's defaults (fill / natural size).
    internal static LayoutElement Layout(GameObject go, float width = -1f, float height = -1f,
      float flexWidth = -1f)
    {
      // An existing LayoutElement is reused, so repeated calls add settings to the same component.
      var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
      // Min and preferred are both set, so a layout group cannot shrink the element below the
      // requested size.
      if (width >= 0f) { le.preferredWidth = width; le.minWidth = width; }
      if (height >= 0f) { le.preferredHeight = height; le.minHeight = height; }
      // A flexWidth of 0 pins the width; 1 lets the element take leftover row space.
      if (flexWidth >= 0f) le.flexibleWidth = flexWidth;
      return le;
    }

    // Native Valheim text styled through GUIManager.
    internal static Text Label(Transform parent, string text, int size = 18, Color? color = null,
      TextAnchor align = TextAnchor.MiddleLeft, bool bold = true)
    {
      var go = Node("Text", parent);
      var label = go.AddComponent<Text>();
      GUIManager.Instance.ApplyTextStyle(label,
        bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
        color ?? Beige, size);

      label.supportRichText = true;
      label.alignment = align;
      // Long text wraps onto new lines and may run past the bottom of its rect instead of being
      // cut off.
      label.horizontalOverflow = HorizontalWrapMode.Wrap;
      label.verticalOverflow = VerticalWrapMode.Overflow;
      label.text = text;
      return label;
    }

    // Children keep their preferred sizes and are aligned within the row.
    internal static GameObject Row(Transform parent, float spacing = 8f,
      TextAnchor align = TextAnchor.MiddleLeft)
    {
      var go = Node("Row", parent);
      var group = go.AddComponent<HorizontalLayoutGroup>();
      group.spacing = spacing;
      group.childAlignment = align;
      // The group sizes children from their min and preferred sizes but never stretches them to
      // fill the row.
      group.childControlWidth = true;
      group.childControlHeight = true;
      group.childForceExpandWidth = false;
      group.childForceExpandHeight = false;
      return go;
    }

    internal static GameObject Column(Transform parent, float spacing = 4f, int padding = 0)
    {
      var go = Node("Column", parent);
      var group = go.AddComponent<VerticalLayoutGroup>();
      group.spacing = spacing;
      group.padding = new RectOffset(padding, padding, padding, padding);
      group.childControlWidth = true;
      group.childControlHeight = true;
      // Children are stretched across the column's width, while each keeps its own preferred
      // height.
      group.childForceExpandWidth = true;
      group.childForceExpandHeight = false;
      return go;
    }

    // Padded, tinted container around a column of children.
    internal static GameObject Box(Transform parent, Color? tint = null)
    {
      // Spacing is 4 and the padding is 10 on every side.
      var go = Column(parent, 4f, 10);
      var image = go.AddComponent<Image>();
      image.color = tint ?? BoxColor;
      return go;
    }

    // Valheim-styled button from GUIManager, sized for use inside a layout group.
    internal static Button Button(Transform parent, string label, float width, UnityAction onClick,
      float height = 34f, bool interactable = true)
    {
      var go = GUIManager.Instance.CreateButton(label, parent, Vector2.zero, Vector2.zero,
        Vector2.zero, width, height);
      // The button is placed with zero anchors and position, so this LayoutElement is what
      // actually sizes it inside a group. A flexible width of 0 keeps it at exactly the given
      // width.
      Layout(go, width, height, 0f);

      var button = go.GetComponent<Button>();
      if (onClick != null)
        button.onClick.AddListener(onClick);
      button.interactable = interactable;

      // Rich text is enabled so labels can carry colour or size tags.
      var text = go.GetComponentInChildren<Text>();
      if (text != null)
        text.supportRichText = true;
      return button;
    }

    // Valheim-styled InputField with a fixed height; a width <= 0 lets it flex.
    internal static InputField Input(Transform parent, string placeholder, float width,
      string value, Action<string> onChange, InputField.ContentType type = InputField.ContentType.Standard,
      int maxLength = 0)
    {
      var go = GUIManager.Instance.CreateInputField(parent, Vector2.zero, Vector2.zero, Vector2.zero,
        type, placeholder, 16, width, 32f);
      // With width 0 the preferred and min width become 0 and the flexible width becomes 1, so the
      // field takes the spare row space. Any positive width is fixed.
      Layout(go, width, 32f, width <= 0f ? 1f : 0f);

      var input = go.GetComponent<InputField>();
      // The default maxLength of 0 means InputField applies no character limit.
      input.characterLimit = maxLength;
      // The initial text is assigned before the listener is attached, so setting it does not fire
      // onChange.
      input.text = value ?? "";
      if (onChange != null)
        input.onValueChanged.AddListener(v => onChange(v));
      return input;
    }

    // A square sprite slot; preserveAspect letterboxes the sprite inside it.
    internal static Image Icon(Transform parent, Sprite sprite, float size = 32f)
    {
      var go = Node("Icon", parent);
      var image = go.AddComponent<Image>();
      image.sprite = sprite;
      image.preserveAspect = true;
      // A null sprite would draw as a white block, so the empty slot is made transparent instead.
      image.color = sprite != null ? Color.white : Color.clear;
      Layout(go, size, size, 0f);
      return image;
    }

    // Flexible space inside a layout group.
    internal static void Spacer(Transform parent, float height = -1f, bool flexible = false)
    {
      var go = Node("Spacer", parent);
      // With the default height, no height is set. The flexible width pushes later siblings in a
      // Row to the far end.
      var le = Layout(go, height: height);
      if (flexible)
        le.flexibleWidth = 1f;
    }

    // Fill bar that turns green once complete.
    internal static void ProgressBar(Transform parent, float fraction, string text, float height = 22f)
    {
      // The bar is Good (green) when fraction is 1 or more, and Orange otherwise.
      FillBar(parent, fraction, text, fraction >= 1f ? Good : Orange, height);
    }

    // Coloured fill bar with centred text.
    internal static GameObject FillBar(Transform parent, float fraction, string text, Color color, float height = 18f)
    {
      var bar = Node("Progress", parent);
      Layout(bar, height: height);

      var back = bar.AddComponent<Image>();
      back.color = new Color(0, 0, 0, 0.55f);

      var fill = Node("Fill", bar.transform);
      var fillRect = Rect(fill);
      fillRect.anchorMin = Vector2.zero;
      // The fill's right anchor tracks the fraction. A value of 0.4 covers 40% of the bar minus
      // the 2-unit inset, values above 1 fill it, and negative values leave it empty.
      fillRect.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
      fillRect.offsetMin = new Vector2(2f, 2f);
      fillRect.offsetMax = new Vector2(-2f, -2f);
      var fillImage = fill.AddComponent<Image>();
      fillImage.color = color;
      // Only the dark background image receives pointer events; the fill and the label let them
      // through.
      fillImage.raycastTarget = false;

      // The text size is 14 for bars at least 20 high and 13 below that, so the ProgressBar
      // default of 22 gets 14 and the FillBar default of 18 gets 13.
      var label = Label(bar.transform, text, size: height >= 20 ? 14 : 13, color: Color.white,
        align: TextAnchor.MiddleCenter, bold: true);
      label.raycastTarget = false;
      Stretch(Rect(label.gameObject), 0f, 0f, 0f, 0f);

      return bar;
    }

    // A wrapping, fixed-cell grid container. The group manages child sizes, so cells
    // added afterwards share the same cellSize.
    internal static GameObject Grid(Transform parent, Vector2 cell, float spacing = 6f)
    {
      var go = Node("Grid", parent);
      var group = go.AddComponent<GridLayoutGroup>();
      group.cellSize = cell;
      group.spacing = new Vector2(spacing, spacing);
      group.startCorner = GridLayoutGroup.Corner.UpperLeft;
      group.startAxis = GridLayoutGroup.Axis.Horizontal;
      group.childAlignment = TextAnchor.UpperLeft;
      // With a Flexible constraint, the number of columns follows from the grid's current width,
      // the cell size and the spacing.
      group.constraint = GridLayoutGroup.Constraint.Flexible;
      return go;
    }

    // A wide selectable button for list rows: an icon, a label filling the remainder, and
    // an optional right-aligned text (price, level, status). Pointer events come from
    // UiCell, so hover and click feedback match the square cells.
    internal static UiCell Chip(Transform parent, Sprite icon, string text, string right,
      bool selected, Action<PointerEventData.InputButton> onClick, float height = 34f,
      Color? tint = null)
    {
      var go = Node("Chip", parent);
      // A chip takes the full row width and a fixed height.
      Layout(go, height: height, flexWidth: 1f);

      var row = go.AddComponent<HorizontalLayoutGroup>();
      row.padding = new RectOffset(6, 8, 3, 3);
      row.spacing = 6f;
      row.childAlignment = TextAnchor.MiddleLeft;
      row.childControlWidth = true;
      row.childControlHeight = true;
      row.childForceExpandWidth = false;
      row.childForceExpandHeight = false;

      // Background must be assigned before SetSelected, or the initial tint would not show until
      // the first hover.
      var cell = go.AddComponent<UiCell>();
      // This Image is the chip's only raycast target, because the icon and labels below turn
      // theirs off. Every click and hover therefore reaches UiCell.
      cell.Background = go.AddComponent<Image>();
      cell.OnClick = onClick;
      cell.SetSelected(selected);

      // The icon is 8 smaller than the row, so 26 at the default height of 34.
      Icon(go.transform, icon, height - 8f).raycastTarget = false;

      var label = Label(go.transform, text, size: 16,
        color: tint, align: TextAnchor.MiddleLeft, bold: true);
      label.raycastTarget = false;
      // Best fit shrinks long text from 16 down to 11, and truncation stops it spilling below the
      // chip.
      label.resizeTextForBestFit = true;
      label.resizeTextMinSize = 11;
      label.resizeTextMaxSize = 16;
      label.verticalOverflow = VerticalWrapMode.Truncate;
      Layout(label.gameObject, height: height - 6f, flexWidth: 1f);

      if (!string.IsNullOrEmpty(right))
      {
        var rightLabel = Label(go.transform, right, size: 15,
          color: tint ?? Color.white, align: TextAnchor.MiddleRight);
        rightLabel.raycastTarget = false;
        // The right-hand text has a fixed width of 64 and does not flex, so the main label absorbs
        // any width changes.
        Layout(rightLabel.gameObject, width: 64f, flexWidth: 0f);
      }

      return cell;
    }

    // A selectable square cell with an icon (or a text fallback when the sprite is
    // missing), an optional corner label and an optional marker.
    internal static UiCell Cell(Transform parent, Sprite icon, string corner, float size,
      bool selected, Action<PointerEventData.InputButton> onClick, string text = null,
      bool marker = false)
    {
      var go = Node("Cell", parent);
      // Cells are fixed squares that do not flex.
      Layout(go, size, size, 0f);

      var cell = go.AddComponent<UiCell>();
      cell.Background = go.AddComponent<Image>();
      cell.OnClick = onClick;
      cell.SetSelected(selected);

      if (icon != null)
      {
        var iconGo = Node("Icon", go.transform);
        var image = iconGo.AddComponent<Image>();
        image.sprite = icon;
        image.preserveAspect = true;
        image.raycastTarget = false;
        // The icon inset is 12% of the cell, but at least 3: a 64-unit cell gets 7.68 and a
        // 20-unit cell gets 3.
        var pad = Mathf.Max(3f, size * 0.12f);
        Stretch(Rect(iconGo), pad, pad, pad, pad);
      }
      else if (!string.IsNullOrEmpty(text))
      {
        var label = Label(go.transform, text, size: size >= 56 ? 15 : 13, color: Beige,
          align: TextAnchor.MiddleCenter, bold: true);
        label.raycastTarget = false;
        Stretch(Rect(label.gameObject), 2f, 2f, 2f, 2f);
      }

      // Size must be set before SetCorner, because CellCorner uses it to choose the corner label's
      // font size.
      cell.Size = size;
      cell.SetCorner(corner);
      cell.SetMarker(marker);
      return cell;
    }

    // Valheim's own hover mechanism: the tooltip prefab of the inventory grid elements.
    internal static void Tooltip(GameObject go, string topic, string text)
    {
      // The tooltip prefab is borrowed from the inventory grid; if that GUI does not exist yet, no
      // tooltip is attached.
      var prefab = TooltipPrefab();
      if (prefab == null)
        return;
      var tip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
      tip.m_tooltipPrefab = prefab;
      // Null topic or text becomes an empty string.
      tip.Set(topic ?? "", text ?? "", null, default);
    }

    private static GameObject TooltipPrefab()
    {
      var inv = InventoryGui.instance;
      // Each step of the chain is null-checked, so a missing inventory, grid or element prefab
      // yields null rather than an exception.
      var entry = inv != null && inv.m_playerGrid != null ? inv.m_playerGrid.m_elementPrefab : null;
      var tip = entry != null ? entry.GetComponent<UITooltip>() : null;
      return tip != null ? tip.m_tooltipPrefab : null;
    }

    // Outlined corner label on a cell, at the bottom-right.
    internal static Text CellCorner(Transform cell, string text, float size)
    {
      // The text size is 15 for cells at least 56 wide and 12 otherwise.
      var label = Label(cell, text, size: size >= 56 ? 15 : 12, color: Color.white,
        align: TextAnchor.LowerRight);
      label.raycastTarget = false;
      // Overflow keeps short counts on one line even in narrow cells instead of wrapping them.
      label.horizontalOverflow = HorizontalWrapMode.Overflow;
      label.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
      // The label is inset 2 from the left, 4 from the right and 2 from the bottom, and its
      // alignment puts the text in that corner.
      Stretch(Rect(label.gameObject), 2f, 0f, 4f, 2f);
      return label;
    }

    internal static GameObject CellMarker(Transform cell)
    {
      var marker = Node("Marker", cell);
      var rt = Rect(marker);
      // The marker is a 9 by 9 orange square pinned to the top-left corner, 3 units in from each
      // edge.
      rt.anchorMin = new Vector2(0f, 1f);
      rt.anchorMax = new Vector2(0f, 1f);
      rt.pivot = new Vector2(0f, 1f);
      rt.anchoredPosition = new Vector2(3f, -3f);
      rt.sizeDelta = new Vector2(9f, 9f);
      var image = marker.AddComponent<Image>();
      image.color = Orange;
      image.raycastTarget = false;
      return marker;
    }

    // Scroll list filling the parent slot, built from GUIManager's Valheim scroll view.
    // The returned content column keeps a ContentSizeFitter so it grows with its children.
    internal static Transform Scroll(Transform parent, out ScrollRect scroll, float gap = 6f)
    {
      var scrollView = GUIManager.Instance.CreateScrollView(parent, false, true, 8f, 5f,
        GUIManager.Instance.ValheimScrollbarHandleColorBlock,
        new Color(0f, 0f, 0f, 0.2f), 100f, 100f);
      // The scroll view flexes in both directions with a minimum height of 60, so it fills
      // whatever space the pane leaves.
      var slot = Layout(scrollView, flexWidth: 1f);
      slot.flexibleHeight = 1f;
      slot.minHeight = 60f;

      scroll = scrollView.GetComponentInChildren<ScrollRect>();
      scroll.scrollSensitivity = 30f;
      Stretch((RectTransform)scroll.transform, 0f, 0f, 0f, 0f);

      var content = scroll.content;
      // Content is anchored across the top with its pivot at the top edge. As the fitter raises
      // its height, it grows downward from the top of the viewport.
      content.anchorMin = new Vector2(0f, 1f);
      content.anchorMax = new Vector2(1f, 1f);
      content.pivot = new Vector2(0.5f, 1f);
      content.anchoredPosition = Vector2.zero;
      // A zero width delta with stretched horizontal anchors makes the content exactly as wide as
      // its parent.
      content.sizeDelta = new Vector2(0f, content.sizeDelta.y);
      // When the ScrollRect has no viewport assigned, the content's parent is used instead.
      var viewportRect = scroll.viewport != null ? scroll.viewport : (RectTransform)content.parent;
      // The viewport leaves a 14-unit strip uncovered at the right edge.
      Stretch(viewportRect, 0f, 0f, 14f, 0f);

      var group = content.GetComponent<VerticalLayoutGroup>()
        ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
      group.spacing = gap;
      group.padding = new RectOffset(6, 6, 6, 6);
      group.childControlWidth = true;
      group.childControlHeight = true;
      group.childForceExpandWidth = true;
      group.childForceExpandHeight = false;

      var fitter = content.GetComponent<ContentSizeFitter>()
        ?? content.gameObject.AddComponent<ContentSizeFitter>();
      // The content height becomes the sum of its children's preferred heights, which sets the
      // scroll range. The width is left to the anchors.
      fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
      fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

      return content;
    }

    // Vertical panel slot; width <= 0 lets it flex. All inner column content is padded
    // away from the frame edges.
    internal static Transform Pane(Transform parent, float width = 0f, Color? tint = null)
    {
      var go = Column(parent, 6f, 6);
      var image = go.AddComponent<Image>();
      image.color = tint ?? BoxColor;
      // A positive width is fixed and does not flex. Otherwise no preferred width is set and the
      // pane takes a share of the spare width.
      var le = Layout(go, width: width > 0 ? width : -1f, flexWidth: width > 0 ? 0f : 1f);
      le.flexibleHeight = 1f;
      return go.transform;
    }

    // ---------------------------------------------------------------------------
    // Rich text with proportional size tags.
    //
    // - '%' and 'em' sizes are converted to absolute sizes relative to baseSize.
    // - Sizes are clamped to a range around baseSize.
    // - Tags with no recognised value are dropped, unknown paired tags still close
    //   correctly, and text that only looks like a tag stays literal.
    internal static string UiRichText(string text, int baseSize)
    {
      // Null becomes an empty string. Text with no '<' is returned unchanged without building
      // anything.
      if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0)
        return text ?? "";

      var sb = new System.Text.StringBuilder(text.Length);
      // Each entry pairs a tag name with the opening text actually written. A null opening marks a
      // recognised paired tag that produced no output, kept only so its closing tag is swallowed.
      var stack = new List<(string Tag, string Opening)>();
      int cursor = 0;
      while (cursor < text.Length)
      {
        // A '<' that does not parse as a tag is copied as a literal character.
        if (text[cursor] != '<' || !ParseTag(text, cursor, out int end, out bool closing,
          out string name, out string value))
        {
          sb.Append(text[cursor]);
          cursor++;
          continue;
        }

        cursor = end + 1;
        if (closing)
        {
          // A closing tag matches the most recent open tag of the same name; a closing tag with no
          // match is dropped. For example, "<b><color=red>x</b>y" becomes
          // "<b><color=red>x</color></b><color=red>y</color>".
          int index = stack.FindLastIndex(t => t.Tag == name);
          if (index >= 0)
          {
            // Every tag above the match is closed first, top-down, so the output stays properly
            // nested.
            for (int i = stack.Count - 1; i >= index; i--)
              if (stack[i].Opening != null)
                sb.Append("</").Append(stack[i].Tag).Append('>');
            stack.RemoveAt(index);
            // The tags that were above the removed one are reopened in their original order, so
            // their spans continue after the closed tag.
            for (int i = index; i < stack.Count; i++)
              if (stack[i].Opening != null)
                sb.Append(stack[i].Opening);
          }
          continue;
        }

        if (name == "br")
          sb.Append('\n');
        else if (name == "pos")
          // No positioning support: approximated as a wide space gap.
          sb.Append("   ");
        else
        {
          // b and i are re-emitted bare, dropping any attributes, while color and size are
          // rebuilt. Every other tag gets a null opening, so paired tags such as u are tracked but
          // not written, and single tags other than br and pos vanish.
          string opening = name == "b" || name == "i" ? "<" + name + ">"
            : name == "color" ? UiColor(value)
            : name == "size" ? UiSize(value, baseSize) : null;
          // A colour or size tag that fails validation still has a null opening. Because color and
          // size are paired, it is pushed anyway, and its closing tag is consumed silently.
          if (opening != null)
            sb.Append(opening);
          if (opening != null || PairedTags.Contains(name))
            stack.Add((name, opening));
        }
      }

      // Tags left open at the end are closed in reverse order, but only those whose opening was
      // written.
      for (int i = stack.Count - 1; i >= 0; i--)
        if (stack[i].Opening != null)
          sb.Append("</").Append(stack[i].Tag).Append('>');

      return sb.ToString();
    }

    // Finds the extent of one tag; ok=false means the '<' is literal text.
    private static bool ParseTag(string text, int start, out int end, out bool closing,
      out string name, out string value)
    {
      name = value = null;
      closing = false;
      // The tag ends at the first '>' after the '<'. If there is none, the '<' stays literal.
      end = text.IndexOf('>', start + 1);
      if (end < 0)
        return false;

      int p = start + 1;
      // A '/' right after the '<' marks a closing tag, and the name starts one character later.
      if (p < end && text[p] == '/') { closing = true; p++; }
      // Whitespace after '<', or another '<' before the '>', means literal text
      // ("a < b > c"), not a tag.
      if (p >= end || char.IsWhiteSpace(text[p]) || text.IndexOf('<', p, end - p) >= 0)
        return false;
      // Leading whitespace was already rejected, so the trim only removes trailing spaces, as in
      // "<b >".
      string content = text.Substring(p, end - p).Trim();

      // The shorthand "<#rrggbb>" is treated as an opening colour tag. A closing form such as
      // "</#...>" is left literal.
      if (content[0] == '#')
      {
        if (closing) return false;
        name = "color";
        value = content;
        return true;
      }

      // The name runs to the first '=' or space and is lowercased. A value is taken only after
      // '=', with quotes stripped, so "<size=\"120%\">" gives name size and value 120%.
      int split = content.IndexOfAny(new[] { '=', ' ' });
      name = (split >= 0 ? content.Substring(0, split) : content).ToLowerInvariant();
      value = split >= 0 && content[split] == '='
        ? content.Substring(split + 1).Trim().Trim('"', '\'') : "";
      // Unknown names such as "<foo>" are not tags, so the whole text stays literal.
      return PairedTags.Contains(name) || SingleTags.Contains(name);
    }

    // Rebuilds <color> from a known colour name or a hex value; short hex forms are
    // expanded and invalid hex widths dropped.
    private static string UiColor(string value)
    {
      if (string.IsNullOrEmpty(value))
        return null;
      // Named colours are accepted only from UiColorNames, compared case-insensitively, and
      // written in lowercase.
      if (value[0] != '#')
        return System.Array.IndexOf(UiColorNames, value.ToLowerInvariant()) < 0
          ? null : "<color=" + value.ToLowerInvariant() + ">";

      string hex = value.Substring(1);
      foreach (char c in hex)
        if (!Uri.IsHexDigit(c))
          return null;
      // Three- or four-digit forms double each digit: "#f80" becomes "#ff8800" and "#f80c" becomes
      // "#ff8800cc".
      if (hex.Length == 3 || hex.Length == 4)
      {
        var expanded = new System.Text.StringBuilder();
        foreach (char c in hex)
          expanded.Append(c).Append(c);
        hex = expanded.ToString();
      }
      // Only 6 or 8 hex digits are accepted; "#12345" returns null and the tag is dropped.
      return hex.Length == 6 || hex.Length == 8 ? "<color=#" + hex + ">" : null;
    }

    private static string UiSize(string value, int baseSize)
    {
      const System.Globalization.NumberStyles FLOAT = System.Globalization.NumberStyles.Float;
      var inv = System.Globalization.CultureInfo.InvariantCulture;
      if (string.IsNullOrEmpty(value))
        return null;

      float px;
      // With baseSize 18, both "150%" and "1.5em" give 27.
      if (value.EndsWith("%") && float.TryParse(value.TrimEnd('%'), FLOAT, inv, out float percent))
        px = baseSize * percent / 100f;
      else if (value.EndsWith("em") && float.TryParse(value.Substring(0, value.Length - 2),
        FLOAT, inv, out float em))
        px = baseSize * em;
      else if ((value[0] == '+' || value[0] == '-')
        && float.TryParse(value.Replace("px", ""), FLOAT, inv, out float delta))
        px = baseSize + delta;
      else if (!float.TryParse(value.Replace("px", ""), FLOAT, inv, out px))
        return null;

      // With base 18, sizes are clamped to 9 through 40, so "300%" (54) becomes 40. With base 12
      // the range is 8 through 30.
      int min = Mathf.Max(8, baseSize / 2);
      int max = Mathf.Max(baseSize, Mathf.Min(40, Mathf.RoundToInt(baseSize * 2.5f)));
      return $"<size={Mathf.Clamp(Mathf.RoundToInt(px), min, max)}>";
    }

    // Deactivates children before destroying them so they vanish on the same frame.
    internal static void Clear(Transform t)
    {
      // Destroy only takes effect at the end of the frame. Deactivating each child first hides it
      // at once and drops it from layout groups, although childCount still counts it until then.
      for (int i = t.childCount - 1; i >= 0; i--)
      {
        var child = t.GetChild(i).gameObject;
        child.SetActive(false);
        UnityEngine.Object.Destroy(child);
      }
    }

    // Rich-text tags that open a span closed by a matching end tag.
    private static readonly HashSet<string> PairedTags = new()
    {
      "b", "i", "color", "size", "u", "s", "link", "a", "mark", "nobr", "font",
      "font-weight", "align", "alpha", "cspace", "indent", "line-height",
      "line-indent", "margin", "mspace", "noparse", "smallcaps", "voffset", "width",
      "lowercase", "uppercase", "allcaps", "sup", "sub",
      "style", "rotate", "gradient", "material",
    };

    /// <summary>
    /// Tags with no closing form. Only br and pos produce output; the others are recognised so that
    /// they are removed instead of shown as literal text.
    /// </summary>
    private static readonly HashSet<string> SingleTags = new()
    {
      "br", "pos", "sprite", "space", "page", "quad",
    };

    /// <summary>
    /// Named colours accepted by UiColor; lookups use the lowercased name.
    /// </summary>
    private static readonly string[] UiColorNames =
    {
      "aqua", "black", "blue", "brown", "cyan", "darkblue", "fuchsia", "green",
      "grey", "lightblue", "lime", "magenta", "maroon", "navy", "olive", "orange",
      "purple", "red", "silver", "teal", "white", "yellow",
    };
  }

  // A selectable tile: reports the clicked mouse button, tints on hover and shows an
  // orange outline while selected. It can carry a corner label and a marker.
  internal sealed class UiCell : MonoBehaviour, IPointerClickHandler,
    IPointerEnterHandler, IPointerExitHandler
  {
    /// <summary>
    /// Receives the pointer button that was pressed, so callers can react differently to left and
    /// right clicks.
    /// </summary>
    internal Action<PointerEventData.InputButton> OnClick;
    /// <summary>
    /// May be null; every colour change checks it first.
    /// </summary>
    internal Image Background;
    internal Color Normal;
    internal Color Hover;
    /// <summary>
    /// Chooses the corner label's font size (15 at 56 or more, 12 below), and is read only when
    /// that label is first created.
    /// </summary>
    internal float Size;

    private Text _corner;
    private GameObject _marker;

    internal void SetCorner(string text)
    {
      // No label is created for empty text. Once created, the label stays, and null or empty text
      // just blanks it.
      if (_corner == null && string.IsNullOrEmpty(text))
        return;
      if (_corner == null)
        _corner = Ui.CellCorner(transform, text, Size);
      else
        _corner.text = text ?? "";
    }

    internal void SetMarker(bool on)
    {
      // The marker is created the first time it is turned on; SetMarker(false) before that creates
      // nothing.
      if (_marker == null && on)
        _marker = Ui.CellMarker(transform);
      if (_marker != null)
        _marker.SetActive(on);
    }

    internal void SetSelected(bool on)
    {
      Normal = on ? Ui.CellSelected : Ui.CellColor;
      Hover = on ? Ui.CellSelected : Ui.CellHover;
      // Reapplying Normal drops any hover tint currently shown, until the pointer next enters.
      if (Background != null)
        Background.color = Normal;

      // The outline is added on the first selection and afterwards only toggled. Its distance of
      // (2, -2) offsets it right and down.
      var outline = GetComponent<Outline>();
      if (outline == null && !on)
        return;
      if (outline == null)
      {
        outline = gameObject.AddComponent<Outline>();
        outline.effectColor = Ui.Orange;
        outline.effectDistance = new Vector2(2f, -2f);
      }
      outline.enabled = on;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      // A null OnClick makes the click do nothing.
      OnClick?.Invoke(eventData.button);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      // The tints swap on enter and exit only, so changing Normal or Hover takes effect on the
      // next pointer event.
      if (Background != null)
        Background.color = Hover;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      if (Background != null)
        Background.color = Normal;
    }
  }
}

using Garrarix.Pdf.Conformance;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Merge changes the base root in place and returns that same element.
/// </summary>
internal static class TemplateInheritance
{
  /// <summary>
  /// Applies the <c>extends</c>/<c>slot</c> contract: the derived root's attributes and design
  /// elements (<c>styles</c>, <c>style</c>, <c>link</c>, <c>include</c>, <c>master</c>,
  /// <c>define</c>) are carried into the base and its slots are filled into the base's slots.
  /// A fill for a slot the base does not declare is an error that lists the base's slots.
  /// Returns the merged base root.
  /// </summary>
  public static XElement? Merge(XElement child, XElement baseRoot, string baseName, TemplateElementRegistry registry, List<TemplateDiagnostic> diagnostics, out long expanded)
  {
    // the base's own extends attribute is dropped
    baseRoot.Attributes.RemoveAll(a => a.Namespace.Length == 0 && a.Name == "extends");

    // the derived root's attributes replace the base's of the same name
    foreach (var attribute in child.Attributes)
      if (attribute.Namespace.Length != 0 || attribute.Name != "extends")
      {
        // The base's attribute is removed first, so the derived one ends up last in the list.
        baseRoot.Attributes.RemoveAll(a => a.Name == attribute.Name && a.Namespace == attribute.Namespace);
        baseRoot.Attributes.Add(attribute);
      }

    // 1. the fills
    var fills = new Dictionary<string, XElement>(StringComparer.Ordinal);
    foreach (var node in child.Children)
    {
      if (node is XText text)
      {
        if (!text.IsWhitespace) Error(diagnostics, text.Pos, "AXT0142", $"A template that extends '{baseName}' holds no text of its own; put it into a <slot> of the base template.");
        continue;
      }
      var element = (XElement)node;

      if (!IsTemplate(element)) { Error(diagnostics, element.Pos, "AXT0142", $"A template that extends '{baseName}' holds only <slot>, <styles>, <style>, <link>, <master>, <define> and <include>; <{element.Name}> belongs in a <slot> of the base template."); continue; }

      // a <master> or <define> in the derived template replaces the base's of the same name
      if (element.Name is "master" or "define")
      {
        // A missing name counts as the empty name, so an unnamed derived definition replaces the
        // base's unnamed one.
        var key = element.Attribute("name")?.Value.Trim() ?? string.Empty;
        var i = baseRoot.Children.FindIndex(n => n is XElement e && e.Name == element.Name && IsTemplate(e) && (e.Attribute("name")?.Value.Trim() ?? string.Empty) == key);
        // A replacement keeps the base's position; a new definition goes at the end.
        if (i >= 0) baseRoot.Children[i] = element; else baseRoot.Children.Add(element);
        continue;
      }

      switch (element.Name)
      {
        case "slot":
          var name = element.Attribute("name")?.Value.Trim() ?? string.Empty;
          // The first fill of a name is kept; later ones are reported and dropped. The empty name
          // is the default slot.
          if (!fills.TryAdd(name, element))
            Error(diagnostics, element.Pos, "AXT0144", name.Length == 0 ? "The default slot is filled more than once." : $"The slot '{name}' is filled more than once.");
          break;
        case "styles":
          // a derived template's styles are appended to the base's, so each adds to the sheet
          // rather than replacing it
          var existing = baseRoot.Children.OfType<XElement>().FirstOrDefault(e => e.Name == "styles" && IsTemplate(e));
          // When the base has no sheet, the derived one becomes the base's first child.
          if (existing != null) existing.Children.AddRange(element.Children); else baseRoot.Children.Insert(0, element);
          break;
        case "link" or "style" or "include":
          baseRoot.Children.Add(element);
          break;
        default:
          Error(diagnostics, element.Pos, "AXT0142", $"A template that extends '{baseName}' holds only <slot>, <styles>, <style>, <link>, <master>, <define> and <include>; <{element.Name}> belongs in a <slot> of the base template.");
          break;
      }
    }

    // 2. place each fill at its slot
    var used = new HashSet<string>(StringComparer.Ordinal);
    // Every slot occurrence is listed, duplicates included. They are removed only when building
    // the error message.
    var slots = new List<string>();
    // a fill's weight is measured once per slot rather than once per slot occurrence
    var weights = new Dictionary<string, long>(StringComparer.Ordinal);
    // A fill counts once for each slot occurrence it fills, so weight 40 placed in three slots of
    // the same name adds 120.
    expanded = 0;
    Fill(baseRoot, fills, used, slots, registry, weights, ref expanded);

    // 3. every fill must have a slot in the base
    foreach (var (name, element) in fills)
      if (!used.Contains(name))
      {
        var available = string.Join(", ", slots.Distinct(StringComparer.Ordinal).Select(s => s.Length == 0 ? "(default)" : s));
        Error(diagnostics, element.Pos, "AXT0143", (name.Length == 0 ? $"The base template '{baseName}' has no default <slot/>." : $"The base template '{baseName}' has no <slot name=\"{name}\">.") + (available.Length > 0 ? $" Its slots: {available}." : " It has no slots."));
      }

    return baseRoot;
  }

  private static void Fill(XElement parent, Dictionary<string, XElement> fills, HashSet<string> used, List<string> slots, TemplateElementRegistry registry, Dictionary<string, long> weights, ref long expanded)
  {
    // a slot is filled only where it sits directly in a built-in template element
    var locked = !IsTemplate(parent)
      || registry.Find(parent.Name, Ctx.Document | Ctx.Styles | Ctx.Master | Ctx.Layer | Ctx.Blocks | Ctx.Inline | Ctx.Table | Ctx.Cells | Ctx.GridCells | Ctx.Switch | Ctx.Root | Ctx.ListItems | Ctx.BarcodeData | Ctx.GenderSwitch)?.IsCustom != false;
    foreach (XElement child in parent.Children.OfType<XElement>())
    {
      // Elements in a foreign namespace are only descended into, and slots beneath them can still
      // be filled.
      if (!IsTemplate(child)) { Fill(child, fills, used, slots, registry, weights, ref expanded); continue; }
      if (child.Name == "define") continue;  // a component's body, not document content — it has no slots to fill
      // A parent missing from the registry, or a custom component, locks its slots. They are left
      // unfilled and only searched for slots nested deeper.
      if (child.Name == "slot" && !locked)
      {
        var name = child.Attribute("name")?.Value.Trim() ?? string.Empty;
        slots.Add(name);
        if (fills.TryGetValue(name, out var fill))
        {
          // The slot element itself stays, with its default content replaced by the fill's
          // children.
          child.Children.Clear();
          child.Children.AddRange(fill.Children);
          used.Add(name);
          if (!weights.TryGetValue(name, out var weight))
          {
            weight = Compiler.Weigh(fill.Children);
            weights[name] = weight;
          }
          expanded += weight;
          // Filled content is not searched again, so a slot inside a fill stays unfilled.
          continue;
        }
      }
      Fill(child, fills, used, slots, registry, weights, ref expanded);
    }
  }

  /// <summary>
  /// Unqualified names and this namespace count as template markup; anything else is foreign.
  /// </summary>
  private static bool IsTemplate(XElement element)
    => element.Namespace.Length == 0 || element.Namespace == "urn:garrarix:pdf:template:1";

  private static void Error(List<TemplateDiagnostic> diagnostics, SourcePos pos, string code, string message)
    => diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Error, code, message, pos.Line, pos.Column, pos.Template));
}

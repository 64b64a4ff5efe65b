/*
 * Keeps a style class's stored definition in step with the desired class model, writing either to
 * CSS sheets held by hosts or to an Axt/XML styles element. For CSS, SyncCssClass first pulls the
 * class out of shared selector groups. It then either adds a fresh rule or diffs each property
 * against the owning rules and hands the differences to WriteCssChanges, and finally refreshes the
 * rule's style note comment. For XML, SyncXmlClass diffs the class element's attributes, removes
 * garrarix-style processing instructions naming the class and rewrites the note comment in front
 * of the element. CSS edits go through a host's Set with a new sheet, so rules are looked up again
 * after each edit rather than held.
 */
using System.Text.Json;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor
{
    private sealed partial class StyleWriter
    {
        /// <summary>CSS output: split removed-shared rule groups, write ownership changes, sync class comment.</summary>
        private void SyncCssClass(ClassModel desired, ClassDefinition definition)
        {
            string name = definition.Name;
            SplitGroups(desired, name);
            // Inherited values come first and own values overwrite them, so an own property wins:
            // inherited color red plus own color blue gives blue.
            var full = desired.InheritedOf(name);
            foreach ((StyleProperty p, string v) in definition.Own) full[p] = v;
            List<(TemplateEditor.Host Host, CssRule Rule)> owning = OwnRules(name);
            // With no owning rule, a new rule is built from the full set, including inherited
            // properties, not just the class's own.
            if (owning.Count == 0)
            {
                var target = Target();
                var includes = new List<KeyValuePair<StyleProperty, string>>();
                includes.AddRange(full.Select(p => new KeyValuePair<StyleProperty, string>(p.Key, p.Value)));
                // Entries whose CSS value is null are dropped, and the remaining values are
                // escaped for the target sheet.
                var declarations = DocumentStyles.ToCss(null, includes, full).Where(d => d.Value is not null).Select(d => new KeyValuePair<string, string>(d.Key, target.Escape(d.Value!))).ToList();
                target.Set(target.Sheet.AddRule($".{name}", declarations, target.Layout(editor)));
            }
            else
            {
                // Preserve CSS shadows: compare current cascade value per property, skip identical.
                var current = new Dictionary<StyleProperty, string>();
                // The current values are the declarations of all owning rules merged together.
                foreach ((TemplateEditor.Host _, CssRule r) in owning) DocumentStyles.Merge(current, r.Declarations);
                // Each property whose current value differs from the wanted one becomes a change;
                // a null value means remove it. For example, a current font size with none wanted
                // gives (that property, null).
                var changes = Enum.GetValues<StyleProperty>()
                    .Where(p => (current.TryGetValue(p, out var c) ? c : null) != (full.TryGetValue(p, out var v) ? v : null))
                    .Select(p => new KeyValuePair<StyleProperty, string>(p, full.TryGetValue(p, out var v) ? v : null))
                    .ToList();
                // Passing a lambda lets WriteCssChanges re-read the owning rules after each write
                // replaces a sheet.
                WriteCssChanges(() => OwnRules(name), changes, full);
            }
            // The class counts as new when the current model has no class of that name yet.
            WriteCssNote(definition, !Current.Classes.ContainsKey(name));
        }

        /// <summary>
        /// Takes the class out of every class-only rule it shares with other classes. Where the class leads
        /// the group, the group keeps its first selector and drops the members the model no longer has;
        /// otherwise the class's own selector is dropped from the group.
        /// </summary>
        private void SplitGroups(ClassModel desired, string name)
        {
            foreach (var host in hosts)
            {
                // Each pass rewrites at most one group and then rescans the replaced sheet; the
                // guard caps this at 10,000 passes per host.
                for (int guard = 0; guard < 10_000; guard++)
                {
                    var sheet = host.Sheet;
                    CssRule? group = null;
                    var strays = new List<string>();
                    foreach (var r in sheet.Rules)
                    {
                        // Only class-only rules with at least two names, one of them this class,
                        // are considered.
                        if (IsClassOnly(r, out var names) && names.Count >= 2 && names.Contains(name, StringComparer.Ordinal))
                        {
                            List<string> keep;
                            // For selectors .a, .b, .c and class a, the result is .a plus
                            // whichever of .b and .c the model still has; for class b it is .a,
                            // .c.
                            if (names[0] == name)
                            {
                                keep = [];
                                keep.Add(r.Selectors[0]);
                                // The index is offset by one because Skip(1) shifts selectors
                                // against names.
                                keep.AddRange(r.Selectors.Skip(1).Where((_, i) => desired.Classes.ContainsKey(names[i + 1])));
                            }
                            else
                            {
                                keep = r.Selectors.Where((_, i) => names[i] != name).ToList();
                            }
                            strays = keep;
                            // A group is rewritten only if something is dropped; otherwise the
                            // scan goes on, and a pass that finds nothing ends the loop.
                            if (strays.Count < r.Selectors.Count) { group = r; break; }
                        }
                    }
                    if (group is null) break;
                    host.Set(sheet.SetSelectors(group, strays));
                }
            }
        }

        private void WriteCssNote(ClassDefinition definition, bool isNew)
        {
            var owning = OwnRules(definition.Name);
            if (owning.Count == 0) return;
            // The first owning rule with declarations is preferred; a default tuple has a null
            // host, which falls back to the first rule.
            var (host, rule) = owning.FirstOrDefault(r => r.Rule.Declarations.Count > 0);
            if (host is null) (host, rule) = owning[0];
            var comment = host.Sheet.StyleCommentOf(rule);
            var existing = comment?.Note;
            // Nothing is written when there is no note, no base class, and the class is not new.
            if (existing is null && definition.BasedOn is null && !isNew) return;
            StyleNote? wanted = existing is null ? StyleNote.Of(definition.Label ?? definition.Name, definition.BasedOn)
                : existing with { Label = definition.Label ?? existing.Label, BasedOn = definition.BasedOn };
            // Formatted texts are compared, so an unchanged note causes no write.
            if (existing?.Format() != wanted!.Format())
                host.Set(host.Sheet.SetStyleComment(rule, host.Escape(wanted.Format())));
        }

        private static void WriteCssChanges(
            Func<List<(TemplateEditor.Host Host, CssRule Rule)>> rules,
            List<KeyValuePair<StyleProperty, string>> changes,
            IReadOnlyDictionary<StyleProperty, string> wanted)
        {
            foreach (var change in changes)
            {
                // Owning rules are re-read per change because the previous Set replaced the sheet.
                var owning = rules();
                if (owning.Count == 0) return;
                if (change.Value is null)
                {
                    // Clearing takes the property out of every owning rule that declares it, last rule first.
                    for (int i = owning.Count - 1; i >= 0; i--)
                    {
                        // The list is re-read on each step and walked by index from the end.
                        var (host, rule) = rules()[i];
                        // One property may map to several CSS names; only names the rule actually
                        // declares are cleared.
                        var clear = DocumentStyles.ToCss(rule, [change], wanted)
                            .Where(c => rule.Declarations.Any(d => d.Name == c.Key)).ToList();
                        // The rule is found again by its Start offset in the host's current sheet.
                        if (clear.Count > 0) host.Set(host.Sheet.SetDeclarations(host.Sheet.Rules.First(r => r.Start == rule.Start), Escaped(host, clear)));
                    }
                    continue;
                }
                // A value goes to the last owning rule that already declares the property; failing that, to
                // the first grouped rule, and failing that, to the last owning rule.
                var probe = DocumentStyles.ToCss(null, [change], wanted).Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
                var target = owning.LastOrDefault(r => r.Rule.Declarations.Any(d => probe.Contains(d.Name)));
                if (target.Host is null)
                {
                    target = owning.FirstOrDefault(r => r.Rule.Selectors.Count > 1);
                    if (target.Host is null) target = owning[^1];
                }
                var edits = DocumentStyles.ToCss(target.Rule, [change], wanted);
                target.Host.Set(target.Host.Sheet.SetDeclarations(target.Rule, Escaped(target.Host, edits)));
            }
        }

        /// <summary>
        /// Null values pass through as removal markers; all others are escaped for the host.
        /// </summary>
        private static List<KeyValuePair<string, string>> Escaped(TemplateEditor.Host host, List<KeyValuePair<string, string>> declarations)
            => declarations.Select(d => new KeyValuePair<string, string>(d.Key, d.Value is null ? null! : host.Escape(d.Value))).ToList();

        /// <summary>Axt/XML output, in place on the template's styles child and its <c>garrarix-style</c> PIs.</summary>
        private void SyncXmlClass(ClassModel desired, ClassDefinition definition)
        {
            string name = definition.Name;
            var full = desired.InheritedOf(name);
            foreach ((StyleProperty p, string v) in definition.Own) full[p] = v;
            // The last class element whose trimmed name matches is used; if none exists, XmlRule
            // creates one.
            var element = root.Elements("styles").FirstOrDefault()?.Elements("class")
                .LastOrDefault(c => c.GetAttribute("name")?.Trim() == name) ?? XmlRule(name);
            var current = DocumentStyles.FromXml(element, false);
            var changes = Enum.GetValues<StyleProperty>()
                .Where(p => (current.TryGetValue(p, out var c) ? c : null) != (full.TryGetValue(p, out var v) ? v : null))
                .Select(p => new KeyValuePair<StyleProperty, string>(p, full.TryGetValue(p, out var v) ? v : null))
                .ToList();
            if (changes.Count > 0) ApplyXml(element, changes);
            // After the element is updated, garrarix-style PIs whose class attribute names this
            // class are removed.
            foreach (var pi in root.Elements("styles").First().Nodes.OfType<AxtProcessingInstruction>()
                .Where(p => p.Target == "garrarix-style" && DocumentStyles.PiAttributes(p.Data).TryGetValue("class", out var c) && c == name).ToList()) pi.Remove();
            var old = ClassModel.XmlNoteOf(element);
            var label = definition.Label ?? old?.Note.Label ?? name;
            var note = old is null ? definition.BasedOn is null ? null
                    : StyleNote.Of(label, definition.BasedOn)
                : old.Value.Note with { Label = label, BasedOn = definition.BasedOn };
            // A note that only repeats the class name, with no base and no other entries, is
            // dropped.
            if (note is { BasedOn: null, Others.Count: 0 } && note.Label == name) note = null;
            // When the formatted note is unchanged, the comment is left alone.
            if (old?.Note.Format() == note?.Format()) return;
            // The new comment goes before the old comment, or before the element when there was
            // none, and the old one is removed afterwards.
            if (note is not null) (old?.Comment ?? (AxtNode)element).AddBeforeSelf(new AxtComment($" {note.Format()} "));
            old?.Comment.Remove(note is not null);
        }

        private void RemoveXmlClass(string name)
        {
            var sheet = root.Elements("styles").FirstOrDefault(); if (sheet is null) return;
            // Note comments of matching class elements are removed before the elements themselves.
            foreach (var element in sheet.Elements("class").Where(c => c.GetAttribute("name")?.Trim() == name).ToList())
                ClassModel.XmlNoteOf(element)?.Comment.Remove();
            foreach (var child in sheet.Nodes.ToList())
            {
                // && binds tighter than ||, so a node goes if it is either a matching class
                // element or a matching garrarix-style PI.
                if (child is AxtElement e && e.LocalName == "class" && e.GetAttribute("name")?.Trim() == name ||
                    child is AxtProcessingInstruction p && p.Target == "garrarix-style" && DocumentStyles.PiAttributes(p.Data).TryGetValue("class", out var c) && c == name)
                    child.Remove();
            }
        }

        private static void ApplyXml(AxtElement element, IReadOnlyList<KeyValuePair<StyleProperty, string>> changes)
        {
            foreach (var (key, value) in DocumentStyles.ToXml(element, changes))
            {
                // A null value removes the attribute; any other value sets it.
                if (value is null) element.RemoveAttribute(key);
                else element.SetAttribute(key, value);
            }
        }

        private AxtElement XmlRule(string name)
        {
            AxtElement? sheet = root.Elements("styles").FirstOrDefault();
            // A missing styles element is created as the first child element of the root, or
            // appended to an empty root.
            if (sheet is null)
            {
                sheet = AxtElement.Parse("<styles/>", Limits);
                var first = root.Elements().FirstOrDefault();
                if (first is not null) first.AddBeforeSelf(sheet);
                else root.AppendChild(sheet);
            }
            // The name "base" maps to the base element; other names map to class elements with a
            // trimmed name match.
            var owned = name == "base" ? sheet.Elements("base").LastOrDefault() : sheet.Elements("class").LastOrDefault(c => c.GetAttribute("name")?.Trim() == name);
            if (owned is not null) return owned;
            var created = AxtElement.Parse(name == "base" ? "<base/>" : $"<class name=\"{name}\"/>", Limits);
            // A new base goes first; a new class goes after the last class or base, else before
            // the first element, else appended.
            var before = name == "base" ? sheet.Elements().FirstOrDefault() : null;
            if (before is not null) before.AddBeforeSelf(created);
            else
            {
                var anchor = sheet.Elements().LastOrDefault(e => e.LocalName is "class" or "base");
                if (anchor is not null) anchor.AddAfterSelf(created);
                else
                {
                    var first = sheet.Elements().FirstOrDefault();
                    if (first is not null) first.AddBeforeSelf(created);
                    else sheet.AppendChild(created);
                }
            }
            return created;
        }

        private void SetCssRule(IReadOnlyList<string> selectors, string selector, IReadOnlyList<KeyValuePair<StyleProperty, string>> changes)
        {
            // OwningHosts finds rules whose single selector is one of the given selectors.
            var owning = OwningHosts();
            // wanted is the merged current declarations with the changes applied: nulls remove a
            // key, other values replace it.
            var wanted = new Dictionary<StyleProperty, string>();
            foreach (var host in owning) DocumentStyles.Merge(wanted, host.Rule.Declarations);
            foreach (var (key, value) in changes)
                if (value is null) wanted.Remove(key);
                else wanted[key] = value;
            if (owning.Count == 0)
            {
                var declared = changes.Where(c => c.Value is not null).ToList();
                // With no owning rule and nothing to declare, nothing is written.
                if (declared.Count == 0) return;
                var target = Target();
                // The anchor is the last rule with a class selector or a compound one, such as
                // "div > p", which splits into two parts.
                var anchor = target.Sheet.Rules.LastOrDefault(r => r.Selectors.Any(s => s.StartsWith('.') || s.Split([' ', '>', '+', '~'], StringSplitOptions.RemoveEmptyEntries).Length > 1));
                var declarations = DocumentStyles.ToCss(null, declared, wanted)
                    .Where(d => d.Value is not null).Select(d => new KeyValuePair<string, string>(d.Key, target.Escape(d.Value!))).ToList();
                target.Set(target.Sheet.AddRule(target.Escape(selector), declarations, target.Layout(editor), anchor));
                return;
            }
            WriteCssChanges(() => OwningHosts(), changes.ToList(), wanted);
            // A rule left with no declarations and nothing but whitespace between its braces is removed.
            foreach (var (host, owned) in OwningHosts())
            {
                // The rule is located again by Start because the sheet was replaced by the writes.
                var rule = host.Sheet.Rules.FirstOrDefault(r => r.Start == owned.Start);
                // Text between the braces is checked, so a rule that still holds a comment is
                // kept.
                if (rule is { Declarations.Count: 0 } && host.Sheet.Text[(rule.Open + 1)..rule.Close].Trim().Length == 0)
                {
                    host.Set(host.Sheet.RemoveRule(rule));
                    // Only one rule is removed, since removing it replaces the sheet being walked.
                    break;
                }
            }

            // The rules that are the style's own: a single selector that is one of selectors, as
            // DocumentStyles reads them. Read anew on each call, since a write replaces the sheets.
            List<(TemplateEditor.Host Host, CssRule Rule)> OwningHosts() =>
                [.. hosts.SelectMany(h => h.Sheet.Rules
                    .Where(r => r.Selectors.Count == 1 && selectors.Contains(r.Selectors[0], StringComparer.Ordinal))
                    .Select(r => (h, r)))];
        }
    }
}

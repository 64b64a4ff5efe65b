using System.Globalization;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

static partial class WhiteOverprintFix
{
    /// <summary>
    /// Copies made for the streams that are drawn with overprint on, so the original is left as
    /// it is for everything else that uses it. One copy per stream, resources and starting state.
    /// </summary>
    internal sealed class Copies(PdfFile file, List<string> changes, IReadOnlySet<PdfStream>? inPlace = null)
    {
        /// <summary>
        /// Caps how many forms and fonts can be in the middle of being copied at once.
        /// </summary>
        const int MaxDepth = 16;

        /// <summary>
        /// A null value records that a rewrite changed nothing, so it is not tried again.
        /// </summary>
        readonly Dictionary<CopyKey, PdfReference?> _made = new(CopyKey.Comparer);
        /// <summary>
        /// Objects currently being rewritten, compared by reference, so that recursion can be seen.
        /// </summary>
        readonly HashSet<object> _active = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Keys whose content could not be decoded.
        /// </summary>
        readonly HashSet<CopyKey> _unfixable = new(CopyKey.Comparer);

        /// <summary>A copy of the form, or null when it does not have to move.</summary>
        public PdfReference? Form(PdfStream form, PdfDictionary callerResources, InkState state, out bool unfixable)
        {
            unfixable = false;
            // A form without resources of its own uses those of the content that draws it.
            PdfDictionary resources = form.Dictionary.GetDictionary(PdfName.Resources) ?? callerResources;
            // The same form under different resources or states gets its own copy.
            CopyKey key = new(form, resources, state);
            if (_made.TryGetValue(key, out PdfReference? already))
            {
                return already;
            }
            // A form that draws itself, directly or through another, is left as it is here,
            // rather than followed until the stack runs out.
            if (_unfixable.Contains(key) || _active.Count >= MaxDepth || !_active.Add(form))
            {
                unfixable = true;
                return null;
            }
            try
            {
                if (WhiteOverprintFix.Decode(form) is not { } content)
                {
                    _unfixable.Add(key);
                    unfixable = true;
                    return null;
                }
                // Passing this along lets forms and fonts drawn inside the form get their own
                // copies too.
                byte[]? rewritten = Rewrite(content, resources, state, this);
                // With null, the Do keeps its original name.
                if (rewritten is null || SameAsInPlace(form, content, resources, state, rewritten))
                {
                    _made[key] = null;
                    return null;
                }
                // The dictionary is cloned so that the original form keeps its own Filter and
                // entries.
                PdfReference copy = file.Objects.Add(Compressed(form.Dictionary.Clone(), rewritten));

                _made[key] = copy;
                changes.Add("turned off overprint for white paint in a copy of a form XObject that is drawn with overprint on");
                return copy;
            }
            finally
            {
                _active.Remove(form);
            }
        }

        bool SameAsInPlace(PdfStream form, byte[] content, PdfDictionary resources, InkState state, byte[] rewritten) =>
            // A copy that would come out the same as the form that is rewritten in place is not
            // made: it would only hold a second copy of the same stream.
            inPlace?.Contains(form) == true
            && ReferenceEquals(resources, form.Dictionary.GetDictionary(PdfName.Resources))
            && (state == InkState.Unknown
                || Rewrite(content, resources, InkState.Unknown, this) is { } alone
                    && alone.AsSpan().SequenceEqual(rewritten));

        /// <summary>
        /// A copy of a Type 3 font whose glyphs are rewritten for the state they are shown
        /// under. Its resources come along with it.
        /// </summary>
        public PdfReference? Type3(PdfDictionary font, InkState state)
        {
            if (!Cos.Type3.Equals(font.GetName(PdfName.Subtype))
                || font.GetDictionary(Cos.CharProcs) is not { } glyphs)
            {
                return null;
            }
            // Font copies are keyed by font and state only.
            CopyKey key = new(font, null, state);
            if (_made.TryGetValue(key, out PdfReference? already))
            {
                return already;
            }
            // A font already being copied is shown as it is. This is not cached, so a later use
            // can still be copied.
            if (_active.Count >= MaxDepth || !_active.Add(font))
            {
                return null;
            }
            try
            {
                // States added by glyph rewrites go into this dictionary, which the copy carries.
                PdfDictionary resources = font.GetDictionary(PdfName.Resources) ?? new PdfDictionary();
                PdfDictionary rewrittenGlyphs = new();
                bool changed = false;

                foreach ((PdfName name, PdfObject value) in glyphs)
                {
                    // A glyph that does not change keeps its original entry.
                    rewrittenGlyphs[name] = value;
                    if (ValidationRun.SafeResolve(value) is not PdfStream glyph
                        || Decode(glyph) is not { } content
                        || Rewrite(content, resources, state, this) is not { } rewritten)
                    {
                        continue;
                    }
                    rewrittenGlyphs[name] = file.Objects.Add(Compressed(glyph.Dictionary.Clone(), rewritten));
                    changed = true;
                }

                if (!changed)
                {
                    _made[key] = null;
                    return null;
                }

                PdfDictionary copy = font.Clone();
                copy[Cos.CharProcs] = rewrittenGlyphs;
                copy[PdfName.Resources] = resources;
                PdfReference reference = file.Objects.Add(copy);

                _made[key] = reference;
                changes.Add("turned off overprint for white paint in a copy of a Type 3 font that is shown with overprint on");
                return reference;
            }
            finally
            {
                _active.Remove(font);
            }
        }

        /// <summary>
        /// Names a copy in the resources it is used from, or gives back the name it is already
        /// there under.
        /// </summary>
        public static PdfName Register(PdfDictionary resources, PdfName category, PdfName original, PdfReference copy, InkState state)
        {
            PdfDictionary? names = resources.GetDictionary(category);
            if (names is null)
            {
                names = new PdfDictionary();
                resources[category] = names;
            }

            // The same copy under any name is reused.
            foreach ((PdfName name, PdfObject item) in names)
            {
                // Register can be called at every show or Do, so one name per copy is kept here.
                if (copy.Equals(item as PdfReference))
                {
                    return name;
                }
            }

            // For example, F1 with fill overprint on and stroke off becomes F1_VelbevioOP10, then
            // F1_VelbevioOP10_1 if that is taken. A name that is not regular is replaced by
            // Velbevio.
            string baseName = string.Create(CultureInfo.InvariantCulture, $"{(IsRegular(original.ToString()) ? original.ToString() : "Velbevio")}_VelbevioOP{(state.FillOverprint ? 1 : 0)}{(state.StrokeOverprint ? 1 : 0)}");
            string candidate = baseName;
            for (int n = 1; names.ContainsKey(PdfName.Of(candidate)); n++)
            {
                candidate = string.Create(CultureInfo.InvariantCulture, $"{baseName}_{n}");
            }

            PdfName added = PdfName.Of(candidate);
            names[added] = copy;
            return added;
        }

        static bool IsRegular(string name)
        {
            foreach (char c in name)
            {
                if (c <= ' ' || c > '~'
                    || c is '#' or '%' or '(' or ')' or '/' or '<' or '>' or '[' or ']' or '{' or '}')
                {
                    return false;
                }
            }
            // An empty name is not regular.
            return name.Length > 0;
        }

        readonly record struct CopyKey(object Target, object? Resources, InkState State)
        {
            public static readonly IEqualityComparer<CopyKey> Comparer = new KeyComparer();

            sealed class KeyComparer : IEqualityComparer<CopyKey>
            {
                /// <summary>
                /// Targets and resources are matched by identity, so equal but separate
                /// dictionaries do not share a copy.
                /// </summary>
                public bool Equals(CopyKey x, CopyKey y) =>
                    ReferenceEquals(x.Target, y.Target) && ReferenceEquals(x.Resources, y.Resources) && x.State == y.State;

                public int GetHashCode(CopyKey obj) =>
                    HashCode.Combine(
                        RuntimeHelpers.GetHashCode(obj.Target),
                        obj.Resources is null ? 0 : RuntimeHelpers.GetHashCode(obj.Resources),
                        obj.State);
            }
        }
    }
}

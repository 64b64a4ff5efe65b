using System.ComponentModel;
using System.Globalization;

using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The paragraph panel: the indents and spacing of the paragraph the cursor is in,
/// in the unit the user chose. A committed value, whether a length or another
/// expression, is written to every selected rule, and a watermark reads
/// <c>Mixed</c> when they disagree.
/// </summary>
public sealed partial class ParagraphViewModel : ObservableObject
{
	private readonly Func<IReadOnlyList<SourcePosition>, ParagraphMeasure, string?, Task> set;
	private bool updating;
	private ParagraphState? shown;
	private ParagraphMeasure? editing;
	private IReadOnlyList<SourcePosition>? editTargets;

	/// <param name="set">Writes a paragraph measure's source text, in the unit presently shown, to every given position.</param>
	public ParagraphViewModel(Func<IReadOnlyList<SourcePosition>, ParagraphMeasure, string?, Task> set)
	{
		ArgumentNullException.ThrowIfNull(set);
		this.set = set;
	}

	[ObservableProperty]
	public partial bool HasParagraph { get; private set; }

	/// <summary>Whether the shown paragraph has a first-line measure.</summary>
	[ObservableProperty]
	public partial bool HasFirstLine { get; private set; }

	/// <summary>Whether the shown paragraph has a <c>space-before</c> measure.</summary>
	[ObservableProperty]
	public partial bool HasSpace { get; private set; }

	/// <summary>The abbreviation of the chosen unit in <see cref="CanvasViewModel.UnitChoices"/>, on the fields' labels.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LeftIndentLabel), nameof(RightIndentLabel), nameof(FirstLineLabel), nameof(SpaceBeforeLabel), nameof(SpaceAfterLabel))]
	public partial string UnitText { get; private set; } = "mm";

	public string LeftIndentLabel => "Left indent (" + UnitText + ")";
	public string RightIndentLabel => "Right indent (" + UnitText + ")";
	public string FirstLineLabel => "First line (" + UnitText + ")";
	public string SpaceBeforeLabel => "Space before (" + UnitText + ")";
	public string SpaceAfterLabel => "Space after (" + UnitText + ")";

	[ObservableProperty]
	public partial string LeftIndent { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string RightIndent { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string FirstLine { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string SpaceBefore { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string SpaceAfter { get; set; } = string.Empty;

	/// <summary><c>Mixed</c> when the selected rules disagree, else <c>0</c> for an indent and empty for a space.</summary>
	[ObservableProperty]
	public partial string LeftIndentWatermark { get; private set; } = "0";

	/// <summary>See <see cref="LeftIndentWatermark"/>.</summary>
	[ObservableProperty]
	public partial string RightIndentWatermark { get; private set; } = "0";

	/// <summary>See <see cref="LeftIndentWatermark"/>.</summary>
	[ObservableProperty]
	public partial string FirstLineWatermark { get; private set; } = "0";

	/// <summary>See <see cref="LeftIndentWatermark"/>.</summary>
	[ObservableProperty]
	public partial string SpaceBeforeWatermark { get; private set; } = string.Empty;

	/// <summary>See <see cref="LeftIndentWatermark"/>.</summary>
	[ObservableProperty]
	public partial string SpaceAfterWatermark { get; private set; } = string.Empty;

	/// <summary>A note shown when the page does not indent the paragraph's first line, and <c>null</c> otherwise.</summary>
	[ObservableProperty]
	public partial string? FirstLineNote { get; private set; }

	/// <summary>Why the last typed value was not written, or <c>null</c>.</summary>
	[ObservableProperty]
	public partial string? Error { get; private set; }

	/// <summary>Shows <paramref name="state"/>, except the field being edited while its targets are unchanged.</summary>
	public void Show(ParagraphState? state)
	{
		// While set, property changes raised by Show reach Commit and are dropped, so showing a
		// paragraph never writes its own values back to the source.
		updating = true;
		try
		{
			// The field being typed into is kept only when the edit's targets equal the new
			// state's targets in the same order. Otherwise every field is overwritten, including
			// the one in edit.
			ParagraphMeasure? editing = this.editing is { } e && editTargets is not null && SameTargets(state?.Targets, editTargets) ? e : null;
			shown = state;
			Error = null;
			HasParagraph = state is not null;
			// The enum's numeric value indexes UnitChoices, so the two must keep the same order.
			UnitText = CanvasViewModel.UnitChoices[(int)(state?.Unit ?? MeasureUnit.Millimetre)];
			HasFirstLine = state?.Values.ContainsKey(ParagraphMeasure.FirstLine) == true;
			// HasFirstLine is true only when state is not null.
			FirstLineNote = HasFirstLine && state!.FirstLineFlush
				? "The page does not indent this first line: the paragraph follows a heading or starts the flow. Set text-indent-first to true to indent it too."
				: null;
			HasSpace = state?.Values.ContainsKey(ParagraphMeasure.SpaceBefore) == true;
			foreach (ParagraphMeasure measure in Enum.GetValues<ParagraphMeasure>())
			{
				if (editing == measure)
				{
					continue;
				}
				bool mixed = state?.Mixed.Contains(measure) == true;
				string? literal = state is not null && state.Values.TryGetValue(measure, out string? source) ? source : null;
				string text = mixed || literal is null ? string.Empty : Display(literal, state!.Unit);
				string watermark = mixed ? "Mixed" : measure is ParagraphMeasure.SpaceBefore or ParagraphMeasure.SpaceAfter ? string.Empty : "0";
				switch (measure)
				{
					case ParagraphMeasure.LeftIndent: LeftIndent = text; LeftIndentWatermark = watermark; break;
					case ParagraphMeasure.RightIndent: RightIndent = text; RightIndentWatermark = watermark; break;
					case ParagraphMeasure.FirstLine: FirstLine = text; FirstLineWatermark = watermark; break;
					case ParagraphMeasure.SpaceBefore: SpaceBefore = text; SpaceBeforeWatermark = watermark; break;
					default: SpaceAfter = text; SpaceAfterWatermark = watermark; break;
				}
			}
		}
		finally
		{
			updating = false;
		}
	}

	/// <summary>
	/// Marks a field as being edited, so showing the paragraph leaves that field
	/// alone while the targets stay the same.
	/// </summary>
	public void BeginEdit(ParagraphMeasure measure)
	{
		editing = measure;
		// With nothing shown, this is null, and Show then never spares the edited field.
		editTargets = shown?.Targets;
	}

	/// <summary>Ends the edit and shows again when the targets changed meanwhile; ignored when the field is not the one that began.</summary>
	public void EndEdit(ParagraphMeasure measure)
	{
		if (editing != measure)
		{
			return;
		}
		// The targets are captured before the field is cleared, because Show reads the editing
		// field.
		IReadOnlyList<SourcePosition>? targets = editTargets;
		editing = null;
		editTargets = null;
		// The field keeps its typed text unless the targets changed during the edit.
		if (shown is { } state && targets is not null && !SameTargets(state.Targets, targets))
		{
			Show(state);
		}
	}

	/// <summary>Shows the shown state again, so a rejected field holds the last value that stood.</summary>
	public void Revert()
	{
		// Clearing the edit first lets Show rewrite every field, including the one that was
		// rejected.
		editing = null;
		editTargets = null;
		Show(shown);
	}

	/// <summary>A length as a number of <paramref name="unit"/>; a value that is not a length is returned as it is.</summary>
	public static string Display(string value, MeasureUnit unit)
	{
		ArgumentNullException.ThrowIfNull(value);
		if (!Lengths.TryParse(value, out double points))
		{
			return value;
		}
		string format = unit switch
		{
			MeasureUnit.Inch => "0.###",
			MeasureUnit.Centimetre => "0.##",
			_ => "0.#"
		};
		// Inches keep three decimals and the other units two before formatting. For example,
		// 0.12345 in shows as "0.123".
		double measured = Math.Round(CanvasViewModel.FromPoints(points, unit), unit == MeasureUnit.Inch ? 3 : 2);
		// Rounding can give negative zero, for example -0.004 cm to two places, which would
		// otherwise print as "-0".
		return (measured == 0 ? 0 : measured).ToString(format, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Null on either side counts as different.
	/// </summary>
	private static bool SameTargets(IReadOnlyList<SourcePosition>? a, IReadOnlyList<SourcePosition>? b)
		=> a is not null && b is not null && a.SequenceEqual(b);

	private void Commit(ParagraphMeasure measure, string? text)
	{
		// During an edit, the value goes to the rules selected when the edit began, even if the
		// shown selection has moved on since. Nothing is written when there are no targets or no
		// state.
		if (updating || (editTargets ?? shown?.Targets) is not { Count: > 0 } targets || shown is not { } state)
		{
			return;
		}
		if (string.IsNullOrWhiteSpace(text))
		{
			Error = null;
			// The write is not awaited, so Commit returns before the source changes.
			_ = set(targets, measure, null);
			return;
		}
		// A bare number is read in the shown unit. For example, "5" means 5 mm while millimetres
		// are chosen.
		if (!ParagraphSpacing.TryRead(text!, state.Unit, out double representation))
		{
			// Anything else that is accepted, such as an em, a percentage or a binding, is written
			// as it stands. Only its sign is checked.
			if (!ParagraphSpacing.TryReadOther(text!, out string? kept, out bool negative))
			{
				Error = "Not a length. Type a number of " + UnitText + ", such as 5 or 2.5, a length such as 1.5em or 5%, or a binding such as {indent}.";
				return;
			}
			if (negative && measure is ParagraphMeasure.SpaceBefore or ParagraphMeasure.SpaceAfter)
			{
				Error = "A space cannot be negative. Type 0 or more.";
				return;
			}
			Error = null;
			_ = set(targets, measure, kept);
			return;
		}
		if (representation < 0 && measure is ParagraphMeasure.SpaceBefore or ParagraphMeasure.SpaceAfter)
		{
			Error = "A space cannot be negative. Type 0 or more.";
			return;
		}
		Error = null;
		_ = set(targets, measure, ParagraphSpacing.Format(representation, state.Unit));
	}

	partial void OnLeftIndentChanged(string value) => Commit(ParagraphMeasure.LeftIndent, value);
	partial void OnRightIndentChanged(string value) => Commit(ParagraphMeasure.RightIndent, value);
	partial void OnFirstLineChanged(string value) => Commit(ParagraphMeasure.FirstLine, value);
	partial void OnSpaceBeforeChanged(string value) => Commit(ParagraphMeasure.SpaceBefore, value);
	partial void OnSpaceAfterChanged(string value) => Commit(ParagraphMeasure.SpaceAfter, value);
}

using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class PlacementViewModel : ObservableObject
{
    /// Fills the fields from the selected element's placement; null empties them. A field open
    /// for editing on the same element keeps what is typed in it.
    public void Show(PlacementState? state)
    {
        shown = state;
        Error = null;
        updating = true;
        try
        {
            HasPosition = state?.Mode is not null;
            // The position is matched by the mode's name. With no match, nothing is selected.
            SelectedPosition = state?.Mode is { } mode ? Positions.FirstOrDefault(p => p.Value == mode.ToString()) : null;
            IsPlaced = state?.Box is not null;
            CanMove = state?.CanMove == true;
            CanResize = state?.CanResize == true;
            Anchors = state?.Anchors ?? [];
            SelectedAnchor = Anchors.FirstOrDefault(a => a.Value == state?.Anchor);
            // Typed text is kept only for the same element. Selecting another element overwrites
            // every field.
            bool typing = editing is not null && editTarget == state?.Target;
            PageBox? box = state?.Box;
            if (!(typing && editing == "x"))
            {
                X = box is { } b ? Millimetres(b.X) : string.Empty;
            }

            if (!(typing && editing == "y"))
            {
                Y = box is { } b ? Millimetres(b.Y) : string.Empty;
            }

            if (!(typing && editing == "width"))
            {
                Width = box is { } b ? Millimetres(b.Width) : string.Empty;
            }

            Height = box is { } h ? Millimetres(h.Height) : string.Empty;
        }
        finally
        {
            // Runs even if a setter throws, so updating never stays set.
            updating = false;
        }
    }
}

using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.Globalization;
using System.Security;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
   /// <summary>A toolbox item that inserts the value at <paramref name="path"/> in the data;
   /// <paramref name="detail"/> says more about it where the caller knows more.</summary>
   public static ToolboxItem FieldItem(string path, string? detail = null)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(path);
      // The braces make the path a binding. Escape keeps characters such as < and & in the path
      // from breaking the markup, so "a<b" becomes "{a&lt;b}".
      string markup = "<text>" + SecurityElement.Escape("{" + path + "}") + "</text>";
      return new ToolboxItem("Field " + path, detail is { Length: > 0 } ? detail : "The value of " + path + " in the data.", [markup]);
   }

   /// <summary>The About window's view model.</summary>
   public AboutViewModel About { get; }

   /// <summary>Shows <paramref name="about"/> in its window.</summary>
   public Action<AboutViewModel>? ShowAboutWindow { get; set; }

   [RelayCommand]
   private void ShowAbout()
   {
      // A second request while the window is open does nothing.
      if (About.IsOpen)
      {
         return;
      }

      Action<AboutViewModel>? show = ShowAboutWindow;
      if (show is null)
      {
         About.Open(License.Summary, false);
         return;
      }

      // The About view model is opened before the window is shown, so the window sees it already
      // open.
      About.Open(License.Summary, true);
      try
      {
         show(About);
      }
      catch (InvalidOperationException error)
      {
         Trace.TraceWarning("The About window did not open: {0}", error.Message);
         // It is closed and opened again with false, so its state matches a window that never
         // appeared.
         About.Close(); // the window did not show
         About.Open(License.Summary, false);
      }
   }

   private void RefreshPageSetup()
   {
      PageSection? section = CurrentSection;
      // The setup is only read when the section's unit still resolves to an element. Otherwise
      // PageSetup becomes null.
      SectionSetup? setup = editor is not null && section is not null && editor.ElementAt(section.Unit) is not null
         ? editor.ReadSetup(section)
         : null;
      PageSetup = setup is null ? null : new PageSetup(setup.Size, setup.Landscape, setup.Margin);
      OnPropertyChanged(nameof(PageSetupText));
      // These commands can run or not depending on the page setup, so each is told to check again.
      NotifyPageCommands();
      SetPageSizeCommand.NotifyCanExecuteChanged();
      SetOrientationCommand.NotifyCanExecuteChanged();
      SetMarginsCommand.NotifyCanExecuteChanged();
      OnPropertyChanged(nameof(CanSetColumns));
      InsertFieldCommand.NotifyCanExecuteChanged();
      InsertTableCommand.NotifyCanExecuteChanged();
      FindCommand.NotifyCanExecuteChanged();
      ShowPageSetupCommand.NotifyCanExecuteChanged();
      InsertPageBreakCommand.NotifyCanExecuteChanged();
      SelectAllCommand.NotifyCanExecuteChanged();
      ShowDocumentPropertiesCommand.NotifyCanExecuteChanged();
      RefreshSectionProperties();
   }

   /// <summary>Selects the selected element and its siblings, or the elements at the top of the flow.</summary>
   [RelayCommand(CanExecute = nameof(CanEdit))]
   private void SelectAll()
   {
      // With nothing selected, the children of the "flow" node are used. Without a "flow" node,
      // the whole outline is used.
      OutlineNode? parent = SelectedOutlineNode?.Parent ?? OutlineNodeNamed(Outline, "flow");
      List<OutlineNode> top = parent is null ? [.. Outline] : [.. parent.Children];
      // An empty outline selects nothing and leaves the status as it was.
      if (top.Count == 0)
      {
         return;
      }

      List<SourcePosition> all = [];
      all.AddRange(from n in top select n.Position);
      SelectElements(all);
      StatusText = top.Count == 1
         ? "Selected 1 element."
         : string.Create(CultureInfo.InvariantCulture, $"Selected {top.Count} elements.");
   }

   /// <summary>Selects the document's first element and shows its properties.</summary>
   [RelayCommand(CanExecute = nameof(CanEdit))]
   private void ShowDocumentProperties()
   {
      if (Outline.Count == 0)
      {
         return;
      }
      // The first outline element is the one whose properties carry the document metadata.
      SelectElements([Outline[0].Position]);
      ShowProperties = true;
      StatusText = "The properties show the title, the author and the other metadata of the document.";
   }

   /// <summary>The guide-file key for a saved file (its folder and name), or its bookmark.</summary>
   public static string? GuidesKeyOf(OpenedFile? file)
   {
      string? folder = file?.Folder;
      if (folder is not null && folder.Length > 0)
      {
         // Trailing separators are trimmed, so a folder written with or without a final slash
         // gives the same key. The joining separator is always '/'.
         return folder.TrimEnd('/', '\\') + "/" + file?.Name;
      }
      string? bookmark = file?.Bookmark;
      // A file with no folder and no bookmark has no key, and its guides are not kept.
      return bookmark is not null && bookmark.Length > 0 ? bookmark : null;
   }

   /// <summary>Sets one of a page's margins on the master page the page uses.</summary>
   public Task SetMarginAsync(int pageNumber, MarginSide side, double points)
   {
      if (editor is null)
      {
         StatusText = CannotEditText();
         return Task.CompletedTask;
      }
      PageScene? scene = Canvas.Pages.FirstOrDefault(p => p.Scene.Number == pageNumber)?.Scene;
      // A page not on the canvas, or one without a content area, is left alone, with no message.
      if (scene?.ContentArea is not { } area)
      {
         return Task.CompletedTask;
      }

      // The current margins are worked out from the content area, so only the chosen side changes
      // and the others keep their values. For example, width 595 and an area ending at 538 give a
      // right margin of 57.
      double top = area.Y, right = scene.Width - area.Right, bottom = scene.Height - area.Bottom, left = area.X;
      AxtElement? master = MasterOf(scene.MasterName);
      if (master is null)
      {
         StatusText = scene.MasterName is { } missing
            ? "Cannot change the margin: the template has no <master name=\"" + missing + "\">."
            : "Cannot change the margin: page " + pageNumber.ToString(CultureInfo.InvariantCulture)
               + " uses the default master page. Add a <master> element to set its margins.";
         return Task.CompletedTask;
      }

      // A value containing a brace is a binding, and writing a plain length would replace it.
      if (master.GetAttribute("margin") is { } value && value.Contains('{', StringComparison.Ordinal))
      {
         StatusText = "Cannot change the margin: it is a binding (" + value + "). Change it in the properties.";
         return Task.CompletedTask;
      }
      switch (side)
      {
         case MarginSide.Top:
            top = points;
            break;
         case MarginSide.Right:
            right = points;
            break;
         case MarginSide.Bottom:
            bottom = points;
            break;
         // Any other side counts as left.
         default:
            left = points;
            break;
      }

      string margin = MarginValue(top, right, bottom, left);
      string what = side.ToString().ToLower(CultureInfo.InvariantCulture) + " margin";
      // The margin is written on the master page, so every page using that master changes.
      return SetPropertiesAsync(TemplateEditor.PositionOf(master), "Set the " + what,
         [new KeyValuePair<string, string>("margin", margin)]);
   }

   /// <summary>The margin value for the given sides in points: four equal sides shorten to one, equal top and
   /// bottom with equal right and left to two; negative sides count as zero.</summary>
   public static string MarginValue(double top, double right, double bottom, double left)
   {
      // Negative sides are clamped to zero before conversion.
      string t = Lengths.ToMillimetres(Math.Max(0, top)), r = Lengths.ToMillimetres(Math.Max(0, right));
      string b = Lengths.ToMillimetres(Math.Max(0, bottom)), l = Lengths.ToMillimetres(Math.Max(0, left));
      // The sides are compared after conversion, so sides that give the same millimetre text count
      // as equal. Four equal sides give one value, and top = bottom with right = left gives two. A
      // three-value form is never produced.
      return t == r && r == b && b == l ? t : t == b && r == l ? $"{t} {r}" : $"{t} {r} {b} {l}";
   }

   /// <summary>Puts a deleted guide back.</summary>
   private void RestoreGuide(Guide? guide)
   {
      if (guide is not null)
      {
         Canvas.AddGuide(guide);
      }
   }

   /// <summary>Puts cleared guides back, keeping any the designer has added since.</summary>
   private void RestoreGuides(IReadOnlyList<Guide> guides)
   {
      Canvas.ShowGuides = true;
      // The cleared guides come first, then those added since. Contains skips any that are already
      // back.
      Canvas.SetGuides(
         [.. guides, .. Canvas.Guides.Where(g => !guides.Contains(g))], true);
   }

   private void InitializeRulers()
   {
      // The canvas is set from the settings before the handler is attached, so these first
      // assignments are not written back.
      Canvas.ShowRulers = settings.ShowRulers;
      Canvas.ShowGuides = settings.ShowGuides;
      Canvas.SnapToGuides = settings.SnapToGuides;
      Canvas.PropertyChanged += (_, e) =>
      {
         switch (e.PropertyName)
         {
            // The guards skip writing a setting that already holds the canvas value.
            case nameof(CanvasViewModel.ShowRulers) when settings.ShowRulers != Canvas.ShowRulers:
               settings.ShowRulers = Canvas.ShowRulers;
               break;
            case nameof(CanvasViewModel.ShowGuides) when settings.ShowGuides != Canvas.ShowGuides:
               settings.ShowGuides = Canvas.ShowGuides;
               break;
            case nameof(CanvasViewModel.SnapToGuides) when settings.SnapToGuides != Canvas.SnapToGuides:
               settings.SnapToGuides = Canvas.SnapToGuides;
               break;
            case nameof(CanvasViewModel.Unit) when settings.MeasureUnit != Canvas.Unit:
               settings.MeasureUnit = Canvas.Unit;
               break;
         }
      };
      Canvas.GuidesChanged += (_, _) => KeepGuides();
      Canvas.GuideRemoved += (_, e) => Notify(ToastKind.Info, "Guide removed.",
         "Undo", new RelayCommand(() => RestoreGuide(e.Guide)));
      Canvas.GuidesCleared += (_, e) =>
      {
         // The file and template are captured when the guides are cleared. Undo then only restores
         // them while that same document is still open.
         string? file = guidesFile;
         string? template = document?.Name;
         Notify(ToastKind.Info, e.Guides.Count == 1 ? "Guide cleared." : "Guides cleared.",
            "Undo", new RelayCommand(() =>
            {
               if (file == guidesFile && template == document?.Name) // not while another document is open
               {
                  RestoreGuides(e.Guides);
               }
            }));
      };
      // This async lambda is an event handler, so an exception escaping it would not reach the
      // code that raised the event. It is caught here and shown instead. ConfigureAwait(true)
      // keeps the Notify call on the calling context.
      Canvas.MarginChangeRequested += async (_, e) =>
      {
         try
         {
            await SetMarginAsync(e.PageNumber, e.Side, e.Points).ConfigureAwait(true);
         }
         catch (Exception error) when (error is not OutOfMemoryException)
         {
            Notify(ToastKind.Error, "The margin could not be changed: " + error.Message);
         }
      };
   }

   /// <summary>Remembers the guides of the open document, so they are there again the next time it opens.</summary>
   private void KeepGuides()
   {
      // Without a key, guide changes are not saved.
      if (guidesFile is not null)
      {
         settings.SetGuidesOf(guidesFile, Canvas.Guides);
      }
   }

   /// <summary>The master named by a page's <c>master</c> attribute, or the template's unnamed master page;
   /// a name the template lacks falls back to the only master when that one is unnamed.</summary>
   private AxtElement? MasterOf(string? name)
   {
      List<AxtElement> masters = editor?.Document.Root is { } root ? [.. root.Elements("master")] : [];
      if (name is not { Length: > 0 })
      {
         // A missing or empty name picks the first master without a name attribute.
         return masters.FirstOrDefault(m => m.GetAttribute("name") is null);
      }
      AxtElement? named = masters.FirstOrDefault(m => m.GetAttribute("name") == name);
      // A page naming "cover" in a template whose only master is unnamed gets that master.
      return named ?? (masters.Count == 1 && masters[0].GetAttribute("name") is null ? masters[0] : null);
   }

   /// <summary>The properties of the section the cursor is in, to show in the Properties panel.</summary>
   public SectionPropertiesViewModel SectionProperties =>
      sectionProperties ??= new SectionPropertiesViewModel(ApplySectionSettingAsync);

   /// <summary>What a page's size is called in words: the size as written, or width × height when it gives
   /// two measures; landscape is added when the size does not give two measures.</summary>
   public static string PaperWords(SectionSetup setup)
   {
      ArgumentNullException.ThrowIfNull(setup);
      string[] parts = setup.Size.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      // An empty size reads as "A4". "210mm 297mm" reads as "210mm × 297mm". Any other form is
      // shown trimmed, as written.
      string basics = parts.Length switch
      {
         0 => "A4",
         2 => parts[0] + " × " + parts[1],
         _ => setup.Size.Trim()
      };
      // Landscape is not added to two measures, because they already state the orientation.
      return setup.Landscape && parts.Length != 2 ? basics + " landscape" : basics;
   }

   /// <summary>"Section 2 of 3 · A4 landscape" for a section of the open document.</summary>
   public string SectionTitle(PageSection section)
   {
      ArgumentNullException.ThrowIfNull(section);
      int position = IndexOf(section);
      // A section missing from the list gives an empty title.
      return editor is null || position < 0 ? string.Empty
         : string.Create(CultureInfo.InvariantCulture,
            $"Section {position + 1} of {sections.Count} · {PaperWords(editor.ReadSetup(section))}");
   }

   /// <summary>Moves the page strip's cursor to the page, unless it is there already.</summary>
   private void FocusPage(int pageNumber)
   {
      if (ItemOf(pageNumber) is not { } page || page == CurrentPageItem)
      {
         return;
      }
      // The flag is true only while CurrentPageItem is being set here. The finally block resets it
      // even when a handler throws.
      followingView = true;
      try
      {
         CurrentPageItem = page;
      }
      finally
      {
         followingView = false;
      }
   }

   /// <summary>Fills in the properties of the cursor's section, shown while no element is selected.</summary>
   private void RefreshSectionProperties()
   {
      // The section facts only show while no element is selected.
      SectionProperties.Show(SectionFactsOf(CurrentSection), !Properties.HasElement);
      RefreshStatusInfo();
   }

   private SectionFacts? SectionFactsOf(PageSection? section)
   {
      if (editor is null || section is null || editor.ElementAt(section.Unit) is null
         || IndexOf(section) < 0)
      {
         return null;
      }

      SectionSetup setup = editor.ReadSetup(section);
      (IReadOnlyList<string> choices, int now) = MasterChoicesOf(section);
      // A page of its own with no master has nothing to hold headers, so header settings are
      // turned off.
      AxtElement? master = section.IsFixedPage && section.Master is null ? null : editor.MasterNamed(section.Master);
      AxtElement? break_ = section.Break is { } at ? editor.ElementAt(at) : null;
      string kind = section.Kind switch
      {
         PageSectionKind.Page => "a page of its own",
         PageSectionKind.Merge => "a data merge",
         _ => section.StartsWithBreak ? "running text after a section break" : "running text"
      };
      return new SectionFacts
      {
         Title = SectionTitle(section),
         Description = PagesOf(section) + ", " + kind,
         MasterChoices = choices,
         MasterIndex = now,
         MasterNote = MasterNoteOf(section, choices.Count, now),
         Setup = setup,
         CanSetFacing = !section.IsFixedPage,
         CanSetHeaders = master is not null,
         DifferentFirstPage = master is not null && editor.HasDifferentFirstPage(section.Master),
         DifferentOddEven = master is not null && editor.HasDifferentOddEven(section.Master),
         HasBreak = break_ is not null,
         BreakTo = break_?.GetAttribute("to")?.Trim() is "right" or "left"
            ? break_!.GetAttribute("to")!.Trim() : "next",
         SuppressMasterContent = string.Equals(break_?.GetAttribute("suppress-master-content"), "true", StringComparison.OrdinalIgnoreCase),
         SharingSections = [.. editor.SectionsSharingMaster(section).Select(s => IndexOf(s) + 1).Where(n => n > 0)],
         CanEdit = CanEdit
      };
   }

   /// <summary>The master pages the section can use, and which one it uses: "Default master page" (or "None"
   /// for a page of its own) first when the section does not start with a break, then the document's, and -1
   /// when a section break's master is not among them.</summary>
   private (IReadOnlyList<string> Choices, int Index) MasterChoicesOf(PageSection section)
   {
      if (editor is null)
      {
         return ([], -1);
      }

      IReadOnlyList<string> masters = editor.MasterNames();
      List<string> choices = [];
      if (!section.StartsWithBreak)
      {
         choices.Add(section.IsFixedPage ? "None: a page of its own" : "Default master page");
      }
      foreach (string name in masters)
      {
         // the sections that use it, or its name when none does
         List<int> users = [.. sections.Select((s, i) => (Section: s, Number: i + 1)).Where(p => p.Section.Master == name).Select(p => p.Number)];
         string used = users.Count switch
         {
            0 => name,
            1 => "Section " + users[0].ToString(CultureInfo.InvariantCulture),
            _ => "Sections " + string.Join(", ", users)
         };
         // and the paper the master sets
         (string size, bool landscape) = SectionSetup.SplitSize(editor.MasterNamed(name)?.GetAttribute("size"));
         choices.Add(used + " · " + PaperWords(new SectionSetup { Size = size, Landscape = landscape }));
      }

      int offset = section.StartsWithBreak ? 0 : 1;
      // Maps the section's master onto the list built above. Without a break the list starts with
      // the default entry, so a master at index 1 in masters is choice 2. A master the list lacks,
      // or no master at all, gives 0 (the default) without a break and -1 with one.
      return (choices, section.Master is { } named ? (System.Linq.Enumerable.ToList(masters).IndexOf(named) is var i && i >= 0 ? i + offset : section.StartsWithBreak ? -1 : 0)
         : section.StartsWithBreak ? -1 : 0);
   }

   /// <summary>What needs saying about a section's master in words: a section break that names no master, or
   /// one whose master the template does not have, or a section break with only one master to choose.</summary>
   private static string MasterNoteOf(PageSection section, int choices, int index)
   {
      if (section.StartsWithBreak && index < 0)
      {
         string? name = section.Master;
         return name is null ? "The section break names no master page. Pick one."
            : "The section break names the master page \"" + name + "\", which the template does not have. Pick one.";
      }
      // With a break and at most one choice, there is no other master to switch to.
      return choices <= 1 && section.StartsWithBreak
         ? "A section break needs a named master page, and this is the only one. Add a master page to choose another."
         : string.Empty;
   }

   /// <summary>Sets one property of the section under the cursor.</summary>
   private Task ApplySectionSettingAsync(SectionSetting setting, object? value)
   {
      if (editor is null || CurrentSection is not { } section)
      {
         return Task.CompletedTask;
      }
      return EditAsync(() =>
      {
         EditResult? result = SectionEdit(section, setting, value);
         if (result is null)
         {
            return null;
         }
         // The edit carries no selection, neither in its undo step nor in the result.
         editor?.SetLastStepSelection(null);
         return result with { Selection = null };
      });
   }

   /// <summary>The edit for one section setting, or nothing when the value does not fit, the setting does not
   /// apply to the section, or there is nothing to change.</summary>
   private EditResult? SectionEdit(PageSection section, SectionSetting setting, object? value)
   {
      if (editor is null)
      {
         return null;
      }

      SectionSetup setup = editor.ReadSetup(section);
      // A value that is not a string becomes empty text. Size refuses it, but margins pass it on
      // as it is.
      string text = value as string ?? string.Empty;
      bool on = value is bool flag && flag;
      switch (setting)
      {
         case SectionSetting.Master:
            {
               IReadOnlyList<string> masters = editor.MasterNames();
               // The inverse of MasterChoicesOf's offset. Without a break, choice 0 becomes -1,
               // which means no master (the default). With a break, -1 is refused, because a
               // section break must name a master.
               int index = value is int i ? i - (section.StartsWithBreak ? 0 : 1) : -1;
               return index < -1 || index >= masters.Count || index == -1 && section.StartsWithBreak ? null
                  : editor.ApplySetup(section, setup with { Master = index < 0 ? null : masters[index] }, false);
            }

         case SectionSetting.Size:
            return text.Length > 0 ? editor.ApplySetup(section, setup with { Size = text }, false) : null;

         case SectionSetting.Landscape:
            return editor.ApplySetup(section, setup with { Landscape = on }, false);

         case SectionSetting.MarginTop:
            return editor.ApplySetup(section, setup with { MarginTop = text }, false);

         case SectionSetting.MarginRight:
            return editor.ApplySetup(section, setup with { MarginRight = text }, false);

         case SectionSetting.MarginBottom:
            return editor.ApplySetup(section, setup with { MarginBottom = text }, false);

         case SectionSetting.MarginLeft:
            return editor.ApplySetup(section, setup with { MarginLeft = text }, false);

         case SectionSetting.Facing:
            return section.IsFixedPage ? null : editor.ApplySetup(section, setup with { Facing = on }, false);

         case SectionSetting.DifferentFirstPage:
         case SectionSetting.DifferentOddEven:
            return SetHeaderKind(section, setting == SectionSetting.DifferentFirstPage, on);

         case SectionSetting.BreakTo:
            return section.Break is { } to ? editor.SetAttributes(
               to, "Set where the section goes on",
               [new KeyValuePair<string, string?>("to", text is "right" or "left" ? text : null)])
               : null;

         case SectionSetting.SuppressMasterContent:
            return section.Break is { } suppress ? editor.SetAttributes(
               suppress,
               on ? "Leave out the header, footer and layers on the break page"
                  : "Show the header, footer and layers on the break page",
               [new KeyValuePair<string, string?>("suppress-master-content", on ? "true" : null)])
               : null;

         default:
            return null;
      }
   }

   /// <summary>Turns the section's own first-page or odd/even headers and footers on or off. When sections
   /// share its master, an own master is given to it first, so the change is this section's alone.</summary>
   private EditResult? SetHeaderKind(PageSection section, bool firstPage, bool on)
   {
      if (editor is null)
      {
         return null;
      }

      string? master = section.Master;
      // Asking for the state the master already has makes no edit.
      if ((firstPage ? editor.HasDifferentFirstPage(master) : editor.HasDifferentOddEven(master)) == on)
      {
         return null;
      }

      EditResult? own = null;
      if (editor.SectionsSharingMaster(section).Count > 0)
      {
         // The section is given its own copy of the master, and the rest of this method edits that
         // copy by its name.
         own = editor.OwnMasterForSection(section);
         if (own?.Selection is { } started && editor.ElementAt(started) is { } copy)
         {
            master = copy.GetAttribute("name");
         }
      }
      EditResult? changed = firstPage ? editor.SetDifferentFirstPage(master, on)
         : editor.SetDifferentOddEven(master, on);
      if (changed is null)
      {
         return own; // the copy stays
      }
      if (own is not null)
      {
         editor.JoinLastSteps(changed.Label); // one undo step for both
      }
      return changed;
   }

   /// <summary>Whether the section under the cursor starts with a section break and so can be joined with
   /// the one before it.</summary>
   public bool CanJoinSection => CanChangePages && CurrentSection is { StartsWithBreak: true };

   /// <summary>Whether the section under the cursor shares its master with other sections, so it can be
   /// given a master of its own.</summary>
   public bool CanOwnSectionMaster => CanChangePages && CurrentSection is { } section
      && editor?.SectionsSharingMaster(section).Count > 0;
}

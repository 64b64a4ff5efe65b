using System;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// One tab's header: a focusable border, styled as a plain <c>Border</c>, that raises
/// <see cref="SelectRequested"/> when asked to become the selected tab.
/// </summary>
public sealed class DocumentTabHeader : Border
{
    /// <summary>
    /// The owner sets this; the header never changes it itself.
    /// </summary>
    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<DocumentTabHeader, bool>(nameof(IsSelected));

    /// <summary>
    /// Bubbles so a containing view can handle selection for every header.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> SelectRequestedEvent =
        RoutedEvent.Register<DocumentTabHeader, RoutedEventArgs>(nameof(SelectRequested), RoutingStrategies.Bubble);

    static DocumentTabHeader()
    {
        // Borders are not focusable by default; without this, keyboard focus would skip the tab.
        FocusableProperty.OverrideDefaultValue<DocumentTabHeader>(true);
    }

    public event EventHandler<RoutedEventArgs>? SelectRequested
    {
        add => AddHandler(SelectRequestedEvent, value);
        remove => RemoveHandler(SelectRequestedEvent, value);
    }

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// Border styles apply to this type; without the override, selectors for Border would not match
    /// it.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    // A plain control peer that reports itself as a tab item and advertises selection
    // through the same IsSelected property the tab visuals bind.
    protected override AutomationPeer OnCreateAutomationPeer() => new HeaderAutomationPeer(this);

    private sealed class HeaderAutomationPeer : ControlAutomationPeer, ISelectionItemProvider
    {
        private readonly DocumentTabHeader _owner;

        public HeaderAutomationPeer(DocumentTabHeader owner) : base(owner) => _owner = owner;

        public bool IsSelected => _owner.IsSelected;
        public ISelectionProvider? SelectionContainer => null;

        /// <summary>
        /// Only raises the request; IsSelected changes only if a handler updates it.
        /// </summary>
        public void Select() =>
            _owner.RaiseEvent(new RoutedEventArgs(SelectRequestedEvent, _owner));

        /// <summary>
        /// Tabs are single-select, so adding to the selection means selecting.
        /// </summary>
        public void AddToSelection() => Select();
        /// <summary>
        /// A tab cannot be deselected on its own.
        /// </summary>
        public void RemoveFromSelection() { }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.TabItem;
        protected override bool IsContentElementCore() => true;
        protected override bool IsControlElementCore() => true;
    }
}

/*
 * Builds two parts of the main view in code: an icon-only rail entry button and a toast
 * notification. Both get their content from bindings against the DataContext they inherit. The
 * rail button reads Title and IconKey, and its clicks go to OnRailEntryClick. The toast reads
 * Text, IsSuccess, IsError, IsInfo, ActionText and HasAction. It also carries its own name scope,
 * so its dismiss and action buttons can be looked up by name inside it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    private Control CreateRailEntryButton()
    {
        var button = new Button();
        button.Classes.Add("tool");
        button.Classes.Add("icon");
        button.Classes.Add("railEntry");
        button.Padding = new Thickness(7);
        // The handler is added without handledEventsToo, so it does not receive a click that an
        // earlier handler has already marked handled.
        button.AddHandler(Button.ClickEvent, OnRailEntryClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        button.Bind(ToolTip.TipProperty, new Binding("Title"));
        // The button shows only an icon, so Title gives it both its tooltip and its accessible
        // name.
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));

        var icon = new PathIcon();
        button.Content = icon;
        icon.Classes.Add("tool");
        icon.Width = 14;
        icon.Height = 14;
        // The ToolboxIcons converter turns the bound IconKey into the path geometry the icon
        // draws.
        icon.Bind(PathIcon.DataProperty, new Binding("IconKey") { Converter = ToolboxIcons.Instance });

        return button;
    }

    private Control CreateToast()
    {
        var toast = new Border();
        // Names given in code are not registered automatically, so the toast gets its own scope.
        // The two button names below are registered there and must be found through this scope,
        // not the view's.
        var nameScope = new NameScope();
        NameScope.SetNameScope(toast, nameScope);
        toast.Classes.Add("toast");
        // Polite lets screen readers announce a new message without interrupting current speech.
        // The name is bound to Text so it is what gets read.
        AutomationProperties.SetLiveSetting(toast, AutomationLiveSetting.Polite);
        toast.Bind(AutomationProperties.NameProperty, new Binding("Text"));
        // This starts as a zero-offset translation, so the toast can be moved visually without
        // changing its layout.
        toast.RenderTransform = new TranslateTransform();

        var dock = new DockPanel();
        toast.Child = dock;

        // DockPanel lays out children in the order they are added. Because the dismiss button
        // comes first it takes the far right edge, the action button then docks just left of it,
        // and the message text is added last so it fills what remains.
        var dismissButton = new Button();
        dock.Children.Add(dismissButton);
        DockPanel.SetDock(dismissButton, Dock.Right);
        dismissButton.Name = "DismissToastButton";
        nameScope.Register("DismissToastButton", dismissButton);
        dismissButton.Classes.Add("tool");
        dismissButton.Classes.Add("icon");
        dismissButton.Padding = new Thickness(6);
        dismissButton.MinHeight = PageDragScrollEdge;
        dismissButton.MinWidth = PageDragScrollEdge;
        // The negative top and bottom margins let the larger dismiss hit area overlap the toast's
        // padding instead of making the row taller.
        dismissButton.Margin = new Thickness(10, -2, -4, -2);
        dismissButton.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(dismissButton, "Dismiss");
        ToolTip.SetTip(dismissButton, "Dismiss");

        var closeIcon = new PathIcon();
        dismissButton.Content = closeIcon;
        closeIcon.Classes.Add("tool");
        closeIcon.Width = 10;
        closeIcon.Height = 10;
        // If the resource is missing or is not a Geometry, the cast gives null and the icon draws
        // nothing.
        closeIcon.Data = this.FindResource("IconClose") as Geometry;

        var iconPanel = new Panel();
        dock.Children.Add(iconPanel);
        DockPanel.SetDock(iconPanel, Dock.Left);
        iconPanel.Margin = new Thickness(0, 1, 10, 0);
        iconPanel.VerticalAlignment = VerticalAlignment.Top;

        // The success, error and info icons share one Panel and stack in the same spot. Which ones
        // show depends only on their bound flags.
        var successIcon = new PathIcon();
        iconPanel.Children.Add(successIcon);
        successIcon.Classes.Add("tool");
        successIcon.Classes.Add("toastSuccess");
        successIcon.Data = this.FindResource("IconSuccess") as Geometry;
        successIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSuccess"));

        var errorIcon = new PathIcon();
        iconPanel.Children.Add(errorIcon);
        errorIcon.Classes.Add("tool");
        errorIcon.Classes.Add("toastError");
        errorIcon.Data = this.FindResource("IconError") as Geometry;
        errorIcon.Bind(Visual.IsVisibleProperty, new Binding("IsError"));

        var infoIcon = new PathIcon();
        iconPanel.Children.Add(infoIcon);
        infoIcon.Classes.Add("tool");
        infoIcon.Classes.Add("toastInfo");
        infoIcon.Data = this.FindResource("IconInfo") as Geometry;
        infoIcon.Bind(Visual.IsVisibleProperty, new Binding("IsInfo"));

        var actionButton = new Button();
        dock.Children.Add(actionButton);
        DockPanel.SetDock(actionButton, Dock.Right);
        actionButton.Name = "ToastActionButton";
        nameScope.Register("ToastActionButton", actionButton);
        actionButton.Classes.Add("tool");
        actionButton.Classes.Add("toastAction");
        actionButton.Margin = new Thickness(10, -4, 0, -4);
        actionButton.VerticalAlignment = VerticalAlignment.Center;
        actionButton.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
        // The action button is hidden whenever HasAction is false, whatever ActionText holds.
        actionButton.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));

        var messageText = new TextBlock();
        dock.Children.Add(messageText);
        messageText.Bind(TextBlock.TextProperty, new Binding("Text"));
        // Wrapping lets a long message grow the toast's height instead of being clipped, because
        // the text only gets the width left over after the docked children.
        messageText.TextWrapping = TextWrapping.Wrap;
        messageText.VerticalAlignment = VerticalAlignment.Center;

        return toast;
    }
}

/*
 * Builds the row visuals and small helper types the main window uses for its lists and pickers.
 * Both templates create their controls in code and bind each shown value by property name, so any
 * item exposing Indent, Name and Count, or Title and Subtitle, can be shown. Muted text colour
 * comes from a resource lookup. The nested choice classes pair a stored value with the text their
 * ToString returns.
 */
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System.Globalization;

namespace Syvanix.SecureKey.App
{
    public partial class MainWindow : Window
    {
        // Group row: indented name with the entry count on the right.
        static readonly FuncDataTemplate<object> s_groupRowTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            // The name column takes the remaining width and the count only what it needs, so a
            // long name is cut with an ellipsis instead of pushing the count out of view.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // The whole row is shifted by the item's Indent value.
            grid.Bind(Layoutable.MarginProperty, new Binding("Indent"));

            var tbName = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            tbName.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(tbName);

            var tbCount = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tbCount, 1);
            tbCount.Bind(TextBlock.TextProperty, new Binding("Count"));
            // Bound to the resource observable rather than read once, so the colour follows a
            // resource change while the row exists.
            tbCount.Bind(TextBlock.ForegroundProperty, tbCount.GetResourceObservable("Muted"));
            grid.Children.Add(tbCount);

            return grid;
        });

        // Entry row: title over a muted subtitle.
        static readonly FuncDataTemplate<object> s_entryRowTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            var pnl = new StackPanel();

            var tbTitle = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            tbTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            pnl.Children.Add(tbTitle);

            var tbSubtitle = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            tbSubtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            tbSubtitle.Bind(TextBlock.ForegroundProperty, tbSubtitle.GetResourceObservable("Muted"));
            pnl.Children.Add(tbSubtitle);

            return pnl;
        });

        sealed class TypeChoice
        {
            public EntryTypeDefinition Definition { get; set; }
            public string Lang { get; set; }

            /// <summary>
            /// For a definition numbered 3 the text is "3. " followed by its name in the language
            /// held by Lang; the number uses the invariant culture so it does not vary with the
            /// user's locale.
            /// </summary>
            public override string ToString()
                => Definition.Number.ToString(CultureInfo.InvariantCulture) + ". " + Definition.GetName(Lang);
        }

        /// <summary>
        /// ToString returns only the label, so the mode itself never appears as text.
        /// </summary>
        sealed class SortChoice
        {
            public VaultSortMode Mode { get; set; }
            public string Label { get; set; }

            public override string ToString() => Label;
        }

        sealed class KindChoice
        {
            public EntryFieldKind Kind { get; set; }
            public string Label { get; set; }

            public override string ToString() => Label;
        }

        /// <summary>
        /// Holds, for one field template, the controls built for it and three flags kept per field.
        /// </summary>
        sealed class DynamicEditField
        {
            public EntryFieldTemplate Template { get; set; }
            public TextBox VisibleBox { get; set; }
            public SecretEditBox ProtectedBox { get; set; }
            public Button RevealButton { get; set; }
            public bool IsProtected { get; set; }
            public bool Dirty { get; set; }
            public bool IsAddedCustom { get; set; }
            public Control Container { get; set; }
        }

        enum GroupPanelMode
        {
            None,
            Create,
            Rename,
            Move
        }

        enum PendingLeaveAction
        {
            None,
            Lock,
            Close
        }
    }
}

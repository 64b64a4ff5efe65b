using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor {
	/// <summary>Insert a column to the right of a cell, or to the left of it when <paramref name="right" /> is false.</summary>
	public EditResult InsertColumn( SourcePosition position, bool right ) {
		var place = CellOf( position )
			?? throw new InvalidOperationException( "Select a cell of a table." );
		// Going right skips the whole span. A cell at column 2 with span 3 puts the new column at
		// 5.
		var index = right ? place.Column + place.Span : place.Column;
		var table = place.Table;

		var count = ColumnCount( table );
		var tracks = Tracks( table.GetAttribute( "columns" ) ).ToList();
		var grid = GridOf( table );

		AxtElement selected = null;

		// The grid is taken before any change, and the loop keeps reading it while it edits, so
		// every row and column index refers to the table as it was before the insert.
		return Apply( right ? "Insert a column right" : "Insert a column left", position, () => {
			// A cell that spans several rows is listed in each of those rows. The set makes it
			// grow by one column only once, and it compares cells by reference.
			var split = new HashSet< AxtElement >( ReferenceEqualityComparer.Instance );

			for ( var grow = 0; grow < grid.Rows.Count; grow++ ) {
				var row = grid.Rows[ grow ];
				var owners = grid.Owners[ grow ];
				AxtElement cell = null;

				if ( index < owners.Count ) {
					var occupant = owners[ index ];

					if ( occupant != null ) {
						var ( _, from, span, _ ) = grid.Cells[ occupant ];

						if ( from < index ) {
							// The column cuts through a merged cell of this row: the cell grows by one.
							if ( !split.Add( occupant ) ) continue;

							SetSpan( occupant, span + 1 );

							continue;
						}

						// The column slides in before a cell that starts here.
						cell = NewCell( occupant );

						// A cell rooted in an earlier row covers this column and also starts here.
						// This row has no element to insert before, so the new cell goes in at the
						// grid position.
						if ( occupant.Parent == row )
							occupant.AddBeforeSelf( cell );
						else
							InsertInRow( grid, grow, index, cell );
					}
				}

				// The column falls on an edge of the table: after the last cell's region.
				if ( index == owners.Count ) {
					var last = Cells( row ).LastOrDefault();

					if ( last != null ) {
						cell = NewCell( last );

						last.AddAfterSelf( cell );
					} else if ( owners.LastOrDefault() is { } anchor ) {
						cell = NewCell( anchor );

						row.Add( cell );
					}
				}

				if ( cell != null && row == place.Row ) selected = cell;
			}

			if ( tracks.Count > 0 ) {
				// A track left short by a ragged row takes the default width.
				while ( tracks.Count < count ) tracks.Add( "1fr" );

				// Math.Min keeps the insert index within the list.
				tracks.Insert( Math.Min( index, tracks.Count ), "1fr" );

				table.SetAttribute( "columns", string.Join( ' ', tracks ) );
			}

			return (AxtNode) selected ?? place.Cell;
		} );
	}

	/// <summary>Remove the row a position is in, or the table that holds it.</summary>
	public EditResult DeleteRow( SourcePosition position ) {
		var row = RowOf( position )
			?? throw new InvalidOperationException( "Select a cell or a row of a table." );
		var table = TableOf( PositionOf( row )! );

		// Deleting the last row deletes the table.
		if ( Rows( table ).Count() <= 1 ) return DeleteTable( position );

		// A row inside `<for>` or `<if>` goes with it when it is the only row there.
		var control = row.Parent as AxtElement;
		var wrapped = control?.LocalName is "for" or "if" && control.Elements().Count() == 1;
		var target = wrapped ? control : row;

		// What shows where the row was is selected afterwards.
		var select = Sibling( target, true ) ?? Sibling( target, false ) ?? table;

		// A wrapper is not selected itself: its first child is, or the wrapper when it is empty.
		var anchor = select.LocalName is "for" or "if" or "else"
			? select.Elements().FirstOrDefault() ?? (AxtElement) select
			: select;

		var grid = GridOf( table );
		var at = grid.Rows.FindIndex( r => r == row );

		return Apply( "Delete the row", position, () => {
			// Spans are repaired only when the bare row goes. A whole `<for>` or `<if>` is removed
			// without this repair, and so is a row the grid does not list (at is -1).
			if ( target == row && at >= 0 ) {
				// A cell rooted here is stretched over the rows it still has below it.
				foreach ( var cell in grid.Owners[ at ].Where( c => c != null ).Distinct( ReferenceEqualityComparer.Instance ).Cast< AxtElement >().ToList() ) {
					var ( from, column, _, rspan ) = grid.Cells[ cell ];

					// A cell rooted above loses one row. A cell rooted here moves down to the next
					// row: rowspan 3 at row 2 becomes rowspan 2 rooted in row 3.
					if ( from < at )
						SetRowSpan( cell, rspan - 1 );
					else if ( rspan > 1 && at + 1 < grid.Rows.Count ) {
						SetRowSpan( cell, rspan - 1 );

						PlaceInRow( grid, at + 1, column, cell, true );
					}
				}
			}

			target.Remove();

			return Cells( anchor ).FirstOrDefault() ?? anchor;
		} );
	}

	/// <summary>Remove the column a position is in, or the table that holds it.</summary>
	public EditResult DeleteColumn( SourcePosition position ) {
		var place = CellOf( position )
			?? throw new InvalidOperationException( "Select a cell of a table." );
		var table = place.Table;

		// Deleting the only column deletes the table.
		if ( ColumnCount( table ) <= 1 ) return DeleteTable( position );

		var index  = place.Column;
		var tracks = Tracks( table.GetAttribute( "columns" ) ).ToList();

		// A cell beside the deleted column, if there is one.
		var select = Sibling( place.Cell, true ) ?? Sibling( place.Cell, false ) ?? place.Row;

		// Each crossed cell loses a column; when it was its only column, the cell goes unless it is the last of its row.
		var grid = GridOf( table );

		return Apply( "Delete the column", position, () => {
			var done = new HashSet< AxtElement >( ReferenceEqualityComparer.Instance );

			for ( var from = 0; from < grid.Rows.Count; from++ ) {
				var occupant = grid.Owner( from, index );

				// A cell spanning several rows is met once per row, but it shrinks only once.
				if ( occupant == null || !done.Add( occupant ) ) continue;

				var ( _, _, span, _ ) = grid.Cells[ occupant ];

				if ( span > 1 )
					SetSpan( occupant, span - 1 );
				else if ( occupant.Parent is AxtElement cell && Cells( cell ).Count() > 1 )
					occupant.Remove();
			}

			// Track widths change only when the table declares them and the column has one.
			if ( index < tracks.Count ) {
				tracks.RemoveAt( index );

				table.SetAttribute( "columns", string.Join( ' ', tracks ) );
			}

			return select;
		} );
	}

	/// <summary>Remove the table a position is in.</summary>
	public EditResult DeleteTable( SourcePosition position ) {
		var table = TableOf( position )
			?? throw new InvalidOperationException( "Select a table or a cell of it." );

		var done = Delete( PositionOf( table ) );

		return done == null ? null : done with { Label = "Delete the table" };
	}

	/// <summary>Merge the cell with the cell to its right.</summary>
	public EditResult MergeCellRight( SourcePosition position ) {
		var place = CellOf( position )
			?? throw new InvalidOperationException( "Select a cell of a table." );

		var next = Sibling( place.Cell, true );

		// Only a `<cell>` qualifies. A `<for>` or `<if>` next in the row is refused.
		if ( next is not { LocalName: "cell" } )
			throw new InvalidOperationException( "The cell is the last of its row: there is no cell right of it to merge with." );

		var grid = GridOf( place.Table );
		var ( _, column, _, rows ) = grid.Cells[ next ];

		// The right cell must start where this one ends and cover as many rows, or the merged cell
		// would not be a rectangle.
		if ( column != place.Column + place.Span || rows != place.RowSpan )
			throw new InvalidOperationException( "The cell right of it covers other rows. Merge cells that cover the same rows." );

		var cell    = place.Cell;
		var span    = place.Span + SpanOf( next );
		var text    = next.InnerText.Trim();
		// Two text-only cells join their trimmed texts with a space: "A" and "B" give "A B".
		var merged  = HoldsOnlyText( cell ) && HoldsOnlyText( next );

		return Apply( "Merge the cells", position, () => {
			SetSpan( cell, span );

			if ( merged && text.Length > 0 ) {
				var kept = cell.InnerText.Trim();

				cell.SetText( kept.Length == 0 ? text : kept + " " + text );
			} else if ( !merged ) {
				// Mixed kinds merge to the wrapper of the cell that came first.
				if ( next.Nodes.Any( n => n is not AxtText { IsWhitespace: true } ) ) {
					// The space is added only when both cells hold more than whitespace.
					if ( cell.Nodes.Any( n => n is not AxtText { IsWhitespace: true } ) ) cell.Add( new AxtText( " " ) );
				}

				// The nodes are copied to a list first, because MoveTo changes next.Nodes while
				// the loop runs.
				foreach ( var content in next.Nodes.ToList() )
					content.MoveTo( cell );
			}

			next.Remove();

			return cell;
		} );
	}

	/// <summary>The cell below a position, when one crosses the same columns and the same rows as its cell.</summary>
	public AxtElement CellBelow( SourcePosition position ) {
		var place = CellOf( position );

		if ( place == null ) return null;

		var grid = GridOf( place.Table );
		var ( row, column, span, rows ) = grid.Cells[ place.Cell ];
		// This is the first row after the cell: a cell at row 1 with rowspan 2 gives 3.
		var below = row + rows;
		var above = grid.Owner( below, column );

		if ( above == null || above == place.Cell ) return null;

		var ( erow, ecolumn, espan, _ ) = grid.Cells[ above ];

		// The cell below must start at that row and column, have the same span, and sit in a row
		// of the same kind, so a header cell never merges into a body cell.
		return erow == below && ecolumn == column && espan == span && above.Parent is AxtElement part && part.LocalName == place.Row.LocalName
			? above
			: null;
	}

	/// <summary>Merge the cell with the cell below it.</summary>
	public EditResult MergeCellBelow( SourcePosition position ) {
		var place = CellOf( position )
			?? throw new InvalidOperationException( "Select a cell of a table." );

		var next = CellBelow( position )
			?? throw new InvalidOperationException( "No cell below covers the same columns: there is nothing to merge with." );

		var cell   = place.Cell;
		// The rowspans add up: 2 and 1 make 3.
		var rows   = place.RowSpan + RowSpanOf( next );
		var text   = next.InnerText.Trim();
		var merged = HoldsOnlyText( cell ) && HoldsOnlyText( next );

		return Apply( "Merge with the cell below", position, () => {
			SetRowSpan( cell, rows );

			if ( merged && text.Length > 0 ) {
				var kept = cell.InnerText.Trim();

				cell.SetText( kept.Length == 0 ? text : kept + " " + text );
			} else if ( !merged ) {
				// Mixed kinds merge to the wrapper of the cell that came first.
				if ( next.Nodes.Any( n => n is not AxtText { IsWhitespace: true } ) ) {
					if ( cell.Nodes.Any( n => n is not AxtText { IsWhitespace: true } ) ) cell.Add( new AxtText( " " ) );
				}

				foreach ( var content in next.Nodes.ToList() )
					content.MoveTo( cell );
			}

			next.Remove();

			return cell;
		} );
	}

	/// <summary>Split a merged cell by one: its rowspan when it covers one column, otherwise its colspan.</summary>
	public EditResult SplitCell( SourcePosition position ) {
		var place = CellOf( position )
			?? throw new InvalidOperationException( "Select a cell of a table." );

		// A cell one column wide splits by row. Any wider cell splits by column, even when it also
		// spans rows.
		if ( place.Span <= 1 && place.RowSpan > 1 ) {
			var grid = GridOf( place.Table );
			var ( row, column, _, rowSpan ) = grid.Cells[ place.Cell ];

			var empty = NewCell( place.Cell );

			return Apply( "Split the cell", position, () => {
				SetRowSpan( place.Cell, rowSpan - 1 );

				// The row the cell no longer covers gets an empty cell in its place.
				PlaceInRow( grid, row + rowSpan - 1, column, empty, false );

				return place.Cell;
			} );
		}

		if ( place.Span <= 1 )
			throw new InvalidOperationException( "The cell covers one column: only a merged cell can be split." );

		var added = NewCell( place.Cell );

		return Apply( "Split the cell", position, () => {
			SetSpan( place.Cell, place.Span - 1 );

			// The original cell keeps the left columns, and the new one takes the rightmost.
			place.Cell.AddAfterSelf( added );

			return place.Cell;
		} );
	}

	// --- rows ------------------------------------------------------------------------------

	/// <summary>Turns a row into, or takes it out of, the table's header part.</summary>
	public EditResult ToggleHeaderRow( SourcePosition position ) {
		var row = RowOf( position )
			?? throw new InvalidOperationException( "Select a cell or a row of a table." );
		var table = TableOf( PositionOf( row )! );

		if ( row.LocalName == "foot" )
			throw new InvalidOperationException( "A footer row cannot be a header row." );

		// The row must be a direct child of the table. A row inside `<for>` or `<if>` is refused.
		if ( row.Parent != table )
			throw new InvalidOperationException( "A repeated or conditional row cannot be a header row. Stop the repeat first." );

		var toHead = row.LocalName == "row";

		// `<head>` and `<row>` differ only in their name.
		var replacement = AxtElement.Parse( Reindent( Renamed( row, toHead ? "head" : "row" ), IndentOf( row ), NewlineOf() ), Limits );

		var children = table.Elements().ToList();
		var index    = children.IndexOf( row );

		// The label tells when the change moves the row.
		var moves = toHead
			? children.Take( index ).Any( e => e.LocalName != "head" )
			: children.Skip( index + 1 ).Any( e => e.LocalName == "head" );

		var label = ( toHead ? "Make a header row" : "Make an ordinary row" )
			+ ( moves ? toHead ? " (moved to the top with the other header rows)" : " (moved below the header rows)" : string.Empty );

		return Apply( label, position, () => {
			if ( toHead ) {
				var previous = table.Elements().LastOrDefault( e => e.LocalName == "head" && e != row );

				if ( previous != null )
					previous.AddAfterSelf( replacement );
				else if ( table.Elements().FirstOrDefault() is { } first && first != row )
					first.AddBeforeSelf( replacement );
				else
					row.AddBeforeSelf( replacement );

				// The old row is removed only after the insert, because it can be the anchor.
				row.Remove();

				table.SetAttribute( "repeat-head", "true" );
			} else {
				// The row is itself a `<head>`, so Last always finds one. When it is the last
				// header row, the replacement lands right after it and keeps its place.
				table.Elements().Last( e => e.LocalName == "head" ).AddAfterSelf( replacement );
				row.Remove();

				// `repeat-head` is set whenever a header row exists and is dropped with the last
				// one.
				if ( !table.Elements().Any( e => e.LocalName == "head" ) )
					table.RemoveAttribute( "repeat-head" );
			}

			return replacement.Elements().FirstOrDefault() ?? replacement;
		} );
	}

	// --- conditions and repetition ---------------------------------------------------------

	/// <summary>
	/// Repeat <paramref name="position" />'s row, or the block at it, for each item of <paramref name="list" />: `<c>&lt;for each="item in list"&gt;</c>`.
	/// </summary>
	public EditResult RepeatFor( SourcePosition position, string list ) {
		ArgumentException.ThrowIfNullOrWhiteSpace( list );

		// A schema path, not an arbitrary path.
		if ( DataSchema.PathOf( list ) != list )
			throw new InvalidOperationException( $"'{list}' is not the path of a list, such as invoice.lines." );

		var target = RowOf( position ) ?? ElementAt( position )
			?? throw new InvalidOperationException( "Select a row or a block to repeat." );

		// A wrapper that already wraps exactly this target accepts a new item name.
		if ( target.Parent is AxtElement { LocalName: "for" } wrapper && wrapper.Elements().Count() == 1 ) {
			var loop = FreeItemName( wrapper, ItemName( list ) ) + " in " + list;

			var reloop = SetAttributes( PositionOf( wrapper ), $"Repeat for each item of {list}", new KeyValuePair< string, string >( "each", loop ) );

			// The selection stays on the repeated element, not on the wrapper.
			return reloop == null ? null : reloop with { Selection = PositionOf( target ) };
		}

		// A table row can always be wrapped. Other elements can be wrapped only where CanWrap
		// allows.
		if ( target.Parent is not AxtElement || ( target.LocalName != "row" && !CanWrap( PositionOf( target ) ) ) )
			throw new InvalidOperationException( $"<{target.Name}> cannot repeat here. Select a table row or a block in the flow." );

		if ( target.LocalName is "head" or "foot" )
			throw new InvalidOperationException( "A header or footer row cannot repeat." );

		var each = FreeItemName( target, ItemName( list ) ) + " in " + list;

		// The text goes inside a quoted attribute, so quotes, `<` and `&` are escaped.
		return WrapNow( target, "for", $"<for each=\"{System.Security.SecurityElement.Escape( each )}\">", $"Repeat for each item of {list}", true );
	}

	/// <summary>
	/// Show <paramref name="position" />'s row, or the block at it, only when <paramref name="test" /> is true: `<c>&lt;if test="…"&gt;</c>`.
	/// </summary>
	public EditResult ShowOnlyIf( SourcePosition position, string test ) {
		ArgumentException.ThrowIfNullOrWhiteSpace( test );

		// The trimmed test is used both in the attribute and in the label.
		test = test.Trim();

		var target = RowOf( position ) ?? ElementAt( position )
			?? throw new InvalidOperationException( "Select a row or a block." );

		if ( target.Parent is AxtElement { LocalName: "if" } wrapper && wrapper.Elements().Count() == 1 ) {
			var retested = SetAttributes( PositionOf( wrapper ), $"Show only if {test}", new KeyValuePair< string, string >( "test", test ) );

			return retested == null ? null : retested with { Selection = PositionOf( target ) };
		}

		if ( target.LocalName is "head" or "foot" )
			throw new InvalidOperationException( "A header or footer row cannot have a condition." );

		if ( target.Parent is not AxtElement || ( target.LocalName != "row" && !CanWrap( PositionOf( target ) ) ) )
			throw new InvalidOperationException( $"<{target.Name}> cannot have a condition here. Select a table row or a block in the flow." );

		return WrapNow( target, "if", $"<if test=\"{System.Security.SecurityElement.Escape( test )}\">", $"Show only if {test}", true );
	}
}

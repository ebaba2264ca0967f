/*
 * Picks the brush for one part of a suggestion list item, given the item's match, the current
 * selection, a selected brush and a non-selected brush. An item counts as selected when its index
 * equals the selection's match index. BorderBrush uses the selected brush whenever the item is
 * selected; Background and Text use it only if the selection is also not IsRequested. An unknown
 * parameter, fewer than four values, or values of the wrong types give null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace GardaTec.Suggestions
{
	public class SuggestionItemBrushConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if(values != null && values.Count() >= 4)
			{
				if(values[0] is CompletionEngine.MatchResult viewKind && values[1] is CompletionFilterControl.SelectedItem vmKind && values[2] is Brush selBrush && values[3] is Brush nonSelBrush)
				{
					bool selected = viewKind.Index == vmKind.Match.Index;
					bool selectedData = selected && !vmKind.IsRequested;
					switch(parameter?.ToString() ?? string.Empty)
					{
						case "BorderBrush":
							if(!selected)
								return nonSelBrush;
							break;
						case "Background":
							if(!selectedData)
								return nonSelBrush;
							break;
						case "Text":
							if(!selectedData)
								return nonSelBrush;
							break;
						default:
							return null;
					}
					return selBrush;
				}
			}
			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
	}
}

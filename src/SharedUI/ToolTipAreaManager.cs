/*
 * Records rectangles, each paired with a tooltip source and a tag, and answers hit tests by
 * returning the source of the first stored rectangle that contains a point. Plain strings are
 * wrapped in a private holder class so they can be stored the same way. Tags let a caller drop one
 * group of areas without clearing the rest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// handles client rectangles created in DrawUtility
	/// </summary>
	class ToolTipAreaManager
	{
		#region item type
		private class ItemInfo
		{
			public IAutoToolTip item;
			public Rectangle area;
			public string tag;
		}
		#endregion

		#region item list
		List<ItemInfo> itemList = new List<ItemInfo>( 20 );
		#endregion

		/// <summary>
		/// Scans in insertion order, so where areas overlap the earliest one added wins; returns
		/// null when no area contains the point.
		/// </summary>
		public IAutoToolTip GetSubArea( Point p )
		{
			foreach (ItemInfo i in itemList)
			{
				if (i.area.Contains( p ))
				{
					return i.item;
				}
			}
			return null;
		}

		#region Add
		public void Add( IAutoToolTip item, Rectangle area, string tag )
		{
			ItemInfo info = new ItemInfo();
			info.item = item;
			info.area = area;
			info.tag = tag;
			itemList.Add( info );
		}

		public void Add( IAutoToolTip item, Rectangle area )
		{
			// Untagged areas get the empty tag, so ClearTaggedAreas("") removes every one of them.
			Add( item, area, "" );
		}
		#endregion

		#region add string as tooltip
		class Holder : IAutoToolTip
		{
			string _tooltipText;

			public Holder( string tooltip )
			{
				_tooltipText = tooltip;
			}

			#region IAutoToolTip Members

			public string ToolTipText
			{
				set
				{
					_tooltipText = value;
				}
				get
				{
					return _tooltipText;
				}
			}

			#endregion
		}

		public void Add( string s, Rectangle area, string tag )
		{
			Add( new Holder( s ), area, tag );
		}

		public void Add( string s, Rectangle area )
		{
			Add( s, area, "" );
		}


		#endregion

		#region other utility functions
		public void Clear()
		{

			itemList.Clear();
		}

		/// <summary>
		/// Matches with string equality, so a null tag removes only the entries added with a null
		/// tag.
		/// </summary>
		public void ClearTaggedAreas( string tag )
		{
			itemList.RemoveAll( delegate( ItemInfo x ) {
				return x.tag == tag;
			} );
		}
		#endregion
	}
}

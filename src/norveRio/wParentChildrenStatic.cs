/*
 * Links items into a forest by testing every pair with isParent, keeping the first match as each
 * item's parent and treating parentless items as roots. It then returns a depth-first list with
 * each child after its parent, optionally sorting the roots and every child list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace norveRio {
	public class wParentChildrenStatic {
		public static List<T> calc<T>(IEnumerable<T> items, bool sort=true) where T: wParentChildren {
			// Clears earlier links so repeated runs don't duplicate children.
			reset(items);

			var roots = new List<T>();

			foreach(T item in items) {
				foreach(T item2 in items) {
					if(item.isParent(item2)) {
						item.setParent(item2);
						item2.addChild(item);
						break;
					}
				}
				if(item.getParent()==null) { roots.Add(item); }
			}

			var flattenItems = new List<T>();
			Action<IEnumerable<T>> addItems = null;
			addItems = (items2) => {
				foreach(T item2 in items2) {
					flattenItems.Add(item2);
					var children = item2.getChildren();
					if(children.Count>0) {
						if(sort) { children.Sort(); }
						addItems(children.Cast<T>());
					}
				}
			};
			if(sort) { roots.Sort(); }
			addItems(roots);
			return flattenItems;
		}

		public static void reset<T>(IEnumerable<T> items) where T: wParentChildren {
			foreach(T item in items) {
				item.clearChildren();
				item.setParent(null);
			}
		}
	}
}

namespace norveRio {
	using System.Collections.Generic;

	/// <summary>
	/// A tree node with one parent and a list of children.
	/// </summary>
	public interface wParentChildren {
		void addChild(wParentChildren child);

		void clearChildren();

		List<wParentChildren> getChildren();

		wParentChildren getParent();

		bool isParent(wParentChildren parent);

		void setParent(wParentChildren parent);
	}
}

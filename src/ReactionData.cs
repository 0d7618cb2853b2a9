/*
 * Plain data for reaction rules and the saved custom list; fields default to empty strings and the
 * pose to Wave.
 */
using System.Collections.Generic;

namespace ZalveRia {
	public sealed class ReactionRule {
		public string Id = "", Label = "", Desktop = "", Android = "";
		public string Felix = "", Ravi = "", Pose = "Wave";
		public override string ToString() { return Label; }
	}

	public sealed class CustomReactions {
		public List<ReactionRule> Items = new List<ReactionRule>();
	}
}

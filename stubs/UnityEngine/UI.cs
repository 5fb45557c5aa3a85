// A plain stand-in for the Unity engine's UI, which is not part of this project: the text, input
// field and dropdown that the menus use. The host shows and types into them.
using System.Collections.Generic;

namespace UnityEngine.UI {
	public class Text : Component {
		public string text = "";

		/// <summary>
		/// The object's transform; the host makes UI objects with a RectTransform.
		/// </summary>
		public RectTransform rectTransform => transform as RectTransform;
	}

	public class InputField : Component {
		public string text = "";
	}

	public class Dropdown : Component {
		public class OptionData {
			public string text;

			public OptionData(string text) {
				this.text = text;
			}
		}

		public int value;
		public List<OptionData> options = new List<OptionData>();

		public void AddOptions(List<string> optionTexts) {
			foreach (string t in optionTexts) {
				options.Add(new OptionData(t));
			}
		}
	}
}

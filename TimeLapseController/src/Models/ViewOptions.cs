/*
 * Maps the three view choices to display labels and back, and builds a read-only list of every
 * label in enum order when the class is first used.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace TimeLapseController.Models
{
	public enum ViewOptions
	{
		View1,
		View2,
		View1and2
	}

	public static class ViewOptionsExtensions
	{
		/// <summary>
		/// Holds "View 1", "View 2", "Both views" in that order, following the enum's underlying
		/// values.
		/// </summary>
		public static readonly ReadOnlyCollection<string> Labels;

		static ViewOptionsExtensions()
		{
			ViewOptions[] allOptions = (ViewOptions[])Enum.GetValues(typeof(ViewOptions));

			List<string> labels = new List<string>();
			for (int i = 0; i < allOptions.Length; ++i)
			{
				// Each enum value must have a case in ViewOptionsToLabel, or the type initializer
				// throws and the class becomes unusable.
				labels.Add(ViewOptionsExtensions.ViewOptionsToLabel((ViewOptions)allOptions[i]));
			}

			Labels = labels.AsReadOnly();
		}

		#region API

		public static string ViewOptionsToLabel(ViewOptions key)
		{
			switch(key)
			{
				case ViewOptions.View1:
					return "View 1";
				case ViewOptions.View2:
					return "View 2";
				case ViewOptions.View1and2:
					return "Both views";
				default:
					throw new ArgumentException("Unsupported key value.", "key");
			}
		}

		/// <summary>
		/// Inverse of ViewOptionsToLabel, matching exact, case-sensitive text; null or any other
		/// string throws ArgumentException.
		/// </summary>
		public static ViewOptions LabelToViewOptions(string label)
		{
			switch (label)
			{
				case "View 1":
					return ViewOptions.View1;
				case "View 2":
					return ViewOptions.View2;
				case "Both views":
					return ViewOptions.View1and2;
				default:
					throw new ArgumentException("Unsupported label value.", "label");
			}
		}

		#endregion API
	}
}

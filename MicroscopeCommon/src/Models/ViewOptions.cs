namespace MicroscopeCommon.Models {
	/// <summary>
	/// Which light-sheet views are acquired.
	/// </summary>
	public enum ViewOptions {
		None,
		View1,
		View2,
		View1And2
	}
}

namespace LayoutKeeper.App;

/// <summary>How an apply that involved an admin app went.</summary>
internal enum ElevationResult
{
	/// <summary>Every window ended up where it should.</summary>
	Done,

	/// <summary>They said no to the admin prompt.</summary>
	Declined,

	/// <summary>They said yes and it still failed, or part of it failed.</summary>
	Failed
}

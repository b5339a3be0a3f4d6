/*
 * Lists the release branches; Production is first, so it is the default value.
 */
namespace PelsaNix
{
	public enum ReleaseBranch
	{
		Production,
		Beta,
		Staging,
		Alpha,
		Nightly,
		Debug,
		Undefined
	}
}

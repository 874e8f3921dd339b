/*
 * Names shared by the licence files: the bundles an entry may belong to.
 */
namespace SOLNOTEC.License
{
	public static class SOLNOTECLicensePaths
	{
		public static readonly string[] cBundles = { "ALL" };
	}
}

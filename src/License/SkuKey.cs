/*
 * One licence entry as read back from its file name: key, sku, id, version and bundle, and
 * whether the name had the shape of an entry at all.
 */
namespace SOLNOTEC.License
{
	public class SkuKey
	{
		public string key { get; set; } = string.Empty;

		public string sku { get; set; } = string.Empty;

		public string id { get; set; } = string.Empty;

		public string version { get; set; } = string.Empty;

		public string bundle { get; set; } = string.Empty;

		public bool isEntry { get; set; }
	}
}

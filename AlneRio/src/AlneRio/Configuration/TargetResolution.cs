/*
 * Lists target resolution modes; Hybrid's 3 equals Directory 1 OR Reference 2.
 */
namespace AlneRio.Configuration {
	public enum TargetResolution {
		None      = 0,
		Directory = 1,
		Reference = 2,
		// A combination of Directory and Reference.
		Hybrid    = 3,
	}
}

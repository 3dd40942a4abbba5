/*
 * Plain data holder for a source position: file, line and column.
 */
namespace AlneRio.Reflector {
	public class SequencePoint {
		public string File;
		public int Line;
		public int Column;
	}
}

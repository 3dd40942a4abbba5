// The namespace that TeamCoverageTestRunner imports beside TortaTec.PEToolkit; what it uses from there
// (ImageUtilities) is in TortaTec.PEToolkit, so this namespace declares nothing.
namespace AlneRio.Common {
}

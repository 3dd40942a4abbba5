/*
 * Groups compile-time string constants for the add-in's program identifier, display names and
 * assembly attribute text in one place.
 */
namespace NUnitAddin
{
	internal class NUnitAddinConstants
	{
		/// <summary>
		/// Identifier string, separate from the human-readable display and metadata text that
		/// follows.
		/// </summary>
		public const string PROG_ID = "AlneRio.NET";
		public const string ADDIN_DESCRIPTION = "Point and Test for Visual Studio .NET";
		public const string ADDIN_FRIENDLY_NAME = "AlneRio.NET 2.0";
		public const string ASSEMBLY_TITLE = "AlneRio.NET 2.0";
		public const string ASSEMBLY_DESCRIPTION = "Point and Test for Visual Studio .NET";
		public const string ASSEMBLY_COMPANY = "TortaTec";
		public const string ASSEMBLY_PRODUCT = "AlneRio.NET 2.0";
		public const string ASSEMBLY_COPYRIGHT = "Copyright (C) TortaTec 2002-2005";
	}
}

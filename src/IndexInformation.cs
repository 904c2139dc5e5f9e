namespace VelraDex
{
	public class IndexInformation
	{
		// The backed-up folder as it was on the machine, e.g. C:\Users\me\Documents.
		public string Source;
		// The archive holding this version of the file, its name less "<folder>-".
		public string ContainedInArchive;
	}
}

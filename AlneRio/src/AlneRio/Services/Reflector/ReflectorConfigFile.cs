/*
 * Holds a section-based text configuration in memory. Load reads the file named in the constructor
 * into a table of bracketed headers, each mapped to its non-empty lines. SetValue and ClearSection
 * edit that table, and Save writes it to any path.
 */
using System.Collections;
using System.Collections.Specialized;
using System.IO;

namespace AlneRio.Services.Reflector
{
	public class ReflectorConfigFile
	{
		/// <summary>
		/// Keys keep their brackets, for example "[A]", so callers must pass section names that
		/// include them.
		/// </summary>
		private Hashtable sections;
		private string fileName;

		public ReflectorConfigFile(string fileName)
		{
			this.fileName = fileName;
			sections = new Hashtable();
		}

		public void Save(string path)
		{
			using (StreamWriter sw = new StreamWriter(path, false))
			{
				// A Hashtable gives no fixed order, so saved sections may appear in a different
				// order than they were loaded.
				foreach (DictionaryEntry de in sections)
				{
					sw.WriteLine(de.Key);
					StringCollection sc = (StringCollection)de.Value;
					foreach (string line in sc) sw.WriteLine(line);
					// The blank separator line is dropped again on Load, so repeated save and load
					// cycles don't add empty entries.
					sw.WriteLine();
				}
				sw.Flush();
				sw.Close();
			}
		}

		public void Load()
		{
			// Load replaces the whole table, discarding any unsaved edits.
			sections.Clear();
			using (StreamReader sr = new StreamReader(fileName))
			{
				string line = sr.ReadLine();
				string currentSection = null;
				StringCollection entryCollection = null;
				while (line != null)
				{
					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						// Each section is stored when the next header appears, and the last one is
						// stored after the loop.
						if (currentSection != null) sections.Add(currentSection, entryCollection);
						currentSection = line;
						entryCollection = new StringCollection();
					}
					else if (line.Length > 0) entryCollection.Add(line);
					line = sr.ReadLine();
				}
				if (currentSection != null) sections.Add(currentSection, entryCollection);
				sr.Close();
			}
		}

		public bool HasSection(string sectionName)
		{
			return sections.ContainsKey(sectionName);
		}

		public void SetValue(string sectionName, string entryValue)
		{
			StringCollection sc = null;
			if (!HasSection(sectionName)) sc = new StringCollection();
			else sc = (StringCollection)sections[sectionName];
			// Values within a section are kept unique, and a missing section is created on its
			// first SetValue.
			if (!sc.Contains(entryValue)) sc.Add(entryValue);
			sections[sectionName] = sc;
		}

		public void ClearSection(string sectionName)
		{
			if (HasSection(sectionName)) sections.Remove(sectionName);
		}
	}
}
